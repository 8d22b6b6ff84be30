/*
 * Exposes the plugin to the ERPIO host: it lists three provider models, sends data reads and batch
 * updates to the provider class whose PluginGIDModel matches the request, and sets up shared state
 * at configuration time. RunPluginConfiguration prepares the log and request tables, registers the
 * Syncfusion license and loads AiConfig, so log rows written afterwards have a table to go to.
 * Each provider is described by static members of ProviderAI, ProviderPDF and ProviderChat, which
 * this class copies into PluginProvider1 records. A single static HttpClient with a five-minute
 * timeout is held for reuse across the process.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;


namespace e1_ai_documentsprocessing
{
    /// <summary>
    /// AI Documents Processing plugin for ERPIO One.
    /// Provides three provider models:
    ///  - AIImageProcessing (e1_ai_imageprocessing_provider): image analysis via OpenAI-compatible API
    ///  - AIPDFProcessing (e1_ai_imageprocessing_pdf_provider): PDF pages → image → analysis via OpenAI-compatible API
    ///  - AIChat (e1_ai_chat_provider): chat via OpenAI-compatible API
    /// </summary>
    public class Plugin : IgwPlugin1
    {
        /// <summary>
        /// Passed unchanged to Syncfusion's license registration in RunPluginConfiguration.
        /// </summary>
        private const string SyncfusionLicenseKey =
            "YOUR-SYNCFUSION-LICENSE-KEY";

        /// <summary>
        /// Shared HttpClient.
        /// </summary>
        public static HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Returns list of provider models available in this plugin.
        /// </summary>
        public List<PluginProvider1> GetAvailableModels(IPluginHost IHost)
        {
            // The host receives the providers in the order they are added here: image, then PDF,
            // then chat.
            var ret = new List<PluginProvider1>();

            // Image provider
            ret.Add(new PluginProvider1
            {
                PluginGIDModel = ProviderAI.PluginGIDModel,
                PubName = ProviderAI.PubName,
                SysName = ProviderAI.SysName,
                Description = ProviderAI.Description,
                AvailableParams = ProviderAI.AvailableParams
            });

            // PDF provider
            ret.Add(new PluginProvider1
            {
                PluginGIDModel = ProviderPDF.PluginGIDModel,
                PubName = ProviderPDF.PubName,
                SysName = ProviderPDF.SysName,
                Description = ProviderPDF.Description,
                AvailableParams = ProviderPDF.AvailableParams
            });

            // Chat provider
            ret.Add(new PluginProvider1
            {
                PluginGIDModel = ProviderChat.PluginGIDModel,
                PubName = ProviderChat.PubName,
                SysName = ProviderChat.SysName,
                Description = ProviderChat.Description,
                AvailableParams = ProviderChat.AvailableParams
            });

            return ret;
        }

        /// <summary>
        /// Return data table for given model when GetData is called.
        /// </summary>
        public System.Data.DataSet GetDataTable(PluginRequest1 request, IPluginHost IHost)
        {
            // request must be non-null, since its PluginGIDModel is read while this message is
            // built, outside any exception handling.
            Log.WriteLog("GetDataTable", Log.MessageType.INFO, $"Called for model={request.PluginGIDModel}", IHost, request);
            var ds = new System.Data.DataSet("DB");
            System.Data.DataTable tab = null;

            // Dispatch compares the request's model GID with each provider's GID; a GID that
            // matches none falls through to a demo table instead of failing.
            if (request.PluginGIDModel == ProviderAI.PluginGIDModel)
            {
                tab = ProviderAI.GetTable(request, IHost);
            }
            else if (request.PluginGIDModel == ProviderPDF.PluginGIDModel)
            {
                tab = ProviderPDF.GetTable(request, IHost);
            }
            else if (request.PluginGIDModel == ProviderChat.PluginGIDModel)
            {
                tab = ProviderChat.GetTable(request, IHost);
            }
            else
            {
                Log.WriteLog("GetDataTable", Log.MessageType.WARNING, $"Unknown model {request.PluginGIDModel}, returning demo table", IHost, request);
                tab = Tools.CreateDemoDataTable(this, request);
            }

            // The search runs on whichever table was chosen, the demo one included. A null result
            // is replaced by an empty table, so the returned DataSet always holds exactly one
            // table.
            tab = Tools.CustomSearch(request, tab);
            if (tab == null)
            {
                tab = new System.Data.DataTable();
            }

            ds.Tables.Add(tab);
            Log.WriteLog("GetDataTable", Log.MessageType.INFO, $"Returning DataTable with {tab.Rows.Count} rows, {tab.Columns.Count} cols", IHost, request);
            return ds;
        }

        /// <summary>
        /// Initializes the plugin configuration.
        /// </summary>
        public void RunPluginConfiguration(IPluginHost IHost)
        {
            // These ServicePointManager settings are process-wide: they apply to every later
            // connection in the process, not just this plugin's, forcing TLS 1.2 and sending the
            // Expect: 100-continue header on requests with a body.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Runs before any WriteLog in this method, so the rows written below have a table.
            Log.PrepareTable(IHost);

            // Ensure request persistence table exists.
            RequestTracker.EnsureTable(IHost);

            // Register Syncfusion license.
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(SyncfusionLicenseKey);
            // No request is passed, so these INFO rows are written whatever verboseLog says.
            Log.WriteLog("RunPluginConfiguration", Log.MessageType.INFO,
                "Syncfusion license registered from code constant", IHost);

            // Touch the config-file loader so users can see its location in logs at least once.
            var cfg = AiConfig.Load();
            // Only whether each setting is present is logged, never its value, so the API key does
            // not reach the log table.
            bool urlOk = !string.IsNullOrWhiteSpace(cfg.Url);
            bool modelOk = !string.IsNullOrWhiteSpace(cfg.Model);
            bool apiKeyOk = !string.IsNullOrWhiteSpace(cfg.ApiKey);
            Log.WriteLog("RunPluginConfiguration", Log.MessageType.INFO,
                $"Initialized. Config file={AiConfig.ConfigFilePath}, Url={(urlOk ? "present" : "missing")}, Model={(modelOk ? "present" : "missing")}, ApiKey={(apiKeyOk ? "present" : "missing")}", IHost);
        }

        /// <summary>
        /// Processes batch update of rows (tab contains rows to process).
        /// </summary>
        public void SetLargeDataTable(PluginRequest1 request, System.Data.DataTable tab, IPluginHost IHost)
        {
            // tab must be non-null, since its row count is read here before dispatch and outside
            // any exception handling.
            Log.WriteLog("SetLargeDataTable", Log.MessageType.INFO, $"Called for model={request.PluginGIDModel}, rows={tab.Rows.Count}", IHost, request);

            // Unlike GetDataTable there is no branch for an unknown model: any GID other than the
            // PDF or chat one, an unrecognised GID included, goes to the image provider.
            if (request.PluginGIDModel == ProviderPDF.PluginGIDModel)
            {
                ProviderPDF.ProcessBatch(request, tab, IHost);
            }
            else if (request.PluginGIDModel == ProviderChat.PluginGIDModel)
            {
                ProviderChat.ProcessBatch(request, tab, IHost);
            }
            else
            {
                ProviderAI.ProcessBatch(request, tab, IHost);
            }
        }

        public string PluginVersion
        {
            get { return "1.1"; }
        }

        /// <summary>
        /// A new Guid is parsed from the same constant string on each read, so the value never
        /// changes between calls.
        /// </summary>
        public Guid PluginGID { get { return new Guid("2A358F48-5DD5-4373-AD1A-2A35A2A237B6"); } }

        public string PluginName
        {
            get { return "e1_ai_documentsprocessing"; }
        }

        public string PluginDescription
        {
            get { return "AI Documents Processing plugin for ERPIO One - processes images and PDF documents via OpenAI-compatible API"; }
        }
    }
}
