/*
 * Turns a PDF into one PNG, with its pages stacked top to bottom, and sends that image with a
 * prompt to ProviderAI.ProcessImage. It returns the AI result either as a one-row table (GetTable)
 * or by filling result columns on each row of a caller's table (ProcessBatch). Parameters come
 * first from row columns, then from the request, and for URL, model and API key last from
 * AiConfig. In GetTable, an identificator switches to background processing tracked through
 * RequestTracker, whose stored results also act as a cache for repeated calls. Optional result and
 * error commands run through Tools.ExecuteResultCmd after success or failure.
 */
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Syncfusion.PdfToImageConverter;

namespace e1_ai_documentsprocessing
{
    public static class ProviderPDF
    {
        public static Guid PluginGIDModel = Guid.Parse("601B4706-A9C5-4D17-B102-3093AE0B9162");
        public const string PubName = "AIPDFProcessing";
        public const string SysName = "e1_ai_imageprocessing_pdf_provider";
        public const string Description = "AI PDF Processing - converts PDF pages to combined image, then analyzes via OpenAI-compatible API";

        /// <summary>
        /// Parameter names are matched against request parameters by exact string in the request
        /// lookups. In ResolveRowParam they are matched against column names, and against column
        /// captions with case ignored.
        /// </summary>
        private const string ParamUrl = "@aiIpUrl";
        private const string ParamModel = "@aiIpModel";
        private const string ParamApiKey = "@aiIpApiKey";
        private const string ParamImage = "@aiIpImage";
        private const string ParamPrompt = "@aiIpPrompt";
        private const string ParamTemperature = "@aiIpTemperature";
        private const string ParamReturnImage = "@aiIpReturnImage";
        private const string ParamStopWhenEmpty = "@aiIpStopWhenDocumentIsEmpty";
        private const string ParamPdfDpi = "@aiIpPdfDpi";
        private const string ParamIdentificator = "@aiIpIdentificator";
        private const string ParamResultCmd = "@aiIpResultCmd";
        private const string ParamErrorCmd = "@aiIpErrorCmd";

        /// <summary>
        /// Vertical gap in pixels between stacked pages in the combined image; it is filled with
        /// the white background.
        /// </summary>
        private const int PageMargin = 20;
        private const float DefaultDpi = 150f;

        /// <summary>
        /// Declares every parameter this provider reads, with its data type; the names are the same
        /// constants the resolve helpers look up.
        /// </summary>
        public static ParamsObject1 AvailableParams = new ParamsObject1
        {
            Params = new List<EParams1>
            {
                new EParams1 { ParName = ParamUrl, DType = enDataType.String },
                new EParams1 { ParName = ParamModel, DType = enDataType.String },
                new EParams1 { ParName = ParamApiKey, DType = enDataType.String },
                new EParams1 { ParName = ParamImage, DType = enDataType.Binary },
                new EParams1 { ParName = ParamPrompt, DType = enDataType.String },
                new EParams1 { ParName = ParamTemperature, DType = enDataType.Number },
                new EParams1 { ParName = ParamReturnImage, DType = enDataType.Boolean },
                new EParams1 { ParName = ParamStopWhenEmpty, DType = enDataType.Boolean },
                new EParams1 { ParName = ParamPdfDpi, DType = enDataType.Number },
                new EParams1 { ParName = ParamIdentificator, DType = enDataType.String },
                new EParams1 { ParName = ParamResultCmd, DType = enDataType.String },
                new EParams1 { ParName = ParamErrorCmd, DType = enDataType.String }
            }
        };

        /// <summary>
        /// Runs one PDF analysis from request-level parameters and returns a table with at most one
        /// row. Missing PDF, URL, model or prompt throws ArgumentException, checked in that order.
        /// With StopWhenEmpty set, a missing PDF returns an empty table instead of throwing.
        /// </summary>
        public static DataTable GetTable(PluginRequest1 request, IPluginHost host)
        {
            Log.WriteLog("GetTable", Log.MessageType.INFO, "GetTable started (PDF provider)", host, request);

            if (Tools.IsRequestSchemaOnly(request))
            {
                Log.WriteLog("GetTable", Log.MessageType.INFO, "Schema-only request, returning empty schema", host, request);
                return BuildResultTable();
            }

            // Runs before the cache lookup, so results removed by CleanupOld are no longer served
            // as cache hits.
            RequestTracker.CleanupOld(host);

            string identificator = Tools.GetParamByNameFromRequestAsString(request, ParamIdentificator);
            if (!string.IsNullOrWhiteSpace(identificator))
            {
                // A non-null stored result, including an earlier "Error: ..." text, is returned
                // as-is without converting or calling the AI again.
                var (cachedResult, cachedResponse) = RequestTracker.GetResult(host, identificator);
                if (cachedResult != null)
                {
                    Log.WriteLog("GetTable", Log.MessageType.INFO,
                        $"Cache hit for identificator={identificator}, result={cachedResult}", host, request);
                    return BuildResultRow(cachedResult, cachedResponse, null);
                }
            }

            // URL, model and API key fall back to AiConfig when the request value is blank; the
            // other strings stay null or blank.
            string url = ResolveParamString(request, ParamUrl);
            string model = ResolveParamString(request, ParamModel);
            string apiKey = ResolveParamString(request, ParamApiKey);
            object pdfRaw = GetRawParam(request, ParamImage);
            string prompt = ResolveParamString(request, ParamPrompt);
            // Defaults apply only when the parameter is absent or not convertible: temperature
            // 0.1, image return off, StopWhenEmpty off, dpi 150.
            double temperature = ResolveParamDouble(request, ParamTemperature) ?? 0.1;
            bool returnImage = ResolveParamBool(request, ParamReturnImage) ?? false;
            bool stopWhenEmpty = ResolveParamBool(request, ParamStopWhenEmpty) ?? false;
            double dpi = ResolveParamDouble(request, ParamPdfDpi) ?? DefaultDpi;

            Log.WriteLog("GetTable", Log.MessageType.INFO,
                $"Params: url={url ?? "(config)"}, model={model ?? "(config)"}, promptLen={prompt?.Length ?? 0}, pdf={(pdfRaw != null ? "present" : "null")}, temp={temperature}, returnImage={returnImage}, stopWhenEmpty={stopWhenEmpty}, dpi={dpi}",
                host, request);

            if (pdfRaw == null)
            {
                if (stopWhenEmpty)
                {
                    Log.WriteLog("GetTable", Log.MessageType.INFO,
                        "PDF is null and StopWhenEmpty is true, returning empty DataTable", host, request);
                    return BuildResultTable();
                }
                var pdfError = new ArgumentException("PDF is required (@aiIpImage)");
                Log.WriteLog("GetTable", Log.MessageType.ERROR, pdfError.Message, host, request);
                throw pdfError;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                var urlError = new ArgumentException("URL endpoint is required (@aiIpUrl)");
                Log.WriteLog("GetTable", Log.MessageType.ERROR, urlError.Message, host, request);
                throw urlError;
            }

            if (string.IsNullOrWhiteSpace(model))
            {
                var modelError = new ArgumentException("Model identifier is required (@aiIpModel)");
                Log.WriteLog("GetTable", Log.MessageType.ERROR, modelError.Message, host, request);
                throw modelError;
            }

            if (string.IsNullOrWhiteSpace(prompt))
            {
                var promptError = new ArgumentException("Prompt is required (@aiIpPrompt)");
                Log.WriteLog("GetTable", Log.MessageType.ERROR, promptError.Message, host, request);
                throw promptError;
            }

            // Resolved before any tracker row is inserted, so an unreadable PDF value throws here
            // and leaves no pending record.
            byte[] pdfBytes = ResolvePdfBytes(pdfRaw, host, request);
            string resultCmd = ResolveParamString(request, ParamResultCmd);
            string errorCmd = ResolveParamString(request, ParamErrorCmd);

            // With an identificator the work runs on a background task. The caller waits up to ten
            // seconds and otherwise gets "Processing", to be polled later with the same
            // identificator. The image is never returned on this path, whatever @aiIpReturnImage
            // says.
            if (!string.IsNullOrWhiteSpace(identificator))
            {
                try
                {
                    RequestTracker.Insert(host, identificator);
                }
                catch when (RequestTracker.GetResult(host, identificator).Result != null)
                {
                    Log.WriteLog("GetTable", Log.MessageType.INFO,
                        $"Identificator already inserted by another request: {identificator}", host, request);
                    return BuildResultRow("Processing", null, null);
                }

                Log.WriteLog("GetTable", Log.MessageType.INFO,
                    $"Async processing started for identificator={identificator}", host, request);

                // The task captures the already resolved locals, so later changes to the request
                // do not affect it; it keeps running after GetTable returns on timeout.
                var task = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        string base64Img = ConvertPdfToCombinedImage(pdfBytes, (float)dpi, host, request);
                        string mimeType = "image/png";
                        ProviderAI.ProcessImage(url, model, apiKey,
                            base64Img, mimeType, prompt, temperature,
                            out string asyncResult, out string asyncResponse, host, request);
                        // The tracker is updated before the result command runs, so a poll in
                        // between already sees the final result.
                        RequestTracker.Update(host, identificator, asyncResult, asyncResponse);

                        if (!string.IsNullOrWhiteSpace(resultCmd))
                        {
                            Tools.ExecuteResultCmd(request, host, resultCmd,
                                asyncResult, asyncResponse);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("GetTable", Log.MessageType.ERROR,
                            $"Async processing error for identificator={identificator}: {ex.ToString()}", host, request);
                        // Failures are stored as "Error: " plus the message, so a later call with
                        // the same identificator returns that text as a cache hit.
                        RequestTracker.Update(host, identificator,
                            "Error: " + ex.Message, null);

                        if (!string.IsNullOrWhiteSpace(errorCmd))
                        {
                            Tools.ExecuteResultCmd(request, host, errorCmd,
                                ex.Message, ex.StackTrace);
                        }
                        else
                        {
                            // Without an error command the exception faults the task. If that
                            // happens within the ten-second wait, task.Wait rethrows it wrapped in
                            // an AggregateException; after the timeout nothing observes it here.
                            throw;
                        }
                    }
                });

                // Wait returns true only if the task finished in time, successfully or faulted
                // with an error command handled; the result is then read back from the tracker,
                // not from task locals.
                bool completed = task.Wait(TimeSpan.FromSeconds(10));
                if (completed)
                {
                    var (syncResult, syncResponse) = RequestTracker.GetResult(host, identificator);
                    Log.WriteLog("GetTable", Log.MessageType.INFO,
                        $"Async processing completed within 10s for identificator={identificator}", host, request);
                    return BuildResultRow(syncResult, syncResponse, null);
                }

                Log.WriteLog("GetTable", Log.MessageType.INFO,
                    $"Async processing still running for identificator={identificator}, returning Processing", host, request);
                return BuildResultRow("Processing", null, null);
            }

            // Synchronous path: conversion errors here propagate before the try block, so the
            // error command is not run for them.
            string base64Image = ConvertPdfToCombinedImage(pdfBytes, (float)dpi, host, request);
            string mime = "image/png";

            Log.WriteLog("GetTable", Log.MessageType.INFO,
                $"PDF converted to combined PNG image, base64Len={base64Image?.Length ?? 0}", host, request);

            string result = null;
            string response = null;
            byte[] returnedImage = null;

            try
            {
                ProviderAI.ProcessImage(url, model, apiKey, base64Image, mime, prompt, temperature,
                    out result, out response, host, request);
                Log.WriteLog("GetTable", Log.MessageType.INFO,
                    $"AI response received, resultLen={result?.Length ?? 0}", host, request);

                if (returnImage)
                {
                    // Returns the exact PNG bytes that were sent to the AI, decoded back from the
                    // base64 string.
                    returnedImage = Convert.FromBase64String(base64Image);
                }
            }
            catch (Exception ex)
            {
                // The error command runs first and the exception is then always rethrown, so a
                // caller sees the failure even when a handler ran.
                if (!string.IsNullOrWhiteSpace(errorCmd))
                {
                    Tools.ExecuteResultCmd(request, host, errorCmd,
                        ex.Message, ex.StackTrace);
                }
                throw;
            }

            // Runs only after a successful AI call, with the same result and response that go into
            // the returned row.
            if (!string.IsNullOrWhiteSpace(resultCmd))
            {
                Tools.ExecuteResultCmd(request, host, resultCmd, result, response);
            }

            return BuildResultRow(result, response, returnedImage);
        }

        /// <summary>
        /// Processes every row of the caller's table in place, writing Result, Response, Image and
        /// ErrorMessage. Each row's parameters come from its columns first, then from the request.
        /// A failing row with an error command is recorded and the loop continues; without one, the
        /// exception stops the batch and later rows stay untouched.
        /// </summary>
        public static void ProcessBatch(PluginRequest1 request, DataTable tab, IPluginHost host)
        {
            Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                $"Batch started (PDF), rows={tab.Rows.Count}, cols={tab.Columns.Count}", host, request);

            // A column is renamed by caption only when some parameter has this column as its
            // ValName and no direct value. The caption then becomes that parameter's name, so
            // ResolveRowParam can find the column by caption, for example a column "FilePdf" bound
            // to @aiIpImage.
            foreach (DataColumn col in tab.Columns)
            {
                if (request.Params.Params.Exists(p => p.ValName != null && p.ValName.Equals(col.ColumnName) && p.Val == null))
                {
                    col.Caption = request.Params.Params.Where(p => p.ValName != null && p.ValName.Equals(col.ColumnName)).First().ParName;
                }
            }

            foreach (var p in request.Params.Params)
            {
                Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                    $"DIAG: ParName='{p.ParName}', ValName='{p.ValName}'", host, request);
            }

            // Adds the output columns if missing, so the row writes below cannot fail on an absent
            // column.
            EnsureBatchColumns(tab);

            int processed = 0;
            int errors = 0;
            int skipped = 0;

            foreach (System.Data.DataRow row in tab.Rows)
            {
                try
                {
                    // Cleared first so a row that fails later does not keep values from an earlier
                    // run.
                    row["Result"] = DBNull.Value;
                    row["Response"] = DBNull.Value;
                    string url = ResolveRowParam(request, row, ParamUrl);
                    string model = ResolveRowParam(request, row, ParamModel);
                    string apiKey = ResolveRowParam(request, row, ParamApiKey);
                    object pdfRaw = ResolveRowRawParam(request, row, ParamImage);
                    string prompt = ResolveRowParam(request, row, ParamPrompt);
                    double? temperature = ResolveRowParamDouble(request, row, ParamTemperature);
                    bool? returnImage = ResolveRowParamBool(request, row, ParamReturnImage);
                    bool? stopWhenEmpty = ResolveRowParamBool(request, row, ParamStopWhenEmpty);
                    double? dpi = ResolveRowParamDouble(request, row, ParamPdfDpi);
                    string rowResultCmd = ResolveRowParam(request, row, ParamResultCmd);

                    if (pdfRaw == null)
                    {
                        // Skipped rows get only an ErrorMessage note and count neither as
                        // processed nor as errors.
                        if (stopWhenEmpty == true)
                        {
                            skipped++;
                            row["ErrorMessage"] = "Skipped (PDF null, StopWhenEmpty=true)";
                            continue;
                        }
                        throw new ArgumentException("PDF is required (@aiIpImage)");
                    }

                    if (string.IsNullOrWhiteSpace(url))
                        throw new ArgumentException("URL endpoint is required (@aiIpUrl)");
                    if (string.IsNullOrWhiteSpace(model))
                        throw new ArgumentException("Model identifier is required (@aiIpModel)");
                    if (string.IsNullOrWhiteSpace(prompt))
                        throw new ArgumentException("Prompt is required (@aiIpPrompt)");

                    byte[] pdfBytes = ResolvePdfBytes(pdfRaw, host, request);
                    // The row's dpi, or 150 when absent, is cast to float for the converter.
                    string combinedImage = ConvertPdfToCombinedImage(pdfBytes, (float)(dpi ?? DefaultDpi), host, request);
                    string mime = "image/png";

                    Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                        $"Processing row {processed + 1}: url={url ?? "(config)"}, model={model ?? "(config)"}, dpi={dpi ?? DefaultDpi}, promptLen={prompt?.Length ?? 0}", host, request);

                    string batchResult;
                    string batchResponse;

                    ProviderAI.ProcessImage(url, model, apiKey, combinedImage, mime, prompt,
                        temperature ?? 0.1, out batchResult, out batchResponse, host, request);

                    row["Result"] = batchResult;
                    row["Response"] = batchResponse;
                    // Image is set on every successful row, either to the PNG bytes or to DBNull,
                    // so an earlier value never survives.
                    row["Image"] = returnImage == true ? Convert.FromBase64String(combinedImage) : DBNull.Value;
                    row["ErrorMessage"] = DBNull.Value;

                    if (!string.IsNullOrWhiteSpace(rowResultCmd))
                    {
                        Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                            $"DIAG: resultCmd len={rowResultCmd.Length}", host, request);
                        // Unlike GetTable, the row is passed to the command as well.
                        Tools.ExecuteResultCmd(request, host, rowResultCmd, batchResult, batchResponse, row);
                    }
                    processed++;
                }
                catch (Exception ex)
                {
                    errors++;
                    Log.WriteLog("ProcessBatch", Log.MessageType.ERROR,
                        $"Row error: {ex.ToString()}", host, request);
                    row["ErrorMessage"] = ex.Message;

                    // The error command is resolved only after a failure, from the same
                    // row-then-request chain, so each row can name its own handler.
                    string errCmd = ResolveRowParam(request, row, ParamErrorCmd);
                    if (!string.IsNullOrEmpty(errCmd))
                    {
                        Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                            $"DIAG: errCmd len={errCmd.Length}", host, request);
                        Tools.ExecuteResultCmd(request, host, errCmd, ex.Message, ex.StackTrace, row);
                    }
                    else
                    {
                        // Rethrowing leaves this row's ErrorMessage set but ends the loop, and the
                        // finishing log line is not written.
                        throw;
                    }
                }
            }

            Log.WriteLog("ProcessBatch", Log.MessageType.INFO,
                $"Batch finished (PDF): processed={processed}, errors={errors}, skipped={skipped}", host, request);
        }

        /// <summary>
        /// Renders every page at the given dpi and stacks the pages vertically, each centred
        /// horizontally, with PageMargin pixels between them on a white background. The result is
        /// returned as a base64 PNG string. Example: pages of 1000x1400 and 800x600 give a 1000 by
        /// (1400+600+20)=2020 canvas, with the second page drawn at x=100, y=1420. A PDF with zero
        /// pages throws InvalidOperationException.
        /// </summary>
        private static string ConvertPdfToCombinedImage(byte[] pdfBytes, float dpi,
            IPluginHost host = null, PluginRequest1 request = null)
        {
            Log.WriteLog("ConvertPdfToCombinedImage", Log.MessageType.INFO,
                $"Converting PDF, size={pdfBytes.Length} bytes, dpi={dpi}", host, request);

            using (MemoryStream pdfStream = new MemoryStream(pdfBytes))
            using (PdfToImageConverter converter = new PdfToImageConverter(pdfStream))
            {
                int pageCount = converter.PageCount;
                Log.WriteLog("ConvertPdfToCombinedImage", Log.MessageType.INFO,
                    $"PDF page count={pageCount}", host, request);

                if (pageCount == 0)
                {
                    throw new InvalidOperationException("PDF has no pages");
                }

                List<Image> pageImages = new List<Image>();
                List<Stream> pageStreams = new List<Stream>();
                int maxWidth = 0;
                int totalHeight = 0;

                try
                {
                    for (int i = 0; i < pageCount; i++)
                    {
                        // Image.FromStream needs its stream open for the image's lifetime.
                        Stream imgStream = converter.Convert(i, dpi, dpi, false, false);
                        // Streams are collected so the finally block can dispose them even if a
                        // later page fails to convert or load.
                        pageStreams.Add(imgStream);
                        Image pageImage = Image.FromStream(imgStream);
                        pageImages.Add(pageImage);

                        if (pageImage.Width > maxWidth)
                            maxWidth = pageImage.Width;
                        totalHeight += pageImage.Height;
                    }

                    // Margins sit only between pages, so n pages add (n-1)*PageMargin; a single
                    // page adds none.
                    totalHeight += (pageCount - 1) * PageMargin;

                    Log.WriteLog("ConvertPdfToCombinedImage", Log.MessageType.INFO,
                        $"Combined image dimensions: {maxWidth}x{totalHeight}", host, request);

                    using (Bitmap combined = new Bitmap(maxWidth, totalHeight))
                    {
                        using (Graphics g = Graphics.FromImage(combined))
                        {
                            // Needed because the new bitmap starts transparent; without it the
                            // margins and the sides of narrower pages would stay transparent in
                            // the PNG.
                            g.Clear(Color.White);

                            int yOffset = 0;
                            for (int i = 0; i < pageImages.Count; i++)
                            {
                                // Integer division: an odd width difference puts the extra pixel
                                // on the right.
                                int xCenter = (maxWidth - pageImages[i].Width) / 2;
                                g.DrawImage(pageImages[i], xCenter, yOffset);
                                yOffset += pageImages[i].Height + PageMargin;
                            }
                        }

                        using (MemoryStream outStream = new MemoryStream())
                        {
                            combined.Save(outStream, ImageFormat.Png);
                            byte[] resultBytes = outStream.ToArray();
                            Log.WriteLog("ConvertPdfToCombinedImage", Log.MessageType.INFO,
                                $"Combined PNG size={resultBytes.Length} bytes", host, request);
                            return Convert.ToBase64String(resultBytes);
                        }
                    }
                }
                finally
                {
                    // Images are disposed before the streams they were loaded from; this runs
                    // after the PNG has been encoded, or when any step above throws.
                    foreach (var img in pageImages)
                    {
                        img.Dispose();
                    }
                    foreach (var stream in pageStreams)
                    {
                        stream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the PDF as a byte array, which is returned as-is. Otherwise the value's string
        /// form is tried as base64 first and then as a file path. A string that fits base64 rules
        /// is therefore decoded and never checked as a path. A path is read only if the file exists
        /// and Tools.IsInsideCurrentFolder accepts it; anything else throws ArgumentException.
        /// </summary>
        private static byte[] ResolvePdfBytes(object pdfVal,
            IPluginHost host = null, PluginRequest1 request = null)
        {
            if (pdfVal == null)
                throw new ArgumentException("PDF value is null");

            if (pdfVal is byte[] bytes)
            {
                Log.WriteLog("ResolvePdfBytes", Log.MessageType.INFO,
                    $"PDF from byte[], length={bytes.Length}", host, request);
                return bytes;
            }

            string strVal = Convert.ToString(pdfVal);
            if (string.IsNullOrWhiteSpace(strVal))
                throw new ArgumentException("PDF value is empty");

            strVal = strVal.Trim();

            if (IsValidBase64(strVal))
            {
                Log.WriteLog("ResolvePdfBytes", Log.MessageType.INFO,
                    $"PDF from base64, length={strVal.Length}", host, request);
                return Convert.FromBase64String(strVal);
            }

            if (File.Exists(strVal) && Tools.IsInsideCurrentFolder(strVal))
            {
                Log.WriteLog("ResolvePdfBytes", Log.MessageType.INFO,
                    $"PDF from file path={strVal}", host, request);
                return File.ReadAllBytes(strVal);
            }

            throw new ArgumentException(
                $"Cannot resolve PDF: provide byte[], base64, or file path inside the current folder. Value: {strVal}");
        }

        /// <summary>
        /// Returns true only when the trimmed string has a length divisible by 4, uses only base64
        /// letters with up to two trailing '=', and actually decodes. An empty string returns false
        /// before any of these checks. Example: a 10-character string fails the length test without
        /// reaching the regex.
        /// </summary>
        private static bool IsValidBase64(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            str = str.Trim();

            if (str.Length % 4 != 0)
                return false;

            if (!Regex.IsMatch(str, @"^[a-zA-Z0-9\+/]*={0,2}$"))
                return false;

            try
            {
                Convert.FromBase64String(str);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the request value when it is non-blank. For URL and model a blank value falls
        /// back to AiConfig. Other names return the blank or null value unchanged.
        /// </summary>
        private static string ResolveParamString(PluginRequest1 request, string paramName, string url = null)
        {
            string val = Tools.GetParamByNameFromRequestAsString(request, paramName);
            if (!string.IsNullOrWhiteSpace(val))
                return val;

            if (paramName == ParamUrl || paramName == ParamModel || paramName == ParamApiKey)
            {
                var config = AiConfig.Load();
                if (paramName == ParamUrl) return config.Url;
                if (paramName == ParamModel) return config.Model;
                // The configured API key is returned only when the URL in use, either the one
                // passed in or the one resolved from the request, equals the configured URL.
                // Otherwise the request's own blank or null key is returned. Each call reloads
                // AiConfig.
                if (paramName == ParamApiKey) return (url ?? ResolveParamString(request, ParamUrl)) == config.Url ? config.ApiKey : val;
            }

            return val;
        }

        private static object GetRawParam(PluginRequest1 request, string paramName)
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
        /// Looks up a string parameter in three steps: a column with the parameter's name, then any
        /// column whose caption matches ignoring case, then request and config through
        /// ResolveParamString. Null and whitespace-only cells fall through to the next step.
        /// </summary>
        private static string ResolveRowParam(PluginRequest1 request, DataRow row, string paramName)
        {
            string fromRow = row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value
                ? Convert.ToString(row[paramName])
                : null;
            if (!string.IsNullOrWhiteSpace(fromRow))
                return fromRow;

            foreach (DataColumn col in row.Table.Columns)
            {
                if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                {
                    if (row[col] != DBNull.Value)
                    {
                        fromRow = Convert.ToString(row[col]);
                        if (!string.IsNullOrWhiteSpace(fromRow))
                            return fromRow;
                    }
                }
            }
            // For the API key, the row's own resolved URL is passed on, so the configured key is
            // used only when that row targets the configured URL.
            return ResolveParamString(request, paramName, paramName == ParamApiKey ? ResolveRowParam(request, row, ParamUrl) : null);
        }

        /// <summary>
        /// Same lookup order as ResolveRowParam, but returns the raw cell object, so byte arrays
        /// pass through. Only DBNull cells are skipped; an empty string is returned as it is.
        /// </summary>
        private static object ResolveRowRawParam(PluginRequest1 request, DataRow row, string paramName)
        {
            if (row.Table.Columns.Contains(paramName) && row[paramName] != DBNull.Value)
                return row[paramName];
            foreach (DataColumn col in row.Table.Columns)
            {
                if (!string.IsNullOrEmpty(col.Caption) && col.Caption.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                {
                    if (row[col] != DBNull.Value)
                        return row[col];
                }
            }
            return GetRawParam(request, paramName);
        }

        /// <summary>
        /// Converts the raw row value from double, decimal, int or a string parsed with the current
        /// culture. Example: the string "0.3" gives 0.3 under a culture with a dot decimal
        /// separator. A value that cannot be converted falls back to the request-level parameter.
        /// </summary>
        private static double? ResolveRowParamDouble(PluginRequest1 request, DataRow row, string paramName)
        {
            object val = ResolveRowRawParam(request, row, paramName);
            if (val != null)
            {
                if (val is double dbl) return dbl;
                if (val is decimal dec) return (double)dec;
                if (val is int intVal) return intVal;
                if (double.TryParse(Convert.ToString(val), out double parsed)) return parsed;
            }
            return ResolveParamDouble(request, paramName);
        }

        /// <summary>
        /// Accepts a bool or a string that bool.TryParse understands, such as "True" or "false";
        /// values like "1" fall back to the request-level parameter.
        /// </summary>
        private static bool? ResolveRowParamBool(PluginRequest1 request, DataRow row, string paramName)
        {
            object val = ResolveRowRawParam(request, row, paramName);
            if (val != null)
            {
                if (val is bool b) return b;
                if (bool.TryParse(Convert.ToString(val), out bool parsed)) return parsed;
            }
            return ResolveParamBool(request, paramName);
        }

        /// <summary>
        /// Existing columns are kept as they are, even if their types differ from the ones these
        /// calls would create.
        /// </summary>
        private static void EnsureBatchColumns(DataTable tab)
        {
            if (!tab.Columns.Contains("Result"))
                tab.Columns.Add("Result", typeof(string));
            if (!tab.Columns.Contains("Response"))
                tab.Columns.Add("Response", typeof(string));
            if (!tab.Columns.Contains("Image"))
                tab.Columns.Add("Image", typeof(byte[]));
            if (!tab.Columns.Contains("ErrorMessage"))
                tab.Columns.Add("ErrorMessage", typeof(string));
        }

        /// <summary>
        /// Schema shared by every GetTable return; it has no ErrorMessage column, unlike the batch
        /// table.
        /// </summary>
        private static DataTable BuildResultTable()
        {
            return new DataTable("PDFResult")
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
        /// Null result and response become empty strings, and a null image becomes DBNull, so
        /// callers always get exactly one row with all three columns set.
        /// </summary>
        private static DataTable BuildResultRow(string result, string response, byte[] image)
        {
            DataTable tab = BuildResultTable();
            DataRow row = tab.NewRow();
            row["Result"] = result ?? string.Empty;
            row["Response"] = response ?? string.Empty;
            row["Image"] = image != null ? image : DBNull.Value;
            tab.Rows.Add(row);
            return tab;
        }
    }
}
