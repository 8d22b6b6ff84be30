/*
 * Sends an image plus a text prompt to an OpenAI-compatible chat-completions endpoint and returns
 * the model's answer, either as a one-row DataTable from GetTable or written into every row of a
 * caller's table by ProcessBatch. Both entry points resolve the same named parameters, validate
 * them, convert the image to pure base64 with ResolveImage, pick a MIME type with DetectMimeType
 * and call ProcessImage for the blocking HTTP call. URL, model and key fall back to the saved
 * AiConfig. With an identificator, GetTable records work in RequestTracker and runs it on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;

namespace e1_ai_documentsprocessing;

/// <summary>
/// Provider de integração AI com capacidade de visão (Vision API).
/// Envia imagens para perguntas inteligentes analisando o conteúdo visual.
/// Compatível com qualquer serviço OpenAI-compatible.
/// </summary>
public static class ProviderAI
{
    /// <summary>
    /// Public identity values; nothing in this class reads them.
    /// </summary>
    public static Guid PluginGIDModel = Guid.Parse("6A1044EC-0E5E-40DB-91FD-1E372973708C");
    public const string PubName = "AIImageProcessing";
    public const string SysName = "e1_ai_imageprocessing_provider";
    public const string Description = "AI Image Processing via OpenAI-compatible API";

    /// <summary>
    /// Parameter names exactly as matched in the request, and in batch mode also as column names or
    /// column captions; the leading '@' is part of the name.
    /// </summary>
    private const string ParamUrl = "@aiIpUrl";
    private const string ParamModel = "@aiIpModel";
    private const string ParamApiKey = "@aiIpApiKey";
    private const string ParamImage = "@aiIpImage";
    private const string ParamPrompt = "@aiIpPrompt";
    private const string ParamTemperature = "@aiIpTemperature";
    private const string ParamReturnImage = "@aiIpReturnImage";
    private const string ParamStopWhenEmpty = "@aiIpStopWhenDocumentIsEmpty";
    private const string ParamIdentificator = "@aiIpIdentificator";
    private const string ParamResultCmd = "@aiIpResultCmd";
    private const string ParamErrorCmd = "@aiIpErrorCmd";

    /// <summary>
    /// Shared serializer settings for the request body; null properties are left out, so a null
    /// model or prompt is simply absent from the JSON sent.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    #region GetTable

    /// <summary>
    /// Returns a table with the Result, Response and Image columns: empty for schema-only calls or
    /// skipped empty images, one row otherwise. Validation failures are logged and thrown as
    /// ArgumentException.
    /// </summary>
    public static DataTable GetTable(PluginRequest1 request, IPluginHost host)
    {
        Log.WriteLog("GetTable", Log.MessageType.INFO, "GetTable started", host, request);
        // A schema-only call returns the column layout without touching the tracker, configuration
        // or network.
        if (IsRequestSchemaOnly(request))
        {
            Log.WriteLog("GetTable", Log.MessageType.INFO, "Schema-only request, returning empty schema", host, request);
            return BuildResultTable();
        }

        // Runs on every real call, before the cache lookup below.
        RequestTracker.CleanupOld(host);

        var identificator = Tools.GetParamByNameFromRequestAsString(request, ParamIdentificator);
        if (!string.IsNullOrWhiteSpace(identificator))
        {
            // A non-null cached result is served straight away, so a repeated identificator never
            // calls the AI again once the tracker holds its result.
            var (cachedResult, cachedResponse) = RequestTracker.GetResult(host, identificator);
            if (cachedResult != null)
            {
                Log.WriteLog("GetTable", Log.MessageType.INFO, $"Cache hit for identificator={identificator}, result={cachedResult}", host, request);
                return BuildResultRow(cachedResult, cachedResponse, null);
            }
        }

        // URL, model and key fall back to the saved configuration when the request leaves them
        // blank; see ResolveParamString.
        var url = ResolveParamString(request, ParamUrl);
        var model = ResolveParamString(request, ParamModel);
        var apiKey = ResolveParamString(request, ParamApiKey);
        // Read raw rather than as a string, because the image may arrive as byte[] and
        // ResolveImage handles that case separately.
        var imageVal = GetRawParam(request, ParamImage);
        var prompt = ResolveParamString(request, ParamPrompt);
        // Defaults when the request omits them: temperature 0.1, image not echoed back, and a
        // missing image treated as an error.
        var temperature = ResolveParamDouble(request, ParamTemperature) ?? 0.1;
        var returnImage = ResolveParamBool(request, ParamReturnImage) ?? false;
        var stopWhenEmpty = ResolveParamBool(request, ParamStopWhenEmpty) ?? false;

        Log.WriteLog("GetTable", Log.MessageType.INFO,
            $"Params: url={url ?? "(config)"}, model={model ?? "(config)"}, promptLen={prompt?.Length ?? 0}, image={(imageVal != null ? "present" : "null")}, temp={temperature}, returnImage={returnImage}, stopWhenEmpty={stopWhenEmpty}",
            host, request);

        // The image is checked before URL, model and prompt, so StopWhenEmpty can end the call
        // quietly even when the other parameters are missing.
        if (imageVal == null)
        {
            if (stopWhenEmpty)
            {
                Log.WriteLog("GetTable", Log.MessageType.INFO, "Image is null and StopWhenEmpty is true, returning empty DataTable", host, request);
                return BuildResultTable();
            }

            var argEx = new ArgumentException("Image is required (@aiIpImage)");
            Log.WriteLog("GetTable", Log.MessageType.ERROR, argEx.Message, host, request);
            throw argEx;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            var argEx = new ArgumentException("URL endpoint is required (@aiIpUrl)");
            Log.WriteLog("GetTable", Log.MessageType.ERROR, argEx.Message, host, request);
            throw argEx;
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            var argEx = new ArgumentException("Model identifier is required (@aiIpModel)");
            Log.WriteLog("GetTable", Log.MessageType.ERROR, argEx.Message, host, request);
            throw argEx;
        }

        if (string.IsNullOrWhiteSpace(prompt))
        {
            var argEx = new ArgumentException("Prompt is required (@aiIpPrompt)");
            Log.WriteLog("GetTable", Log.MessageType.ERROR, argEx.Message, host, request);
            throw argEx;
        }

        // The image is resolved and typed before the async branch, so an unreadable image throws
        // to the caller instead of inside the background task.
        var base64Image = ResolveImage(imageVal, host, request);
        var imageMime = DetectMimeType(imageVal, base64Image);
        var resultCmd = ResolveParamString(request, ParamResultCmd);
        var errorCmd = ResolveParamString(request, ParamErrorCmd);

        Log.WriteLog("GetTable", Log.MessageType.INFO,
            $"Image resolved: type={imageMime}, base64Len={base64Image?.Length ?? 0}",
            host, request);

        // Se temos identificador: registra processamento assíncrono com timeout hint
        if (!string.IsNullOrWhiteSpace(identificator))
        {
            // If Insert throws and the tracker already holds a result for this identificator,
            // another request got there first and this one just reports Processing; any other
            // Insert failure propagates.
            try { RequestTracker.Insert(host, identificator); }
            catch when (RequestTracker.GetResult(host, identificator).Result != null)
            {
                Log.WriteLog("GetTable", Log.MessageType.INFO, $"Identificator already inserted by another request: {identificator}", host, request);
                return BuildResultRow("Processing", null, null);
            }

            Log.WriteLog("GetTable", Log.MessageType.INFO, $"Async processing started for identificator={identificator}", host, request);

            // The background task owns the whole AI call and records its outcome in the tracker,
            // on success or failure, so a later call with the same identificator finds it at the
            // cache check above.
            var task = Task.Run(() =>
            {
                try
                {
                    ProcessImage(
                        url, model, apiKey, base64Image, imageMime, prompt, temperature,
                        out var result, out var fullResponse, host, request);

                    RequestTracker.Update(host, identificator, result, fullResponse);

                    if (!string.IsNullOrWhiteSpace(resultCmd))
                        Tools.ExecuteResultCmd(request, host, resultCmd, result, fullResponse);
                }
                catch (Exception ex)
                {
                    Log.WriteLog("GetTable", Log.MessageType.ERROR, $"Async processing error for identificator={identificator}: {ex}", host, request);
                    // The error text is stored as the tracker result, prefixed with "Error: ", so
                    // later lookups return it as a cached result.
                    RequestTracker.Update(host, identificator, "Error: " + ex.Message, null);

                    if (!string.IsNullOrWhiteSpace(errorCmd))
                        Tools.ExecuteResultCmd(request, host, errorCmd, ex.Message, ex.StackTrace);
                    else
                        throw;
                }
            });

            // Waits at most 10 seconds; a quick answer is returned directly from the tracker, a
            // slow one leaves the task running and answers Processing.
            if (task.Wait(TimeSpan.FromSeconds(10)))
            {
                var (resultReady, responseReady) = RequestTracker.GetResult(host, identificator);
                Log.WriteLog("GetTable", Log.MessageType.INFO, $"Async processing completed within 10s for identificator={identificator}", host, request);
                return BuildResultRow(resultReady, responseReady, null);
            }

            Log.WriteLog("GetTable", Log.MessageType.INFO, $"Async processing still running for identificator={identificator}, returning Processing", host, request);
            // Returning does not cancel the task, which keeps running and fills the tracker when
            // it completes.
            return BuildResultRow("Processing", null, null);
        }

        // Processamento síncrono normal
        string? resultText = null;
        string? fullResponseJson = null;
        byte[]? imageBytes = null;

        try
        {
            // Synchronous path: the answer is returned in this same call and nothing is written to
            // the tracker.
            ProcessImage(url, model, apiKey, base64Image, imageMime, prompt, temperature, out resultText, out fullResponseJson, host, request);
            Log.WriteLog("GetTable", Log.MessageType.INFO, $"AI response received, resultLen={resultText?.Length ?? 0}", host, request);

            // The image is echoed as bytes decoded from the resolved base64, so a data URI or file
            // input also comes back as raw bytes.
            if (returnImage)
                imageBytes = Convert.FromBase64String(base64Image);

            if (!string.IsNullOrWhiteSpace(resultCmd))
                Tools.ExecuteResultCmd(request, host, resultCmd, resultText, fullResponseJson);
        }
        catch (Exception ex)
        {
            // With an error command the exception is handled by that command and a row is still
            // returned, built from whatever was set before the failure; nulls become empty
            // strings.
            if (!string.IsNullOrWhiteSpace(errorCmd))
                Tools.ExecuteResultCmd(request, host, errorCmd, ex.Message, ex.StackTrace);
            else
                throw;
        }

        return BuildResultRow(resultText, fullResponseJson, imageBytes);
    }

    #endregion

    #region Batch Processing

    /// <summary>
    /// Processes every row of the given table in place, adding Result, Response, Image and
    /// ErrorMessage columns when missing. Row values override request values. The table must not be
    /// null despite the nullable parameter.
    /// </summary>
    public static void ProcessBatch(PluginRequest1 request, DataTable? tab, IPluginHost host)
    {
        Log.WriteLog("ProcessBatch", Log.MessageType.INFO, $"Batch started, rows={tab!.Rows.Count}, cols={tab.Columns.Count}", host, request);

        // A column bound to a request parameter that carries no value gets that parameter's name
        // as its caption. For example, a column "Foto" bound to @aiIpImage gets caption
        // "@aiIpImage", so ResolveRowParam finds it by caption.
        foreach (DataColumn col in tab!.Columns)
            if (request.Params.Params.Exists(p => p.ValName != null && p.ValName.Equals(col.ColumnName) && p.Val == null))
                col.Caption = request.Params.Params.Where(p => p.ValName != null && p.ValName.Equals(col.ColumnName)).First().ParName;

        var hasResult = tab.Columns.Contains("Result");
        var hasResponse = tab.Columns.Contains("Response");
        var hasImage = tab.Columns.Contains("Image");
        var hasError = tab.Columns.Contains("ErrorMessage");

        if (!hasResult) tab.Columns.Add("Result", typeof(string));
        if (!hasResponse) tab.Columns.Add("Response", typeof(string));
        if (!hasImage) tab.Columns.Add("Image", typeof(byte[]));
        if (!hasError) tab.Columns.Add("ErrorMessage", typeof(string));

        int processed = 0, errors = 0, skipped = 0;

        foreach (DataRow row in tab.Rows)
        {
            try
            {
                // Cleared first so a row that fails below never keeps a stale answer in Result or
                // Response.
                row["Result"] = DBNull.Value;
                row["Response"] = DBNull.Value;
                var url = ResolveRowParam(request, row, ParamUrl);
                var model = ResolveRowParam(request, row, ParamModel);
                var apiKey = ResolveRowParam(request, row, ParamApiKey);
                var imageVal = ResolveRowRawParam(request, row, ParamImage);
                var prompt = ResolveRowParam(request, row, ParamPrompt);
                var temperature = ResolveRowParamDouble(request, row, ParamTemperature) ?? 0.1;
                var returnImage = ResolveRowParamBool(request, row, ParamReturnImage) ?? false;
                // Each row may set its own skip rule, temperature and image echo; missing values
                // fall back to the request, then to the defaults 0.1 and false.
                var stopWhenEmpty = ResolveRowParamBool(request, row, ParamStopWhenEmpty) ?? false;
                var resultCmd = ResolveRowParam(request, row, ParamResultCmd);

                if (imageVal == null)
                {
                    if (stopWhenEmpty)
                    {
                        // A skipped row counts neither as processed nor as an error, and it is
                        // marked in ErrorMessage.
                        skipped++;
                        row["ErrorMessage"] = "Skipped (image null, StopWhenEmpty=true)";
                        continue;
                    }
                    throw new ArgumentException("Image is required (@aiIpImage)");
                }

                if (string.IsNullOrWhiteSpace(url))
                    throw new ArgumentException("URL endpoint is required (@aiIpUrl)");

                if (string.IsNullOrWhiteSpace(model))
                    throw new ArgumentException("Model identifier is required (@aiIpModel)");

                if (string.IsNullOrWhiteSpace(prompt))
                    throw new ArgumentException("Prompt is required (@aiIpPrompt)");

                var base64Image = ResolveImage(imageVal, host, request);
                var imageMime = DetectMimeType(imageVal, base64Image);

                Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                    $"Processing row {processed + 1}: url={url ?? "(config)"}, model={model ?? "(config)"}, mime={imageMime}, promptLen={prompt?.Length ?? 0}",
                    host, request);

                // Rows are processed one after another, and each call blocks until the HTTP
                // response arrives.
                ProcessImage(url, model, apiKey, base64Image, imageMime, prompt, temperature, out var resultText, out var fullResponseJson, host, request);

                row["Result"] = resultText;
                row["Response"] = fullResponseJson;
                row["Image"] = returnImage ? Convert.FromBase64String(base64Image) : DBNull.Value;
                row["ErrorMessage"] = DBNull.Value;

                if (!string.IsNullOrWhiteSpace(resultCmd))
                {
                    // Logs the request parameters with the API key entry filtered out by name
                    // before running the result command for this row.
                    Log.WriteLog("ExecuteResultCmd", Log.MessageType.INFO, $"DIAG: Params:'{Newtonsoft.Json.JsonConvert.SerializeObject(request.Params.Params.Where(p => !string.Equals(p.ParName, ParamApiKey, StringComparison.OrdinalIgnoreCase)))}'", host, request);
                    Tools.ExecuteResultCmd(request, host, resultCmd, resultText, fullResponseJson, row);
                }

                // Counted only after the result command also succeeded, so the processed count and
                // the row number in the log include only fully handled rows.
                processed++;
            }
            catch (Exception ex)
            {
                errors++;
                Log.WriteLog("ProcessBatch", Log.MessageType.ERROR, $"Row error: {ex}", host, request);
                row["ErrorMessage"] = ex.Message;

                // The error command is resolved per row, so a row column can supply it; without
                // one the exception is rethrown and the remaining rows are not processed.
                var errorCmd = ResolveRowParam(request, row, ParamErrorCmd);
                if (!string.IsNullOrEmpty(errorCmd))
                    Tools.ExecuteResultCmd(request, host, errorCmd, ex.Message, ex.StackTrace, row);
                else
                    throw;
            }
        }

        Log.WriteLog("ProcessBatch", Log.MessageType.INFO, $"Batch finished: processed={processed}, errors={errors}, skipped={skipped}", host, request);
    }

    #endregion

    #region AI Core Logic

    /// <summary>
    /// Envia requisição para o provedor de IA com visão (vision).
    /// </summary>
    internal static void ProcessImage(string url, string? model, string? apiKey, string imageBase64, string imageMime, string? prompt, double temperature,
        out string resultText, out string fullResponseJson, IPluginHost? host = null, PluginRequest1? request = null)
    {
        Log.WriteLog("ProcessImage", Log.MessageType.INFO, $"Calling AI: url={url}, model={model}, promptLen={prompt?.Length ?? 0}, imgSize={imageBase64?.Length ?? 0}", host, request);

        // For example, image/png with base64 "iVBO..." becomes "data:image/png;base64,iVBO...",
        // the form accepted in image_url parts.
        var dataUri = "data:" + imageMime + ";base64," + imageBase64;

        var requestBody = new
        {
            model = model,
            messages = new[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "text", text = prompt },
                        new { type = "image_url", image_url = new { url = dataUri } }
                    }
                }
            },
            temperature = temperature
        };

        // The anonymous property names are already in wire form; camel-casing leaves "image_url"
        // unchanged because only the first letter is affected.
        var jsonContent = JsonSerializer.Serialize(requestBody, _json);

        using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
        {
            httpReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrWhiteSpace(apiKey))
                httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            httpReq.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // Blocks on the shared client; the body is read before the status check so failures
            // can include it.
            using var response = Plugin.Client.SendAsync(httpReq).GetAwaiter().GetResult();
            fullResponseJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            Log.WriteLog("ProcessImage", Log.MessageType.INFO, $"HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}", host, request);

            if (!response.IsSuccessStatusCode)
            {
                var httpEx = new HttpRequestException($"AI request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {fullResponseJson}");
                Log.WriteLog("ProcessImage", Log.MessageType.ERROR, httpEx.Message, host, request);
                throw httpEx;
            }

            using var doc = JsonDocument.Parse(fullResponseJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("choices", out var choices) &&
                choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
            {
                var choice = choices[0];
                if (choice.TryGetProperty("message", out var msgObj) &&
                    msgObj.TryGetProperty("content", out var content))
                {
                    // A JSON null content yields an empty string; a non-string content makes
                    // GetString throw, and that exception reaches the caller.
                    resultText = content.GetString() ?? string.Empty;

                    if (root.TryGetProperty("usage", out var usage))
                        Log.WriteLog("ProcessImage", Log.MessageType.INFO, $"AI usage: {usage.ToString()}", host, request);

                    Log.WriteLog("ProcessImage", Log.MessageType.INFO, $"AI response OK, resultLen={resultText?.Length ?? 0}", host, request);
                    return;
                }
            }

            // Reached when choices is missing, empty or not an array, or when the first choice
            // lacks message.content.
            var ex = new Exception("Unexpected API response structure: " + fullResponseJson);
            Log.WriteLog("ProcessImage", Log.MessageType.ERROR, ex.Message, host, request);
            throw ex;
        }
    }

    /// <summary>
    /// Resolve imagem a partir de qualquer formato suportado.
    /// Retorna base64 puro (sem prefixo data:image).
    /// </summary>
    private static string ResolveImage(object? imageVal, IPluginHost? host = null, PluginRequest1? request = null)
    {
        if (imageVal == null)
        {
            var ex = new ArgumentException("Image value is null");
            Log.WriteLog("ResolveImage", Log.MessageType.ERROR, ex.Message, host, request);
            throw ex;
        }

        if (imageVal is byte[] imgBytes)
        {
            Log.WriteLog("ResolveImage", Log.MessageType.INFO, $"Image type: byte[], length={imgBytes.Length}", host, request);
            // Bytes are encoded directly; nothing checks that they form an image.
            return Convert.ToBase64String(imgBytes);
        }

        var str = Convert.ToString(imageVal);
        if (string.IsNullOrWhiteSpace(str))
        {
            var ex = new ArgumentException("Image value is empty");
            Log.WriteLog("ResolveImage", Log.MessageType.ERROR, ex.Message, host, request);
            throw ex;
        }

        str = str.Trim();

        if (str.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
        {
            Log.WriteLog("ResolveImage", Log.MessageType.INFO, "Image type: data URI", host, request);
            var commaIdx = str.IndexOf(',');
            // Returns the text after the first comma; a data URI with no comma, or with nothing
            // after it, is returned whole.
            if (commaIdx > 0 && commaIdx < str.Length - 1)
                return str.Substring(commaIdx + 1);
            return str;
        }

        // Checked before the file test, so a path string that is also valid base64 is sent as
        // base64.
        if (IsValidBase64(str))
        {
            Log.WriteLog("ResolveImage", Log.MessageType.INFO, $"Image type: base64 string, length={str.Length}", host, request);
            return str;
        }

        if (str.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || str.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var ex = new ArgumentException("URL-based images are not supported directly. Download the image first and pass as base64 or byte[].");
            Log.WriteLog("ResolveImage", Log.MessageType.ERROR, ex.Message, host, request);
            throw ex;
        }

        // A file is read only when it exists and Tools.IsInsideCurrentFolder accepts the path.
        if (System.IO.File.Exists(str) && Tools.IsInsideCurrentFolder(str))
        {
            Log.WriteLog("ResolveImage", Log.MessageType.INFO, $"Image type: file path, path={str}", host, request);
            var bytes = System.IO.File.ReadAllBytes(str);
            return Convert.ToBase64String(bytes);
        }

        var argEx = new ArgumentException($"Cannot resolve image: unrecognized format. Provide base64, byte[], or a valid file path inside the current folder. Value: {str}");
        Log.WriteLog("ResolveImage", Log.MessageType.ERROR, argEx.Message, host, request);
        throw argEx;
    }

    /// <summary>
    /// Detecta o MIME type da imagem para o data URI da Vision API.
    /// </summary>
    private static string DetectMimeType(object? imageVal, string base64)
    {
        // byte[] — sem nome nem prefixo; o tipo vem dos magic bytes abaixo
        var str = imageVal is byte[] ? string.Empty : Convert.ToString(imageVal) ?? string.Empty;

        // Data URI: data:image/jpeg;base64,...
        if (str.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
        {
            var semicolonIdx = str.IndexOf(';');
            // Takes the text between "data:" and the first semicolon; for
            // "data:image/jpeg;base64,..." the semicolon sits at index 15, giving Substring(5, 10)
            // = "image/jpeg".
            if (semicolonIdx > 5)
                return str.Substring(5, semicolonIdx - 5);
        }

        str = str.Trim();
        // Unknown extensions fall through to the byte check.
        if (System.IO.File.Exists(str))
        {
            var ext = System.IO.Path.GetExtension(str)?.ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".webp":
                    return "image/webp";
                case ".bmp":
                    return "image/bmp";
            }
        }

        // Detecção via magic bytes do base64
        if (base64.Length > 100)
        {
            try
            {
                // The first two decoded bytes are compared against the signatures below; decoding
                // errors are swallowed and the fallback applies.
                var bytes = Convert.FromBase64String(base64.Substring(0, 100));
                if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8) return "image/jpeg";
                if (bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50) return "image/png";
                if (bytes.Length > 3 && bytes[0] == 0x47 && bytes[1] == 0x49) return "image/gif";
                if (bytes.Length > 3 && bytes[0] == 0x52 && bytes[1] == 0x49) return "image/webp";
                if (bytes.Length > 1 && bytes[0] == 0x42 && bytes[1] == 0x4D) return "image/bmp";
            }
            catch { }
        }

        // Also used for byte[] input that matches no signature.
        return "image/png"; // fallback padrão
    }

    /// <summary>
    /// True only when the trimmed text has a length divisible by 4, uses only base64 characters
    /// with at most two trailing '=', and actually decodes. For example, "abc" fails on length and
    /// "ab c" fails the pattern.
    /// </summary>
    private static bool IsValidBase64(string str)
    {
        if (string.IsNullOrEmpty(str)) return false;
        str = str.Trim();
        // Rejects most plain words and paths cheaply, before the regex and the decode attempt.
        if (str.Length % 4 != 0) return false;
        if (!Regex.IsMatch(str, @"^[a-zA-Z0-9\+/]*={0,2}$")) return false;
        try { Convert.FromBase64String(str); return true; }
        catch { return false; }
    }

    #endregion

    #region Param Helpers

    /// <summary>
    /// Resolve parâmetro string: request → configuração salva (url, modelo, chave).
    /// A chave salva só vale quando a url usada (url, ou a do request) é a url salva.
    /// </summary>
    private static string? ResolveParamString(PluginRequest1 request, string paramName, string? url = null)
    {
        var val = Tools.GetParamByNameFromRequestAsString(request, paramName);
        if (!string.IsNullOrWhiteSpace(val))
            return val;

        if (paramName == ParamUrl || paramName == ParamModel || paramName == ParamApiKey)
        {
            var config = AiConfig.Load();
            if (paramName == ParamUrl) return config.Url;
            if (paramName == ParamModel) return config.Model;
            // When no url is passed the request's URL is resolved, itself falling back to the
            // saved one. For example, a request URL differing from config.Url returns the blank
            // request value instead of the saved key.
            if (paramName == ParamApiKey) return (url ?? ResolveParamString(request, ParamUrl)) == config.Url ? config.ApiKey : val;
        }

        return val;
    }

    private static object? GetRawParam(PluginRequest1 request, string paramName)
    {
        return Tools.GetParamByNameFromRequest(request, paramName);
    }

    private static double? ResolveParamDouble(PluginRequest1 request, string paramName)
    {
        return Tools.GetParamByNameFromRequestAsDouble(request, paramName);
    }

    private static bool? ResolveParamBool(PluginRequest1 request, string paramName)
    {
        return Tools.GetParamByNameFromRequestAsBool(request, paramName);
    }

    /// <summary>
    /// Order of lookup: a column named exactly like the parameter, then any column whose caption
    /// matches it case-insensitively, then the request and configuration. Blank values at each step
    /// fall through to the next.
    /// </summary>
    private static string? ResolveRowParam(PluginRequest1 request, DataRow row, string paramName)
    {
        var colVal = row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value
            ? Convert.ToString(row[paramName]) : null;
        if (!string.IsNullOrWhiteSpace(colVal)) return colVal;

        foreach (DataColumn col in row.Table.Columns)
        {
            if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase) && row[col] != DBNull.Value)
            {
                colVal = Convert.ToString(row[col]);
                if (!string.IsNullOrWhiteSpace(colVal)) return colVal;
            }
        }

        // For the API key, the URL passed is this row's own resolved URL, so the saved key applies
        // only to rows that target the saved endpoint.
        var reqVal = ResolveParamString(request, paramName, paramName == ParamApiKey ? ResolveRowParam(request, row, ParamUrl) : null);
        if (!string.IsNullOrWhiteSpace(reqVal)) return reqVal;

        return null;
    }

    /// <summary>
    /// Same column-then-caption order as ResolveRowParam, but returns the stored value unconverted,
    /// so byte[] and typed numbers survive; a blank string is returned as is rather than skipped.
    /// </summary>
    private static object? ResolveRowRawParam(PluginRequest1 request, DataRow row, string paramName)
    {
        if (row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value)
            return row[paramName];

        foreach (DataColumn col in row.Table.Columns)
            if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase) && row[col] != DBNull.Value)
                return row[col];

        return GetRawParam(request, paramName);
    }

    private static double? ResolveRowParamDouble(PluginRequest1 request, DataRow row, string paramName)
    {
        var raw = ResolveRowRawParam(request, row, paramName);
        if (raw != null)
        {
            if (raw is double d) return d;
            if (raw is decimal m) return (double)m;
            if (raw is int i) return i;
            // Other types are parsed from their text with the current culture; an unparsable value
            // falls back to the request parameter.
            if (double.TryParse(Convert.ToString(raw), out var parsed)) return parsed;
        }
        return ResolveParamDouble(request, paramName);
    }

    private static bool? ResolveRowParamBool(PluginRequest1 request, DataRow row, string paramName)
    {
        var raw = ResolveRowRawParam(request, row, paramName);
        if (raw != null)
        {
            if (raw is bool b) return b;
            // Only "true"/"false" text parses, case-insensitively; anything else, such as "1",
            // falls back to the request parameter.
            if (bool.TryParse(Convert.ToString(raw), out var parsed)) return parsed;
        }
        return ResolveParamBool(request, paramName);
    }

    #endregion

    #region Schema & Build Helpers

    /// <summary>
    /// The mere presence of a parameter named __schemaonly marks the call as schema-only; its value
    /// is ignored.
    /// </summary>
    private static bool IsRequestSchemaOnly(PluginRequest1 request) =>
        request.Params.Params.Any(p => string.Equals(p.ParName, "__schemaonly", StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// The single output layout shared by all GetTable results.
    /// </summary>
    private static DataTable BuildResultTable() => new("AIResult")
    {
        Columns = { { "Result", typeof(string) }, { "Response", typeof(string) }, { "Image", typeof(byte[]) } }
    };

    /// <summary>
    /// Builds a one-row table; null result or response becomes an empty string and a null image
    /// becomes DBNull, so callers never see null in the first two columns.
    /// </summary>
    private static DataTable BuildResultRow(string? result, string? response, byte[]? image)
    {
        var data = BuildResultTable();
        var row = data.NewRow();
        row["Result"] = result ?? string.Empty;
        row["Response"] = response ?? string.Empty;
        row["Image"] = image ?? (object)DBNull.Value;
        data.Rows.Add(row);
        return data;
    }

    #endregion

    /// <summary>
    /// Declared parameters and their data types, matching the constants above; nothing in this
    /// class reads the list.
    /// </summary>
    public static ParamsObject1 AvailableParams = new ParamsObject1
    {
        Params = new List<EParams1>
        {
            new EParams1() { ParName = ParamUrl, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamModel, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamApiKey, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamImage, DType = enDataType.Image },
            new EParams1() { ParName = ParamPrompt, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamTemperature, DType = enDataType.Double },
            new EParams1() { ParName = ParamReturnImage, DType = enDataType.Boolean },
            new EParams1() { ParName = ParamStopWhenEmpty, DType = enDataType.Boolean },
            new EParams1() { ParName = ParamIdentificator, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamResultCmd, DType = enDataType.VarChar },
            new EParams1() { ParName = ParamErrorCmd, DType = enDataType.VarChar },
        }
    };
}
