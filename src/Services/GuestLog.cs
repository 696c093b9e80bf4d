using System.IO;

namespace DorraVan.Services;

/// <summary>
/// A small size-capped log of guest-session events. It lives in the
/// settings directory and can be read back for support.
/// </summary>
public static class GuestLog
{
    static readonly object Gate = new();

    public static string FilePath =>
        Path.Combine(SettingsStore.Directory, "guests.log");

    /// <summary>
    /// Appends one line. Best-effort and synchronous.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            // One lock covers trim and append so two writers cannot both trim, or append into a
            // file being rewritten.
            lock (Gate)
            {
                // The settings directory may not exist yet on first run.
                Directory.CreateDirectory(SettingsStore.Directory);

                // Keep it bounded: past 256 KB the older half is dropped.
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 256 * 1024)
                {
                    var lines = File.ReadAllLines(FilePath);
                    // Keeping the newer half means a log with 1000 lines drops to its last 500. A
                    // single oversized line cannot be split, so the file may stay over the cap.
                    File.WriteAllLines(FilePath, lines.Skip(lines.Length / 2));
                }

                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging is best-effort and never throws.
        }
    }
}
