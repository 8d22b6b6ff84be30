// Stand-in for the OpenAI-compatible AI service: answers POST /v1/chat/completions on
// 127.0.0.1 with a reply computed from the request ("<model>: <text parts>", then
// " [<mime> <width>x<height>]" for each image part) and a usage object counting words.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AiServer
{
    public class AiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;

        public AiServer(int port, string apiKey = null)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _apiKey = apiKey;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: AiServer.exe PORT [APIKEY]");
                Environment.ExitCode = 2;
                return;
            }
            using (var server = new AiServer(port, args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine($"Listening on http://127.0.0.1:{port}/v1/chat/completions");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                var (status, body) = Answer(context.Request);
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v1/chat/completions")
                return (404, Error("Only POST /v1/chat/completions is served"));
            if (_apiKey != null && request.Headers["Authorization"] != "Bearer " + _apiKey)
                return (401, Error("Invalid or missing API key"));
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    // Any model name is accepted and echoed back, whereas the OpenAI API rejects a
                    // model it does not know.
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("model", out var model)
                        || !root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
                        return (400, Error("The body needs model and messages"));
                    var texts = new List<string>();
                    var images = new StringBuilder();
                    foreach (var message in messages.EnumerateArray())
                    {
                        if (!message.TryGetProperty("content", out var content))
                            continue;
                        if (content.ValueKind == JsonValueKind.String)
                            texts.Add(content.GetString());
                        else if (content.ValueKind == JsonValueKind.Array)
                            foreach (var part in content.EnumerateArray())
                            {
                                if (part.TryGetProperty("text", out var partText))
                                    texts.Add(partText.GetString());
                                else if (part.TryGetProperty("image_url", out var image))
                                    images.Append(" " + Measure(image.GetProperty("url").GetString()));
                            }
                    }
                    var prompt = string.Join(" ", texts);
                    var reply = $"{model.GetString()}: {prompt}{images}";
                    int promptTokens = Words(prompt), completionTokens = Words(reply);
                    return (200, JsonSerializer.Serialize(new
                    {
                        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                        @object = "chat.completion",
                        model = model.GetString(),
                        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                        usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
                    }));
                }
            }
            catch (Exception ex)
            {
                return (400, Error(ex.Message));
            }
        }

        // "data:<mime>;base64,<data>" gives "[<mime> <width>x<height>]".
        private static string Measure(string dataUri)
        {
            var comma = dataUri.IndexOf(',');
            var semicolon = dataUri.IndexOf(';');
            // Only base64 data URIs are read here; an http or https image URL, which the OpenAI
            // API also accepts, throws and the request gets a 400.
            if (!dataUri.StartsWith("data:") || comma < 0 || semicolon < 0 || semicolon > comma)
                throw new FormatException("image_url must be a base64 data URI");
            var mime = dataUri.Substring(5, semicolon - 5);
            using (var stream = new MemoryStream(Convert.FromBase64String(dataUri.Substring(comma + 1))))
            using (var image = Image.FromStream(stream))
                return $"[{mime} {image.Width}x{image.Height}]";
        }

        private static int Words(string text) =>
            text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;

        /// <summary>
        /// The error object carries only a message, without the type, param and code fields that
        /// the OpenAI API also returns.
        /// </summary>
        private static string Error(string message) =>
            JsonSerializer.Serialize(new { error = new { message } });
    }
}
