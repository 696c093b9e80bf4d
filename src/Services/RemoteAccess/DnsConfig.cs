using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorraVan.Services.RemoteAccess;

/// <summary>Everything the helper and its login task know, in one JSON file in the helper's folder. Absent until "Save" has been
/// pressed once, so the updater can tell "not set up" apart from "deliberately disabled".</summary>
public sealed class DnsConfig
{
    /// <summary>"duckdns" until a second provider ships — the name round-trips through the user's own edits, hence the fallback
    /// rather than a required member.</summary>
    public string Provider { get; set; } = "duckdns";
    /// <summary>
    /// Hostname and Token are both required; RunAsync treats either one missing as "not set up".
    /// </summary>
    public string? Hostname { get; set; }
    /// <summary>The record part alone — "nas" of "nas.home.example" — kept for Cloudflare updaters the user edits by hand, which need
    /// the record and zone separately where DuckDNS takes the joined name.</summary>
    public string? Name { get; set; }
    /// <summary>The domain part — "home.example". Empty for DuckDNS.</summary>
    public string? Zone { get; set; }
    /// <summary>The provider's credential, DPAPI-keyed to THIS PC's LocalMachine scope: a pasted file can only be decrypted here,
    /// which is what an API token is worth asking to protect.</summary>
    public string? Token { get; set; }
    public bool UseIPv6 { get; set; }
    /// <summary>
    /// With a MAC saved and enforceHome on, runs on other networks are skipped. Null turns the gate
    /// off.
    /// </summary>
    public string? HomeGatewayMac { get; set; }
    public string? HomeGatewayIp { get; set; }

    public static DnsConfig? Load()
    {
        // A file holding JSON null also gives null. Malformed JSON throws from here; nothing in
        // this method catches it.
        if (!File.Exists(ColdLink.ConfigPath)) return null;
        var c = JsonSerializer.Deserialize<DnsConfig>(File.ReadAllText(ColdLink.ConfigPath), ColdLink.Json);
        if (c is null) return null;
        // Empty strings (Save writes "" for Name and Zone) are normalised back to null so every caller has two shapes, not three.
        c.Provider = ColdLink.Blank(c.Provider) ?? "duckdns";
        c.Hostname = ColdLink.Blank(c.Hostname);
        c.Name = ColdLink.Blank(c.Name);
        c.Zone = ColdLink.Blank(c.Zone);
        c.Token = ColdLink.Blank(c.Token);
        c.HomeGatewayMac = ColdLink.Blank(c.HomeGatewayMac);
        c.HomeGatewayIp = ColdLink.Blank(c.HomeGatewayIp);
        return c;
    }

    public void Save()
    {
        // With false, the folder is locked down only when this call creates it.
        ColdLinkStore.EnsureHome(false);
        var json = JsonSerializer.Serialize(new
        {
            Provider, Hostname, Name = Name ?? "", Zone = Zone ?? "", UseIPv6,
            Token,
            HomeGatewayMac, HomeGatewayIp,
        }, ColdLink.Json);
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(ColdLink.ConfigPath, json, new UTF8Encoding(false));
    }
}
