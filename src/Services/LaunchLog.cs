using DorraVan;

namespace DorraVan.Services;

/// <summary>
/// A small append-only diagnostic log beside the settings file. Written on the first instructions the process executes, so
/// whatever it records (or fails to record) pins down where start-up goes wrong: the process did not come up at all, it died
/// in a constructor, or it got as far as showing a window.
/// </summary>
public static class LaunchLog
{
    private static readonly object Gate = new();
    private const long MaxBytes = 256 * 1024;

    public static string FilePath => Path.Combine(SettingsStore.Directory, "launch.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // The settings directory may not exist yet when this is the very first thing the
                // process does.
                Directory.CreateDirectory(SettingsStore.Directory);

                var file = new FileInfo(FilePath);
                // Past 256 KiB the oldest half of the lines is dropped, so the file stays bounded
                // without being lost in one go; a 300 KiB log keeps roughly its newest 150 KiB.
                if (file.Exists && file.Length > MaxBytes)
                {
                    var lines = File.ReadAllLines(FilePath);
                    File.WriteAllLines(FilePath, lines.Skip(lines.Length / 2));
                }
                var who = ElevationManager.IsElevated ? "admin" : "user ";
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  pid {Environment.ProcessId,-6} {who}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostics never get to break the thing they are diagnosing.
        }
    }
}
