/*
 * Saves AppSettings as indented JSON in a folder under the user's roaming application data. Load
 * falls back to FirstRun defaults when the file is missing, unreadable or holds a JSON null. Save
 * never throws.
 */
using System.IO;
using System.Text.Json;

namespace DorraVan.Services
{
    public static class SettingsStore
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public static string Directory =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelroraCPanel");

        public static string FilePath => System.IO.Path.Combine(Directory, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? FirstRun();
            }
            catch { /* corrupt settings shouldn't stop startup */ }
            // FirstRun takes the web port from the detected install, so a fresh profile points at
            // the port Apollo actually serves.
            return FirstRun();
        }

        /// <summary>The port the running Apollo actually serves, not a stale copy of an old default.</summary>
        private static AppSettings FirstRun() => new()
        {
            Port = ApolloLocator.WebPort()
        };

        public static void Save(AppSettings settings)
        {
            try
            {
                // Creating the folder first is needed on the very first save; it does nothing if
                // the folder already exists.
                System.IO.Directory.CreateDirectory(Directory);
                // The whole file is rewritten each time, and any error is swallowed, so callers
                // get no signal when a write fails.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
            }
            catch { /* best-effort */ }
        }
    }
}
