/*
 * Builds the environment the plug-in tests run in: a temporary folder per instance that holds the
 * SQLite databases behind PluginHost, the plug-in configured against that host, and an AiServer on
 * a free loopback port whose URL the tests pass as @aiIpUrl. Static helpers turn name/value pairs
 * into a PluginRequest1, map a provider name to its model GUID and produce sample documents, a PNG
 * or a hand-built two-page PDF. Get and Select hand back only the first table of a result, and
 * Dispose stops the server and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ERPIO.AppSDK.Host;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;
using Xunit;

namespace e1_ai_documentsprocessing.Tests
{
    /// <summary>
    /// The host's part: the plug-in configured on a SQLite host in a temporary folder, and the AI
    /// stand-in on a free loopback port.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public static readonly Guid ImageModel = ProviderAI.PluginGIDModel, PdfModel = ProviderPDF.PluginGIDModel, ChatModel = ProviderChat.PluginGIDModel;

        /// <summary>
        /// Anything other than "image" or "pdf" gives the chat model, so "chat" and any misspelt
        /// name both map to ChatModel.
        /// </summary>
        public static Guid Model(string provider) => provider == "image" ? ImageModel : provider == "pdf" ? PdfModel : ChatModel;

        /// <summary>
        /// Both branches give a byte array: the two-page PDF for "pdf", otherwise a blank 2x2 PNG,
        /// which the chat provider is handed as well because the tests use one parameter list for
        /// every provider.
        /// </summary>
        public static object Document(string provider) => provider == "pdf" ? TwoPagePdf() : Png(2, 2);

        /// <summary>
        /// A fresh GUID per instance keeps each test's limeconfig.db and application.db apart from
        /// every other test's.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "e1ai-" + Guid.NewGuid().ToString("N"));
        public readonly PluginHost Host;
        public readonly IgwPlugin1 Plugin = new Plugin();
        public readonly AiServer.AiServer Server;
        public readonly string Url;

        /// <summary>
        /// The folder has to exist before the host opens any connection, because SQLite creates a
        /// missing database file but not a missing directory; configuration then runs before any
        /// request, so the tables and the first log row are in place.
        /// </summary>
        public Harness(string apiKey = null)
        {
            Directory.CreateDirectory(Folder);
            Host = new PluginHost(Folder);
            Plugin.RunPluginConfiguration(Host);
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}/v1/chat/completions";
            // With a null key the server ignores the Authorization header; with a key every
            // request must carry the matching bearer token or gets 401.
            Server = new AiServer.AiServer(port, apiKey);
            Server.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused loopback port, which is
        /// read back and released for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Only ParName and Val are set, so DType stays VarChar and ValName stays null unless a
        /// test sets them on the built request.
        /// </summary>
        public static PluginRequest1 Request(Guid model, params (string Name, object Val)[] ps) => new PluginRequest1
        {
            PluginGIDModel = model,
            Params = new ParamsObject1 { Params = ps.Select(p => new EParams1 { ParName = p.Name, Val = p.Val }).ToList() }
        };

        /// <summary>
        /// Exceptions from the plug-in reach the caller unchanged, which the Assert.Throws checks
        /// depend on.
        /// </summary>
        public DataTable Get(Guid model, params (string, object)[] ps) => Plugin.GetDataTable(Request(model, ps), Host).Tables[0];

        /// <summary>
        /// Always runs against the Application database with no parameters, so the SQL text must be
        /// complete as written.
        /// </summary>
        public void Sql(string sql) => Host.SQLData.ExecuteCommand(enSQLConnectionType.Application, sql, new Dictionary<string, object>());

        public DataTable Select(enSQLConnectionType connection, string sql) =>
            Host.SQLData.Select(connection, sql, new Dictionary<string, object>()).Tables[0];

        /// <summary>
        /// A new Bitmap starts with every pixel zero, so the PNG is blank and only its size
        /// matters; the AI server reports that size back.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>Two empty pages of 200x100 and 100x150 points.</summary>
        public static byte[] TwoPagePdf()
        {
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 150] >>"
            };
            // Offsets are character counts, and because the text is pure ASCII they equal byte
            // offsets; "%PDF-1.4\n" is 9 characters, so object 1 starts at 9 and its xref entry
            // reads 0000000009 00000 n.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            // Entry 0 is the head of the free list with generation 65535, so the table has
            // objects.Length + 1 entries, 5 here, each exactly 20 bytes including the trailing
            // space and newline.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>
        /// Some tests dispose the server themselves, so a second close is tolerated, and a folder
        /// that cannot be removed is left behind rather than failing the test.
        /// </summary>
        public void Dispose()
        {
            try { Server.Dispose(); } catch (ObjectDisposedException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>Tests that write ai_config.json, or need it absent, run alone.</summary>
    [CollectionDefinition("ai_config", DisableParallelization = true)]
    public class AiConfigCollection { }
}
