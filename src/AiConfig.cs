/*
 * Holds the endpoint URL, model and API key that ProviderChat falls back to, stored as JSON in
 * ai_config.json next to the executing assembly.
 */
using System.Text.Json;

namespace e1_ai_documentsprocessing
{
    public class AiConfig
    {
        private const string ConfigFileName = "ai_config.json";

        public string Url { get; set; }
        public string Model { get; set; }
        public string ApiKey { get; set; }

        public static string ConfigFilePath =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), ConfigFileName);

        /// <summary>
        /// A missing, unreadable or malformed file, or one that holds JSON null, yields an instance
        /// whose three properties are all null. Property names are matched ignoring case, so "url"
        /// and "Url" both fill Url.
        /// </summary>
        public static AiConfig Load()
        {
            try
            {
                var path = ConfigFilePath;
                if (System.IO.File.Exists(path))
                {
                    var json = System.IO.File.ReadAllText(path);
                    return JsonSerializer.Deserialize<AiConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AiConfig();
                }
            }
            catch { }
            return new AiConfig();
        }

        /// <summary>
        /// Overwrites the whole file using the property names as declared, indented. Any write
        /// error is ignored, so the caller gets no signal.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(ConfigFilePath, json);
            }
            catch { }
        }
    }
}
