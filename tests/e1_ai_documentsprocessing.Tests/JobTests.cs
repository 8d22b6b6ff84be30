/*
 * Drives each job through the plug-in as the host would, calling GetDataTable or SetLargeDataTable
 * with a request built by Harness and checking the returned table, the stub AI server's echoed
 * reply and the rows the plug-in writes to the SQLite databases. xUnit creates a new JobTests
 * instance for every test, so each test gets its own folder, databases and server, and Dispose
 * tears them down afterwards. The server's reply format, "<model>: <prompt>" plus " [<mime>
 * <w>x<h>]" for each image, lets a test tell exactly what was sent.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using ERPIO.AppSDK.Shared.Enums;
using Xunit;
using static e1_ai_documentsprocessing.Tests.Harness;

namespace e1_ai_documentsprocessing.Tests
{
    /// <summary>One test a job, through the plug-in as a host calls it.</summary>
    public class JobTests : IDisposable
    {
        private readonly Harness h = new Harness();

        public void Dispose() => h.Dispose();

        [Fact]
        public void GetAvailableModels_offers_the_three_providers_with_their_parameters()
        {
            var models = h.Plugin.GetAvailableModels(h.Host);

            Assert.Equal(new[] { "e1_ai_imageprocessing_provider", "e1_ai_imageprocessing_pdf_provider", "e1_ai_chat_provider" }, models.Select(m => m.SysName));
            Assert.Equal(new[] { ImageModel, PdfModel, ChatModel }, models.Select(m => m.PluginGIDModel));
            Assert.All(models, m => Assert.Contains(m.AvailableParams.Params, p => p.ParName == "@aiIpPrompt"));
            // Index 1 is the PDF provider only because the order checked just above is image, pdf,
            // chat.
            Assert.Contains(models[1].AvailableParams.Params, p => p.ParName == "@aiIpPdfDpi");
        }

        [Fact]
        public void RunPluginConfiguration_creates_both_tables_and_logs()
        {
            // The log lives in the limeconfig database, while the request table checked below
            // lives in the Application database.
            var log = h.Select(enSQLConnectionType.limeconfig, $"SELECT type, message FROM {Log.LogTableName}");

            Assert.Equal("pe1_ai_documentsprocessing_Log", Log.LogTableName);
            Assert.Contains(log.Rows.Cast<DataRow>(), r => (string)r["type"] == "INFO" && ((string)r["message"]).StartsWith("Initialized. Config file="));
            Assert.Empty(h.Select(enSQLConnectionType.Application, "SELECT * FROM pe1_ai_documentprocessing_requests").Rows);
        }

        [Fact]
        public void Image_request_sends_the_image_and_returns_the_reply()
        {
            // A 4x3 PNG makes the server answer "[image/png 4x3]", which shows that the bytes
            // arrived as a PNG data URI of the right size.
            var png = Png(4, 3);
            var outside = Path.Combine(h.Folder, "photo.png");
            File.WriteAllBytes(outside, png);

            var row = h.Get(ImageModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "What is it"), ("@aiIpImage", png), ("@aiIpReturnImage", "true")).Rows[0];

            Assert.Equal("m1: What is it [image/png 4x3]", row["Result"]);
            Assert.Contains("\"choices\"", (string)row["Response"]);
            Assert.Equal(png, (byte[])row["Image"]);
            // The test expects a path string naming a file inside the harness folder to be refused
            // with ArgumentException, while the PDF test below reads a bare file name from the
            // working directory.
            Assert.Throws<ArgumentException>(() => h.Get(ImageModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "What is it"), ("@aiIpImage", outside)));
        }

        [Fact]
        public void Pdf_request_stacks_the_pages_into_one_png()
        {
            // The same PDF is written under a bare name in the working directory and inside the
            // harness folder; only the working-directory copy needs deleting here, since the
            // folder goes with the harness.
            var name = Guid.NewGuid().ToString("N") + ".pdf";
            File.WriteAllBytes(name, TwoPagePdf());
            File.WriteAllBytes(Path.Combine(h.Folder, name), TwoPagePdf());
            try
            {
                var row = h.Get(PdfModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "Read"), ("@aiIpImage", name),
                    ("@aiIpPdfDpi", "72"), ("@aiIpReturnImage", true)).Rows[0];

                using (var image = System.Drawing.Image.FromStream(new MemoryStream((byte[])row["Image"])))
                    Assert.Equal(new Size(200, 100 + 20 + 150), image.Size);
                // The server measured 200x270 too, so the stacked image, not a single page, is
                // what was sent.
                Assert.Equal("m1: Read [image/png 200x270]", row["Result"]);
                Assert.Throws<ArgumentException>(() => h.Get(PdfModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "Read"), ("@aiIpImage", Path.Combine(h.Folder, name))));
            }
            finally
            {
                File.Delete(name);
            }
        }

        [Fact]
        public void Chat_request_returns_the_reply()
        {
            var row = h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "Hello there")).Rows[0];

            // A chat request carries no image part, so the reply is just the model and the prompt.
            Assert.Equal("m1: Hello there", row["Result"]);
            Assert.Contains("\"usage\"", (string)row["Response"]);
        }

        [Fact]
        public void Tracked_request_is_stored_and_answered_from_the_table()
        {
            // The first call stores its result under id-1; once the server is closed, the second
            // call can only succeed by reading that row, which is why the new prompt "again" does
            // not appear in its reply.
            var first = h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "once"), ("@aiIpIdentificator", "id-1"));
            h.Server.Dispose();
            var second = h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "again"), ("@aiIpIdentificator", "id-1"));
            // The row is inserted by hand with the result "Processing", and the image request that
            // follows passes no URL, model, prompt or image, yet the test expects the stored text
            // back instead of an ArgumentException.
            h.Sql($"INSERT INTO pe1_ai_documentprocessing_requests (timestamp, identificator, result) VALUES ('{DateTime.Now:yyyy-MM-dd HH:mm:ss}', 'id-2', 'Processing')");
            var pending = h.Get(ImageModel, ("@aiIpIdentificator", "id-2"));

            Assert.Equal("m1: once", first.Rows[0]["Result"]);
            Assert.Equal("m1: once", h.Select(enSQLConnectionType.Application, "SELECT result FROM pe1_ai_documentprocessing_requests WHERE identificator = 'id-1'").Rows[0][0]);
            Assert.Equal("m1: once", second.Rows[0]["Result"]);
            Assert.Equal(first.Rows[0]["Response"], second.Rows[0]["Response"]);
            Assert.Equal("Processing", pending.Rows[0]["Result"]);
        }

        [Theory]
        [InlineData("image")]
        [InlineData("pdf")]
        [InlineData("chat")]
        public void Batch_fills_each_row_and_records_a_row_error(string provider)
        {
            h.Sql("CREATE TABLE batch_errors (message TEXT, question TEXT, model TEXT)");
            // The prompt parameter has a null value and, once ValName is set to "Question", takes
            // each row's Question column; index 2 refers to it because the list order is url,
            // image, prompt, error command.
            var request = Request(Model(provider), ("@aiIpUrl", h.Url), ("@aiIpImage", Document(provider)), ("@aiIpPrompt", null),
                ("@aiIpErrorCmd", "INSERT INTO batch_errors (message, question, model) VALUES (@result, @Question, @aiIpModel)"));
            request.Params.Params[2].ValName = "Question";
            // A column named like a parameter, here @aiIpModel, gives every row its own model, m1
            // and m2.
            var tab = new DataTable { Columns = { "Question", "@aiIpModel" } };
            tab.Rows.Add(null, "m1");
            tab.Rows.Add("second", "m2");

            h.Plugin.SetLargeDataTable(request, tab, h.Host);

            // Row 0 has a null Question, so it fails validation and gets the error text, while row
            // 1 runs normally; StartsWith allows for the image suffix that the image and PDF
            // providers add.
            Assert.Equal("Prompt is required (@aiIpPrompt)", tab.Rows[0]["ErrorMessage"]);
            Assert.StartsWith("m2: second", (string)tab.Rows[1]["Result"]);
            Assert.Contains("\"choices\"", (string)tab.Rows[1]["Response"]);
            Assert.Equal(DBNull.Value, tab.Rows[1]["ErrorMessage"]);
            var errors = h.Select(enSQLConnectionType.Application, "SELECT message, question, model FROM batch_errors");
            // The error command binds @result to the error text, @Question to the row's null value
            // and @aiIpModel to "m1"; the test expects no such insert for the chat provider.
            if (provider == "chat")
                Assert.Empty(errors.Rows);
            else
                Assert.Equal(new object[] { "Prompt is required (@aiIpPrompt)", DBNull.Value, "m1" }, errors.Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void Result_command_stores_the_reply()
        {
            h.Sql("CREATE TABLE replies (prompt TEXT, reply TEXT)");

            // The result command binds @aiIpPrompt and @result, so the stored row is ("Hi", "m1:
            // Hi").
            h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "Hi"),
                ("@aiIpResultCmd", "INSERT INTO replies (prompt, reply) VALUES (@aiIpPrompt, @result)"));
            // The test expects the call to this URL to throw; the result command then stays
            // unused, and only the error command inserts a row, with the prompt column set to
            // 'error'.
            Assert.ThrowsAny<Exception>(() => h.Get(PdfModel, ("@aiIpUrl", "http://127.0.0.1:1/none"), ("@aiIpModel", "m1"), ("@aiIpPrompt", "Read"), ("@aiIpImage", TwoPagePdf()),
                ("@aiIpResultCmd", "INSERT INTO replies (prompt, reply) VALUES (@aiIpPrompt, @result)"),
                ("@aiIpErrorCmd", "INSERT INTO replies (prompt, reply) VALUES ('error', @result)")));

            Assert.Equal(new[] { "Hi", "error" }, h.Select(enSQLConnectionType.Application, "SELECT prompt FROM replies").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(new object[] { "Hi", "m1: Hi" }, h.Select(enSQLConnectionType.Application, "SELECT prompt, reply FROM replies").Rows[0].ItemArray);
        }

        [Fact]
        public void Unknown_model_returns_the_demo_table_that_search_narrows()
        {
            var model = Guid.NewGuid();

            var demo = h.Get(model);
            // The search term is in upper case yet matches "PluginVersion", so the test expects
            // case to be ignored and only that one Name/Value row to remain.
            var found = h.Get(model, ("__search", "VERSION"));

            Assert.Equal(new[] { "PluginName", "PluginVersion", "PluginDescription", "Model" }, demo.Rows.Cast<DataRow>().Select(r => r["Name"]));
            // Row 3, Model, holds the GUID that was requested, in its default string form.
            Assert.Equal(model.ToString(), demo.Rows[3]["Value"]);
            Assert.Equal(new object[] { "PluginVersion", "1.1" }, found.Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void Info_is_logged_only_when_verbose_and_errors_always()
        {
            // Counts the log rows of one type in the limeconfig database.
            int Count(string type) => h.Select(enSQLConnectionType.limeconfig, $"SELECT id FROM {Log.LogTableName} WHERE type = '{type}'").Rows.Count;
            var infoBefore = Count("INFO");

            h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "quiet"));
            var infoQuiet = Count("INFO");
            h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1"), ("@aiIpPrompt", "loud"), ("@verboseLog", "True"));
            Assert.Throws<ArgumentException>(() => h.Get(ChatModel, ("@aiIpUrl", h.Url), ("@aiIpModel", "m1")));

            Assert.Equal(infoBefore, infoQuiet);
            Assert.True(Count("INFO") > infoQuiet);
            // The fresh harness logs only INFO while configuring, so the single ERROR comes from
            // the failed call that has no prompt.
            Assert.Equal(1, Count("ERROR"));
        }
    }
}
