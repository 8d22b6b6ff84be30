/*
 * Covers the rules that the jobs depend on: schema-only requests, the empty-document stop,
 * failures from the PDF converter and from malformed or refused AI replies, parameter conversion
 * in Tools, and the ai_config.json fallback for URL, model and key. RuleTests gets a fresh Harness
 * per test with an open AI server. AiConfigTests uses a server that demands the key "key-1", runs
 * in the non-parallel ai_config collection because it writes ai_config.json, and deletes that file
 * after every test, so each test starts without one.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static e1_ai_documentsprocessing.Tests.Harness;

namespace e1_ai_documentsprocessing.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : IDisposable
    {
        private readonly Harness h = new Harness();

        public void Dispose() => h.Dispose();

        [Theory]
        [InlineData("image")]
        [InlineData("pdf")]
        [InlineData("chat")]
        public void Schema_only_returns_the_empty_schema_without_a_call(string provider)
        {
            // The URL points at a port that no test serves, so the expected empty table with
            // columns Result, Response and Image shows that the schema is built without any AI
            // call.
            var tab = h.Get(Model(provider), ("__SchemaOnly", null), ("@aiIpUrl", "http://127.0.0.1:1/none"), ("@aiIpModel", "m1"), ("@aiIpPrompt", "p"));

            Assert.Empty(tab.Rows);
            Assert.Equal(new[] { "Result", "Response", "Image" }, new[] { tab.Columns[0].ColumnName, tab.Columns[1].ColumnName, tab.Columns[2].ColumnName });
        }

        [Theory]
        [InlineData("image")]
        [InlineData("pdf")]
        public void Stop_when_empty_without_a_document_returns_an_empty_table(string provider)
        {
            // No URL, model, prompt or image is given; with the stop flag the test expects an
            // empty table rather than the ArgumentException that a missing document otherwise
            // raises.
            Assert.Empty(h.Get(Model(provider), ("@aiIpStopWhenDocumentIsEmpty", "true")).Rows);
        }

        [Fact]
        public void Bytes_that_are_no_pdf_fail_the_pdf_request()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => h.Get(PdfModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "p"),
                ("@aiIpImage", Encoding.ASCII.GetBytes("no pdf at all"))));
            // The message names pdfinfo because the converter prefixes its process failures with
            // the program's name and exit code.
            Assert.Contains("pdfinfo", ex.Message);
        }

        [Theory]
        [InlineData("image")]
        [InlineData("chat")]
        public void A_200_body_without_choices_is_rejected(string provider)
        {
            var port = FreePort();
            var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
            listener.Start();
            // Answers only the first request, with HttpListener's default status 200 and a JSON
            // body that has no choices; closing the listener in finally ends the wait if no
            // request comes.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes("{\"object\":\"error\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                var ex = Assert.ThrowsAny<Exception>(() => h.Get(Model(provider), ("@aiIpUrl", $"http://127.0.0.1:{port}/"), ("@aiIpModel", "m1"), ("@aiIpPrompt", "p"),
                    ("@aiIpImage", Document(provider))));
                // The expected message is the fixed prefix followed by the raw body exactly as
                // received.
                Assert.Equal("Unexpected API response structure: {\"object\":\"error\"}", ex.Message);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void Tools_convert_parameter_values()
        {
            // Values of mixed types (string, int, bool, null) test each conversion on its own
            // parameter.
            var request = Request(ChatModel, ("@num", "2.5"), ("@int", 3), ("@word", "abc"), ("@flag", "False"), ("@bool", true), ("@null", null));

            Assert.Null(Tools.GetParamByNameFromRequest(request, "@absent"));
            // "@NUM" finds "@num", so the test expects the name lookup to ignore case; the string
            // "2.5" parses to 2.5 and the int 3 gives 3.0.
            Assert.Equal(2.5, Tools.GetParamByNameFromRequestAsDouble(request, "@NUM"));
            Assert.Equal(3.0, Tools.GetParamByNameFromRequestAsDouble(request, "@int"));
            Assert.Null(Tools.GetParamByNameFromRequestAsDouble(request, "@word"));
            Assert.Null(Tools.GetParamByNameFromRequestAsDouble(request, "@absent"));
            Assert.Equal(false, Tools.GetParamByNameFromRequestAsBool(request, "@flag"));
            Assert.Equal(true, Tools.GetParamByNameFromRequestAsBool(request, "@bool"));
            // Text that is neither true nor false gives null instead of throwing, just as "abc"
            // does for the double conversion.
            Assert.Null(Tools.GetParamByNameFromRequestAsBool(request, "@word"));
            Assert.Equal("3", Tools.GetParamByNameFromRequestAsString(request, "@int"));
            Assert.Null(Tools.GetParamByNameFromRequestAsString(request, "@null"));
        }
    }

    /// <summary>Tests that write ai_config.json or need it absent.</summary>
    [Collection("ai_config")]
    public class AiConfigTests : IDisposable
    {
        /// <summary>
        /// The server accepts only "Bearer key-1", so a request succeeds only when that key is
        /// sent.
        /// </summary>
        private readonly Harness h = new Harness("key-1");

        public void Dispose()
        {
            h.Dispose();
            // File.Delete does not throw when the file is absent, so tests that never save a
            // config still clean up without error.
            System.IO.File.Delete(AiConfig.ConfigFilePath);
        }

        [Fact]
        public void Ai_config_supplies_url_model_and_key()
        {
            new AiConfig { Url = h.Url, Model = "cfg" }.Save();
            // The config without a key supplies URL and model, so the server answers 401; the
            // exception is kept and checked at the end.
            var ex = Assert.Throws<HttpRequestException>(() => h.Get(ChatModel, ("@aiIpPrompt", "Hi")));
            new AiConfig { Url = h.Url, Model = "cfg", ApiKey = "key-1" }.Save();
            var port = FreePort();
            using (var other = new AiServer.AiServer(port, "key-1"))
            {
                other.Start();
                var otherUrl = $"http://127.0.0.1:{port}/v1/chat/completions";
                var rows = new DataTable { Columns = { "@aiIpUrl" } };
                rows.Rows.Add(otherUrl);
                // The second server wants the same key, but its URL comes from a row column and
                // not from the config, and the test expects 401 both here and for a direct request
                // below, so the configured key is sent only with the configured URL.
                h.Plugin.SetLargeDataTable(Request(ChatModel, ("@aiIpPrompt", "Hi")), rows, h.Host);

                Assert.Contains("401", Assert.Throws<HttpRequestException>(() => h.Get(ChatModel, ("@aiIpUrl", otherUrl), ("@aiIpPrompt", "Hi"))).Message);
                Assert.Contains("401", (string)rows.Rows[0]["ErrorMessage"]);
            }

            Assert.Contains("401", ex.Message);
            // With URL, model and key all taken from the config, the reply uses the configured
            // model "cfg".
            Assert.Equal("cfg: Hi", h.Get(ChatModel, ("@aiIpPrompt", "Hi")).Rows[0]["Result"]);
        }

        [Theory]
        [InlineData("image", "@aiIpImage")]
        [InlineData("pdf", "@aiIpImage")]
        [InlineData("image", "@aiIpUrl")]
        [InlineData("pdf", "@aiIpModel")]
        [InlineData("chat", "@aiIpUrl")]
        [InlineData("chat", "@aiIpModel")]
        [InlineData("image", "@aiIpPrompt")]
        public void Each_missing_required_value_is_named(string provider, string missing)
        {
            var all = new (string, object)[] { ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "p"), ("@aiIpImage", Document(provider)) };

            // Each case drops one of the four values; the chat provider is handed the PNG as well,
            // and the message must end with the name of the missing parameter in parentheses.
            var ex = Assert.Throws<ArgumentException>(() => h.Get(Model(provider), Array.FindAll(all, p => p.Item1 != missing)));

            Assert.EndsWith($"({missing})", ex.Message);
        }

        [Theory]
        [InlineData("image")]
        [InlineData("chat")]
        public void An_error_status_throws_with_the_body(string provider)
        {
            // No config file exists, so no key is sent and the server's 401 JSON error body must
            // appear in the exception message together with the status.
            var ex = Assert.Throws<HttpRequestException>(() => h.Get(Model(provider), ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "p"),
                ("@aiIpImage", Document(provider))));

            Assert.Contains("AI request failed: 401", ex.Message);
            Assert.Contains("Invalid or missing API key", ex.Message);
        }
    }
}
