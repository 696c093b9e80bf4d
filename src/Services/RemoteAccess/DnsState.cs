using System.IO;
using System.Text;
using System.Text.Json;

namespace DorraVan.Services.RemoteAccess;

/// <summary>What the last runs left behind: the addresses last pushed, the last success or error, and when a skip away from
/// the home network was last logged.</summary>
public sealed class DnsState
{
    public string? IPv4 { get; set; }
    public string? IPv6 { get; set; }
    /// <summary>
    /// Timestamps are written with ToString("o") and read back by DnsUpdater.ParseDate.
    /// </summary>
    public string? LastSuccess { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// The gateway fingerprint last logged as away, or "unknown" when there was none.
    /// </summary>
    public string? SkippedOn { get; set; }
    public string? SkippedAt { get; set; }
    public static DnsState Load()
    {
        // An unreadable file and JSON null both give an empty state. Its null LastSuccess makes
        // the next run push.
        try { if (File.Exists(ColdLink.StatePath)) return JsonSerializer.Deserialize<DnsState>(File.ReadAllText(ColdLink.StatePath), ColdLink.Json) ?? new DnsState(); }
        catch { /* corrupt state is just "start fresh" */ }
        return new DnsState();
    }
    public void Save()
    {
        ColdLinkStore.EnsureHome(false);
        File.WriteAllText(ColdLink.StatePath, JsonSerializer.Serialize(this, ColdLink.Json), new UTF8Encoding(false));
    }
}
