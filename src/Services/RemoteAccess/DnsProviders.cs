/*
 * Writes the PC's addresses to one of three dynamic-DNS providers, picked by the lower-case key in
 * DnsConfig. An unknown key throws from UpdateAsync itself rather than from the returned task.
 * DuckDNS and dynv6 each take one GET with everything in the query string. Cloudflare needs a zone
 * lookup, then a read and a create-or-replace per record type, all through one JSON helper. Every
 * URL passes through DnsNet.Url, so the service-base variable redirects these calls too. Failures
 * surface as InvalidOperationException with the provider's reason.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorraVan.Services.RemoteAccess;

/// <summary>Pushes the addresses to the chosen provider: DuckDNS, dynv6 or Cloudflare.</summary>
public static class DnsProviders
{
    /// <summary>Sets the name's A record (and AAAA with <paramref name="ipv6"/>); throws with the provider's reason.</summary>
    public static Task UpdateAsync(DnsConfig config, string token, string ipv4, string? ipv6) => config.Provider switch
    {
        "duckdns" => DuckDnsAsync(config, token, ipv4, ipv6),
        "dynv6" => Dynv6Async(config, token, ipv4, ipv6),
        "cloudflare" => CloudflareAsync(config, token, ipv4, ipv6),
        _ => throw new InvalidOperationException($"unknown provider \"{config.Provider}\""),
    };

    /// <summary>
    /// Any key other than dynv6 or cloudflare, unknown ones included, gets the DuckDNS page.
    /// </summary>
    public static string TokenUrl(string provider) => provider switch
    {
        "dynv6" => "https://dynv6.com/keys",
        "cloudflare" => "https://dash.cloudflare.com/profile/api-tokens",
        _ => "https://www.duckdns.org",
    };

    public static string DisplayName(string provider) => provider switch
    {
        "duckdns" => "DuckDNS",
        "dynv6" => "dynv6",
        "cloudflare" => "Cloudflare",
        _ => provider,
    };

    /// <summary>
    /// Null becomes the empty string before escaping, so an unset value still yields a well-formed
    /// parameter.
    /// </summary>
    private static string Q(string? value) => Uri.EscapeDataString(value ?? "");

    private static async Task DuckDnsAsync(DnsConfig config, string token, string ipv4, string? ipv6)
    {
        // Without an explicit name, the DuckDNS suffix is cut off case-insensitively:
        // "Home.DuckDNS.org" gives "Home".
        var name = config.Name ?? config.Hostname!.Replace(".duckdns.org", "", StringComparison.OrdinalIgnoreCase);
        var url = $"https://www.duckdns.org/update?domains={Q(name)}&token={Q(token)}&ip={Q(ipv4)}"
                  + (ipv6 is null ? "" : $"&ipv6={Q(ipv6)}");
        // A failed status already throws inside GetStringAsync; after that, only a body of exactly
        // OK after trimming counts as success.
        var answer = (await DnsNet.Http.GetStringAsync(DnsNet.Url(url))).Trim();
        if (answer != "OK")
            throw new InvalidOperationException("DuckDNS refused the update — check the name and the token");
    }

    private static async Task Dynv6Async(DnsConfig config, string token, string ipv4, string? ipv6)
    {
        var url = $"https://dynv6.com/api/update?hostname={Q(config.Hostname)}&token={Q(token)}&ipv4={Q(ipv4)}"
                  + (ipv6 is null ? "" : $"&ipv6={Q(ipv6)}");
        using var resp = await DnsNet.Http.GetAsync(DnsNet.Url(url));
        var body = (await resp.Content.ReadAsStringAsync()).Trim();
        // Success rests on the HTTP status alone; the body is read only to explain a refusal, and
        // the reason phrase stands in when it is empty.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"dynv6 refused the update: {(body.Length > 0 ? body : resp.ReasonPhrase)}");
    }

    private static async Task CloudflareAsync(DnsConfig config, string token, string ipv4, string? ipv6)
    {
        var host = config.Hostname!;
        string? zoneId = null;
        // The zone is the longest suffix of the name (the name itself included) that this token holds.
        var labels = host.Split('.');
        // A configured zone is the only candidate. Otherwise candidates run longest first and
        // never reach the bare last label: "a.b.example.com" tries "a.b.example.com",
        // "b.example.com" and "example.com". Math.Max keeps a one-label host trying itself.
        var candidates = config.Zone is { } zone
            ? [zone]
            : Enumerable.Range(0, Math.Max(1, labels.Length - 1)).Select(i => string.Join('.', labels[i..]));
        foreach (var candidate in candidates)
        {
            var zones = await CloudflareAsync(HttpMethod.Get, $"zones?name={Q(candidate)}", token);
            // The first zone found wins, so shorter candidates aren't queried.
            if (zones.GetArrayLength() > 0) { zoneId = zones[0].GetProperty("id").GetString(); break; }
        }
        if (zoneId is null)
            throw new InvalidOperationException($"no Cloudflare zone of this token holds {host}");

        // A goes first; if it throws, AAAA isn't attempted. With no IPv6, any AAAA record is left
        // as it was.
        await UpsertAsync("A", ipv4);
        if (ipv6 is not null) await UpsertAsync("AAAA", ipv6);

        async Task UpsertAsync(string type, string content)
        {
            // Looks up by type and exact name. When a match exists, PUT replaces the first one by
            // id; otherwise POST creates a record, so repeated runs update rather than add.
            var existing = await CloudflareAsync(HttpMethod.Get, $"zones/{zoneId}/dns_records?type={type}&name={Q(host)}", token);
            var record = new { type, name = host, content, ttl = 1, proxied = false };
            if (existing.GetArrayLength() > 0)
                await CloudflareAsync(HttpMethod.Put, $"zones/{zoneId}/dns_records/{existing[0].GetProperty("id").GetString()}", token, record);
            else
                await CloudflareAsync(HttpMethod.Post, $"zones/{zoneId}/dns_records", token, record);
        }
    }

    /// <summary>One Cloudflare v4 call; returns its <c>result</c>, or throws with its first error message.</summary>
    private static async Task<JsonElement> CloudflareAsync(HttpMethod method, string path, string token, object? body = null)
    {
        using var req = new HttpRequestMessage(method, DnsNet.Url("https://api.cloudflare.com/client/v4/" + path));
        req.Headers.Authorization = new("Bearer", token);
        if (body is not null) req.Content = JsonContent.Create(body);
        using var resp = await DnsNet.Http.SendAsync(req);
        JsonElement answer;
        try { answer = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement; }
        catch (JsonException) { throw new InvalidOperationException($"Cloudflare answered {(int)resp.StatusCode} without details"); }
        // The success flag decides, not the HTTP status. The result element is an array for list
        // queries, which the callers index.
        if (answer.TryGetProperty("success", out var ok) && ok.GetBoolean())
            return answer.GetProperty("result");
        // Only the first error's message is reported; with no errors array, the status code stands
        // in.
        var reason = answer.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0
            ? errors[0].GetProperty("message").GetString()
            : $"status {(int)resp.StatusCode}";
        throw new InvalidOperationException($"Cloudflare refused the update: {reason}");
    }
}
