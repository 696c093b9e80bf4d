/*
 * Names the helper's scheduled task and command-line switches, builds the paths of its folder,
 * config, state and log files, and holds the JSON settings that ColdLinkStore, DnsConfig and
 * DnsState all use.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorraVan.Services.RemoteAccess;
/// <summary>Paths, the shared JSON options and small helpers of the DNS helper. ColdLinkStore.EnsureHome locks the folder down:
/// the API token lives in a file there.</summary>
public static class ColdLink
{
    public const string TaskName = "ColdLink DNS Updater";
    public const string RunArgument = "--dns-run";
    public const string ForceArgument = "--force";
    public const int IntervalMinutes = 5;
    /// <summary>
    /// DnsUpdater pushes the addresses again once the last success is at least this many hours old,
    /// even if the IP has not changed.
    /// </summary>
    public const int HeartbeatHours = 24;
    /// <summary>
    /// These paths are recomputed on each read, so every file path stays inside this folder.
    /// </summary>
    public static string HomeDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ColdLink");
    public static string ConfigPath => Path.Combine(HomeDir, "config.json");
    public static string StatePath => Path.Combine(HomeDir, "state.json");
    public static string LogPath => Path.Combine(HomeDir, "coldlink.log");
    public static string LegacyShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ColdLink.lnk");
    /// <summary>
    /// Turns both null and "" into null; DnsConfig.Load relies on this so empty fields read as
    /// absent.
    /// </summary>
    internal static string? Blank(string? value) => string.IsNullOrEmpty(value) ? null : value;
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
