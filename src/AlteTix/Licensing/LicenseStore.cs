/*
 * Keeps the verified licence as JSON and a separate sunset token as plain text in one per-app
 * folder. Reads return null when a file is missing, unreadable or unparsable, and writes and
 * deletes swallow their errors, so disk problems never throw to callers. A failed write only means
 * nothing persists past this run.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AlteTix.Licensing
{
    /// <summary>The verified token kept on this PC, with the clock guard (MaxSeen) and the last check, in Unix seconds.</summary>
    public sealed class SavedLicence
    {
        public string Token { get; set; } = "";
        public long Lid { get; set; }
        public long LastCheck { get; set; }
        public long MaxSeen { get; set; }
    }

    /// <summary>JSON files in <c>StoreDirectoryOverride ?? %LocalAppData%/AlteTix/&lt;AppId&gt;</c>.</summary>
    public static class LicenseStore
    {
        /// <summary>
        /// Recomputed on every access, so the override or app id in effect at each call decides the
        /// folder.
        /// </summary>
        internal static string Folder => AlteTixLicense.StoreDirectoryOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlteTix", AlteTixLicense.Config.AppId);

        static string LicencePath => Path.Combine(Folder, "licence.json");
        static string SunsetPath => Path.Combine(Folder, "sunset.token");

        public static SavedLicence? Load()
        {
            try { return File.Exists(LicencePath) ? JsonSerializer.Deserialize<SavedLicence>(File.ReadAllText(LicencePath)) : null; }
            catch { return null; }
        }

        public static void Save(SavedLicence licence) => Write(LicencePath, JsonSerializer.Serialize(licence));

        /// <summary>
        /// Checks presence only, so it can be true while Load returns null for a corrupt file.
        /// </summary>
        public static bool Exists() => File.Exists(LicencePath);

        public static void Delete()
        {
            try { File.Delete(LicencePath); } catch { /* nothing to forget */ }
        }

        public static string? LoadSunset()
        {
            try { return File.Exists(SunsetPath) ? File.ReadAllText(SunsetPath).Trim() : null; }
            catch { return null; }
        }

        public static void SaveSunset(string token) => Write(SunsetPath, token);

        internal static void Write(string path, string text)
        {
            try
            {
                // The folder is created first because WriteAllText throws when it is missing.
                // DeviceId also writes its file through here.
                Directory.CreateDirectory(Folder);
                File.WriteAllText(path, text);
            }
            catch { /* kept in memory only this run */ }
        }
    }
}
