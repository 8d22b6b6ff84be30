/*
 * Offers a chat-completion call to a host in two ways: as a one-row result table and as a
 * row-by-row batch. GetTable resolves its parameters from the request, falling back to the saved
 * config. It then calls the endpoint directly or, when an identificator is given, records it
 * through RequestTracker, runs the call on a background task and waits up to ten seconds; later
 * calls with that identificator read the stored answer. ProcessBatch resolves each row's
 * parameters from its columns first. Both paths call ProcessChat and can run a result command
 * after each answer or failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;

namespace e1_ai_documentsprocessing
{
    public static class ProviderChat
    {
        public const string PubName = "AIChat";
        public const string SysName = "e1_ai_chat_provider";
        public const string Description = "AI Chat via OpenAI-compatible API";

        public static Guid PluginGIDModel = Guid.Parse("16B2ADB0-A7CA-4BC1-94C3-9233336C145E");

        /// <summary>
        /// Used for every request payload. Camel-case naming and leaving out nulls shape the body
        /// that ProcessChat builds.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        /// <summary>
        /// These are the parameter names the host passes. In batch mode the same strings are also
        /// matched against column names and column captions.
        /// </summary>
        private const string ParamUrl = "@aiIpUrl";
        private const string ParamModel = "@aiIpModel";
        private const string ParamApiKey = "@aiIpApiKey";
        private const string ParamPrompt = "@aiIpPrompt";
        private const string ParamTemperature = "@aiIpTemperature";
        private const string ParamIdentificator = "@aiIpIdentificator";
        private const string ParamResultCmd = "@aiIpResultCmd";

        /// <summary>
        /// Declares the seven parameters and their data types to the host. Temperature is the only
        /// numeric one.
        /// </summary>
        public static ParamsObject1 AvailableParams = new ParamsObject1()
        {
            Params = new List<EParams1>
            {
                new() { ParName = ParamUrl, DType = enDataType.String },
                new() { ParName = ParamModel, DType = enDataType.String },
                new() { ParName = ParamApiKey, DType = enDataType.String },
                new() { ParName = ParamPrompt, DType = enDataType.String },
                new() { ParName = ParamTemperature, DType = enDataType.Double },
                new() { ParName = ParamIdentificator, DType = enDataType.String },
                new() { ParName = ParamResultCmd, DType = enDataType.String },
            }
        };

        /// <summary>
        /// Returns a one-row table with Result and Response, or an empty three-column table for a
        /// schema-only request. With an identificator the answer may be "Processing", a stored
        /// answer or stored "Error: ..." text. Without one, any failure is rethrown after the
        /// result command has been told.
        /// </summary>
        public static DataTable GetTable(PluginRequest1 request, IPluginHost host)
        {
            Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, "GetTable started", host, request);

            if (IsRequestSchemaOnly(request))
            {
                Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, "Schema-only request, returning empty schema", host, request);
                return BuildResultTable();
            }

            // Runs on every call that is not schema-only, so identificators stored more than 24
            // hours ago are dropped before the lookup below. An expired identificator is therefore
            // processed afresh.
            RequestTracker.CleanupOld(host);

            var identificator = Tools.GetParamByNameFromRequestAsString(request, ParamIdentificator);
            if (!string.IsNullOrWhiteSpace(identificator))
            {
                // Any stored result counts as a hit, including the "Processing" placeholder
                // written by Insert and the "Error: ..." text of a failed background run. So a
                // repeated identificator does not call the endpoint again until it expires.
                var cached = RequestTracker.GetResult(host, identificator);
                if (cached.Result != null)
                {
                    Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Cache hit for identificator={identificator}, result={cached.Result}", host, request);
                    return BuildResultRow(cached.Result, cached.Response);
                }
            }

            var url = ResolveParamString(request, ParamUrl);
            var model = ResolveParamString(request, ParamModel);
            var apiKey = ResolveParamString(request, ParamApiKey);
            var prompt = ResolveParamString(request, ParamPrompt);
            // Temperature defaults to 0.1 when the request has none; it is not read from the
            // config file.
            var temperature = ResolveParamDouble(request, ParamTemperature) ?? 0.1;
            var resultCmd = ResolveParamString(request, ParamResultCmd);

            Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Params: url={url ?? "(config)"}, model={model ?? "(config)"}, promptLen={prompt?.Length ?? 0}, temp={temperature}", host, request);

            // These checks come after the config fallback, so a blank request URL or model passes
            // if ai_config.json holds one. The API key is not required.
            if (string.IsNullOrWhiteSpace(url))
            {
                var argEx = new ArgumentException("URL endpoint is required (@aiIpUrl)");
                Log.WriteLog(nameof(GetTable), Log.MessageType.ERROR, argEx.Message, host, request);
                throw argEx;
            }
            if (string.IsNullOrWhiteSpace(model))
            {
                var argEx = new ArgumentException("Model identifier is required (@aiIpModel)");
                Log.WriteLog(nameof(GetTable), Log.MessageType.ERROR, argEx.Message, host, request);
                throw argEx;
            }
            if (string.IsNullOrWhiteSpace(prompt))
            {
                var argEx = new ArgumentException("Prompt is required (@aiIpPrompt)");
                Log.WriteLog(nameof(GetTable), Log.MessageType.ERROR, argEx.Message, host, request);
                throw argEx;
            }

            if (!string.IsNullOrWhiteSpace(identificator))
            {
                // Only a failure for an identificator that is stored already is answered with
                // "Processing"; any other error reaches the caller.
                try { RequestTracker.Insert(host, identificator); }
                catch when (RequestTracker.GetResult(host, identificator).Result != null)
                {
                    Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Identificator already inserted by another request: {identificator}", host, request);
                    return BuildResultRow("Processing", null);
                }
                
                Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Async processing started for identificator={identificator}", host, request);
                // The task captures the resolved values and the host, and it keeps running after
                // this method has returned. Its outcome reaches later callers only through the
                // stored row.
                var bgTask = Task.Run(() =>
                {
                    try
                    {
                        ProcessChat(url, model, apiKey, prompt, temperature, out var bgResultText, out var bgFullResponse, host, request);
                        RequestTracker.Update(host, identificator, bgResultText, bgFullResponse);
                        // Here the result command runs only on success. If the command itself
                        // throws, the catch below replaces the stored answer with "Error: " plus
                        // that message.
                        if (!string.IsNullOrWhiteSpace(resultCmd))
                        {
                            Tools.ExecuteResultCmd(request, host, resultCmd, bgResultText, bgFullResponse, null);
                        }
                    }
                    catch (Exception bgEx)
                    {
                        Log.WriteLog(nameof(GetTable), Log.MessageType.ERROR, $"Async processing error for identificator={identificator}: {bgEx.ToString()}", host, request);
                        RequestTracker.Update(host, identificator, "Error: " + bgEx.Message, null);
                    }
                });
                // Example: a reply that takes 3 seconds is returned from here. One that takes 30
                // seconds gives "Processing" now, and the real answer goes to a call made after it
                // is stored.
                if (bgTask.Wait(TimeSpan.FromSeconds(10)))
                {
                    // The answer is read back from the table because the task hands it over only
                    // through Update.
                    var finalResult = RequestTracker.GetResult(host, identificator);
                    Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Async processing completed within 10s for identificator={identificator}", host, request);
                    return BuildResultRow(finalResult.Result, finalResult.Response);
                }
                Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"Async processing still running for identificator={identificator}, returning Processing", host, request);
                return BuildResultRow("Processing", null);
            }

            string resultText = null;
            string fullResponse = null;
            try
            {
                ProcessChat(url, model, apiKey, prompt, temperature, out resultText, out fullResponse, host, request);
                Log.WriteLog(nameof(GetTable), Log.MessageType.INFO, $"AI response received, resultLen={resultText?.Length ?? 0}", host, request);
            }
            catch (Exception ex)
            {
                // The result command receives the exception message in place of an answer, and
                // then the exception propagates.
                if (!string.IsNullOrWhiteSpace(resultCmd))
                {
                    Tools.ExecuteResultCmd(request, host, resultCmd, ex.Message, null, null);
                }
                throw;
            }

            if (!string.IsNullOrWhiteSpace(resultCmd))
            {
                Tools.ExecuteResultCmd(request, host, resultCmd, resultText, fullResponse, null);
            }

            return BuildResultRow(resultText, fullResponse);
        }

        /// <summary>
        /// Fills four columns of each row of tab in place and returns nothing. A failing row is
        /// logged, counted and marked through ErrorMessage, and the loop goes on to the next row.
        /// </summary>
        public static void ProcessBatch(PluginRequest1 request, DataTable tab, IPluginHost host)
        {
            Log.WriteLog(nameof(ProcessBatch), Log.MessageType.INFO, $"Batch started, rows={tab.Rows.Count}, cols={tab.Columns.Count}", host, request);

            // A column tied by ValName to a request parameter that has no value of its own gets
            // that parameter's name as its caption, which ResolveRowParam then matches. Example:
            // @aiIpPrompt with ValName "Text" and a null Val makes column Text supply each row's
            // prompt.
            foreach (DataColumn col in tab.Columns)
            {
                if (request.Params.Params.Exists(p => p.ValName != null && p.ValName.Equals(col.ColumnName) && p.Val == null))
                {
                    var paramName = request.Params.Params.Where(p => p.ValName != null && p.ValName.Equals(col.ColumnName)).First().ParName;
                    col.Caption = paramName;
                }
            }

            var hasResult = tab.Columns.Contains("Result");
            var hasResponse = tab.Columns.Contains("Response");
            var hasImage = tab.Columns.Contains("Image");
            var hasErrorMessage = tab.Columns.Contains("ErrorMessage");
            // Columns are added only when missing, so existing columns with these names are reused
            // with whatever type they already have.
            if (!hasResult) tab.Columns.Add("Result", typeof(string));
            if (!hasResponse) tab.Columns.Add("Response", typeof(string));
            if (!hasImage) tab.Columns.Add("Image", typeof(byte[]));
            if (!hasErrorMessage) tab.Columns.Add("ErrorMessage", typeof(string));

            var processed = 0;
            var errors = 0;
            foreach (DataRow row in tab.Rows)
            {
                try
                {
                    // Clears the answer of an earlier run, so a failure leaves no stale one.
                    row["Result"] = DBNull.Value;
                    row["Response"] = DBNull.Value;
                    var url = ResolveRowParam(request, row, ParamUrl);
                    var model = ResolveRowParam(request, row, ParamModel);
                    var apiKey = ResolveRowParam(request, row, ParamApiKey);
                    var prompt = ResolveRowParam(request, row, ParamPrompt);
                    // Each row may carry its own temperature; the default is again 0.1.
                    var temperature = ResolveRowParamDouble(request, row, ParamTemperature) ?? 0.1;
                    var resultCmd = ResolveRowParam(request, row, ParamResultCmd);

                    if (string.IsNullOrWhiteSpace(url))
                        throw new ArgumentException("URL endpoint is required (@aiIpUrl)");
                    if (string.IsNullOrWhiteSpace(model))
                        throw new ArgumentException("Model identifier is required (@aiIpModel)");
                    if (string.IsNullOrWhiteSpace(prompt))
                        throw new ArgumentException("Prompt is required (@aiIpPrompt)");

                    Log.WriteLog(nameof(ProcessBatch), Log.MessageType.INFO, $"Processing row {processed + 1}: url={url ?? "(config)"}, model={model ?? "(config)"}, promptLen={prompt?.Length ?? 0}", host, request);

                    // Rows are sent one after another as separate blocking calls. Batch mode does
                    // no caching by identificator.
                    ProcessChat(url, model, apiKey, prompt, temperature, out string resultText, out string responseJson, host, request);

                    row["Result"] = resultText;
                    row["Response"] = responseJson;
                    // Image and ErrorMessage are reset only on success. On failure, ErrorMessage
                    // gets the message and Result and Response stay empty from the clearing above.
                    row["Image"] = DBNull.Value;
                    row["ErrorMessage"] = DBNull.Value;

                    if (!string.IsNullOrWhiteSpace(resultCmd))
                    {
                        Tools.ExecuteResultCmd(request, host, resultCmd, resultText, responseJson, row);
                    }

                    processed++;
                }
                catch (Exception ex)
                {
                    errors++;
                    Log.WriteLog(nameof(ProcessBatch), Log.MessageType.ERROR, $"Row error: {ex.ToString()}", host, request);
                    row["ErrorMessage"] = ex.Message;
                    // The command is resolved again because the failure may have happened before
                    // the try block reached it.
                    var resultCmdOnError = ResolveRowParam(request, row, ParamResultCmd);
                    if (!string.IsNullOrWhiteSpace(resultCmdOnError))
                    {
                        Tools.ExecuteResultCmd(request, host, resultCmdOnError, ex.Message, null, row);
                    }
                }
            }

            Log.WriteLog(nameof(ProcessBatch), Log.MessageType.INFO, $"Batch finished: processed={processed}, errors={errors}", host, request);
        }

        /// <summary>
        /// Blocks the calling thread during the HTTP send and the body read. Sets resultText to the
        /// first choice's message content, or to an empty string when that content is JSON null.
        /// Throws on a non-success status, with the body in the message, and when
        /// choices[0].message.content is absent.
        /// </summary>
        internal static void ProcessChat(string url, string model, string apiKey, string prompt, double temperature, out string resultText, out string fullResponseJson, IPluginHost host = null, PluginRequest1 request = null)
        {
            Log.WriteLog(nameof(ProcessChat), Log.MessageType.INFO, $"Calling AI: url={url}, model={model}, promptLen={prompt?.Length ?? 0}", host, request);

            var payload = new
            {
                model,
                messages = new[] { new { role = "user", content = prompt } },
                temperature
            };

            // Example: model "m", prompt "p" and the default temperature serialize to
            // {"model":"m","messages":[{"role":"user","content":"p"}],"temperature":0.1}.
            var jsonPayload = JsonSerializer.Serialize(payload, _json);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // With a blank key no Authorization header is sent, so endpoints that need no key work
            // too.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
            req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            using var resp = Plugin.Client.SendAsync(req).GetAwaiter().GetResult();
            // The body is read before the status check so that the text of an error response can
            // go into the exception.
            fullResponseJson = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            Log.WriteLog(nameof(ProcessChat), Log.MessageType.INFO, $"HTTP response: {(int)resp.StatusCode} {resp.ReasonPhrase}", host, request);

            if (!resp.IsSuccessStatusCode)
            {
                var httpEx = new HttpRequestException($"AI request failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {fullResponseJson}");
                Log.WriteLog(nameof(ProcessChat), Log.MessageType.ERROR, httpEx.Message, host, request);
                throw httpEx;
            }

            // A success status with a body that is not JSON makes Parse throw, and that exception
            // reaches the caller unchanged.
            using var doc = JsonDocument.Parse(fullResponseJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("choices", out var choices) &&
                choices.ValueKind == JsonValueKind.Array &&
                choices.GetArrayLength() > 0 &&
                choices[0].TryGetProperty("message", out var message) &&
                message.TryGetProperty("content", out var content))
            {
                resultText = content.GetString() ?? string.Empty;
                // Token usage is only logged; it is never returned.
                if (root.TryGetProperty("usage", out var usage))
                {
                    Log.WriteLog(nameof(ProcessChat), Log.MessageType.INFO, $"AI usage: {usage.ToString()}", host, request);
                }
                Log.WriteLog(nameof(ProcessChat), Log.MessageType.INFO, $"AI response OK, resultLen={resultText?.Length ?? 0}", host, request);
                return;
            }

            var parseEx = new Exception("Unexpected API response structure: " + fullResponseJson);
            Log.WriteLog(nameof(ProcessChat), Log.MessageType.ERROR, parseEx.Message, host, request);
            throw parseEx;
        }

        /// <summary>
        /// Request value first; only Url, Model and ApiKey fall back to ai_config.json, reloaded on
        /// every call. The saved ApiKey is used only when the URL in use (url, else the request's)
        /// is the saved Url. Returns null or whitespace for others left unset.
        /// </summary>
        private static string ResolveParamString(PluginRequest1 request, string paramName, string url = null)
        {
            var val = Tools.GetParamByNameFromRequestAsString(request, paramName);
            if (!string.IsNullOrWhiteSpace(val))
                return val;

            if (paramName == ParamUrl || paramName == ParamModel || paramName == ParamApiKey)
            {
                var config = AiConfig.Load();
                if (paramName == ParamUrl) return config.Url;
                if (paramName == ParamModel) return config.Model;
                // Example: with no URL in the request, the URL resolves to the saved Url and the
                // saved key is used. A different request or row URL gets val back instead, and
                // ProcessChat then sends no key.
                if (paramName == ParamApiKey) return (url ?? ResolveParamString(request, ParamUrl)) == config.Url ? config.ApiKey : val;
            }

            return val;
        }

        /// <summary>
        /// Doubles have no config fallback; each caller applies its own default.
        /// </summary>
        private static double? ResolveParamDouble(PluginRequest1 request, string paramName)
        {
            return Tools.GetParamByNameFromRequestAsDouble(request, paramName);
        }

        /// <summary>
        /// Looks first at a column named exactly like the parameter, then at columns whose caption
        /// matches ignoring case, then at the request and config; blank cells fall through to the
        /// next source. For the API key, the row's own resolved URL is passed on, so the saved key
        /// is used only with the saved Url.
        /// </summary>
        private static string ResolveRowParam(PluginRequest1 request, DataRow row, string paramName)
        {
            if (row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value)
            {
                var val = Convert.ToString(row[paramName]);
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
            foreach (DataColumn col in row.Table.Columns)
            {
                if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase)
                    && row[col] != DBNull.Value)
                {
                    var val = Convert.ToString(row[col]);
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }
            }
            var reqVal = ResolveParamString(request, paramName, paramName == ParamApiKey ? ResolveRowParam(request, row, ParamUrl) : null);
            if (!string.IsNullOrWhiteSpace(reqVal)) return reqVal;
            return null;
        }

        /// <summary>
        /// Uses the same lookup order as ResolveRowParam but returns the value untyped. Only DBNull
        /// cells are skipped; a blank string is returned as it is.
        /// </summary>
        private static object ResolveRowRawParam(PluginRequest1 request, DataRow row, string paramName)
        {
            if (row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value)
                return row[paramName];
            foreach (DataColumn col in row.Table.Columns)
            {
                if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase)
                    && row[col] != DBNull.Value)
                    return row[col];
            }
            return Tools.GetParamByNameFromRequest(request, paramName);
        }

        /// <summary>
        /// Example: a decimal cell 0.7 converts directly, while a string cell "0.7" goes through
        /// TryParse with the current culture's number format. A value that cannot be parsed falls
        /// back to the request's own double.
        /// </summary>
        private static double? ResolveRowParamDouble(PluginRequest1 request, DataRow row, string paramName)
        {
            var raw = ResolveRowRawParam(request, row, paramName);
            if (raw != null)
            {
                if (raw is double d) return d;
                if (raw is decimal dec) return (double)dec;
                if (raw is int iv) return iv;
                if (double.TryParse(Convert.ToString(raw), out var parsed)) return parsed;
            }
            return ResolveParamDouble(request, paramName);
        }

        /// <summary>
        /// Only the presence of a parameter named __schemaonly counts, in any letter case; its
        /// value is ignored.
        /// </summary>
        private static bool IsRequestSchemaOnly(PluginRequest1 request)
        {
            return request.Params.Params.Any(p => string.Equals(p.ParName, "__schemaonly", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Defines the shape shared by both GetTable results. It has no ErrorMessage column; only
        /// ProcessBatch adds that one.
        /// </summary>
        private static DataTable BuildResultTable()
        {
            return new DataTable("AIResult")
            {
                Columns =
                {
                    { "Result", typeof(string) },
                    { "Response", typeof(string) },
                    { "Image", typeof(byte[]) }
                }
            };
        }

        /// <summary>
        /// A null result or response becomes an empty string, so each returned table holds exactly
        /// one row with text in both columns.
        /// </summary>
        private static DataTable BuildResultRow(string result, string response)
        {
            var table = BuildResultTable();
            var row = table.NewRow();
            row["Result"] = result ?? string.Empty;
            row["Response"] = response ?? string.Empty;
            row["Image"] = DBNull.Value;
            table.Rows.Add(row);
            return table;
        }
    }
}
