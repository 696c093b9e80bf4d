using System.IO;
using System.Text.Json;

namespace DorraVan.Services;

/// <summary>
/// Snapshot of what this window is doing, written to disk for other observers.
/// </summary>
public static class RuntimeStatus
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static DateTime _lastWrite = DateTime.MinValue;

    public static string FilePath => Path.Combine(SettingsStore.Directory, "runtime.json");

    /// <summary>
    /// Writes at most once every two seconds unless <paramref name="force"/> is set,
    /// so a frequent caller cannot turn this into a disk-bound busy loop.
    /// </summary>
    public static void Write(object snapshot, bool force = false)
    {
        // A failed write still counts, so a failing disk is retried at most every two seconds.
        if (!force && DateTime.UtcNow - _lastWrite < TimeSpan.FromSeconds(2)) return;
        _lastWrite = DateTime.UtcNow;

        try
        {
            // Created each time, so removing the folder while running does not stop later writes.
            Directory.CreateDirectory(SettingsStore.Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot, Options));
        }
        catch
        {
        }
    }
}
