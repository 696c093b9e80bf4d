// Stand-in for the outside services of the ColdLink DNS helper: the DuckDNS and dynv6 update APIs,
// Cloudflare's v4 zones and DNS records API, and the IP echo (api.ipify.org / api6.ipify.org).
// The panel is pointed here with COLDLINK_SERVICE_BASE=http://127.0.0.1:<port>.
// Accounts are registered with POST /stub/dns/accounts?provider=&token=&name= (name: the DuckDNS
// label, the dynv6 hostname or the Cloudflare zone); GET /stub/dns/records lists what is held.
using System.Net;
using System.Text.Json.Nodes;

namespace Stubs;

public static class DnsServices
{
    public sealed record Account(string Provider, string Token, string Name);
    public sealed record DnsRecord(string Id, string Provider, string Name, string Type, string Content);

    private static readonly object Gate = new();
    private static readonly List<Account> Accounts = [];
    private static readonly Dictionary<string, DnsRecord> Records = [];

    public static void Map(WebApplication app)
    {
        app.MapPost("/stub/dns/accounts", (string provider, string token, string name) =>
        {
            lock (Gate) Accounts.Add(new Account(provider, token, name.ToLowerInvariant()));
            return Results.Ok();
        });
        app.MapGet("/stub/dns/records", () => { lock (Gate) return Results.Json(Records.Values.ToList()); });

        // The IP echo: the caller's own address as plain text.
        app.MapGet("/", (HttpContext ctx) => ctx.Connection.RemoteIpAddress is { } ip
            ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString() : "");

        // DuckDNS: OK or KO, nothing else.
        app.MapGet("/update", (string? domains, string? token, string? ip, string? ipv6) =>
        {
            var names = (domains ?? "").ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries);
            // A missing or unparseable ip gives KO here, whereas DuckDNS itself uses the caller's
            // address when ip is left out.
            if (names.Length == 0 || !IPAddress.TryParse(ip, out _) || !names.All(n => Owns("duckdns", token, n))) return "KO";
            foreach (var n in names) { Set("duckdns", n, "A", ip!); if (ipv6 is not null) Set("duckdns", n, "AAAA", ipv6); }
            return "OK";
        });

        // dynv6: 401 for a token it doesn't know, 404 for a name the token doesn't hold.
        app.MapGet("/api/update", (string? hostname, string? token, string? ipv4, string? ipv6) =>
        {
            var host = (hostname ?? "").ToLowerInvariant();
            lock (Gate)
                if (!Accounts.Any(a => a.Provider == "dynv6" && a.Token == token))
                    return Results.Text("invalid authentication token", statusCode: 401);
            if (!Owns("dynv6", token, host)) return Results.Text("zone not found", statusCode: 404);
            if (!IPAddress.TryParse(ipv4, out _)) return Results.Text("invalid IPv4 address", statusCode: 400);
            var changed = Set("dynv6", host, "A", ipv4!) | (ipv6 is not null && Set("dynv6", host, "AAAA", ipv6));
            return Results.Text(changed ? "addresses updated" : "addresses unchanged");
        });

        // Cloudflare v4: every answer is {success, errors, result}.
        var cf = app.MapGroup("/client/v4/zones");
        cf.MapGet("", (HttpContext ctx, string? name) => Cloudflare(ctx, token =>
        {
            lock (Gate)
                return Accounts.Where(a => a.Provider == "cloudflare" && a.Token == token && (name is null || a.Name == name.ToLowerInvariant()))
                    .Select(a => (object)new { id = ZoneId(a.Name), name = a.Name }).ToList();
        }));
        cf.MapGet("/{zoneId}/dns_records", (HttpContext ctx, string zoneId, string? type, string? name) => Cloudflare(ctx, token =>
        {
            var zone = Zone(token, zoneId);
            lock (Gate)
                return Records.Values.Where(r => r.Provider == "cloudflare" && r.Name.EndsWith(zone) && (type is null || r.Type == type)
                                                 && (name is null || r.Name == name.ToLowerInvariant()))
                    .Select(r => (object)new { id = r.Id, type = r.Type, name = r.Name, content = r.Content }).ToList();
        }));
        cf.MapPost("/{zoneId}/dns_records", (HttpContext ctx, string zoneId, JsonObject body) =>
            Cloudflare(ctx, token => Write(Zone(token, zoneId), null, body)));
        cf.MapPut("/{zoneId}/dns_records/{recordId}", (HttpContext ctx, string zoneId, string recordId, JsonObject body) =>
            Cloudflare(ctx, token => Write(Zone(token, zoneId), recordId, body)));
    }

    private static bool Owns(string provider, string? token, string name)
    {
        lock (Gate) return Accounts.Any(a => a.Provider == provider && a.Token == token && a.Name == name);
    }

    /// <summary>Sets a record; true when its content changed.</summary>
    private static bool Set(string provider, string name, string type, string content)
    {
        var id = $"{provider}:{name}:{type}";
        lock (Gate)
        {
            var changed = !Records.TryGetValue(id, out var old) || old.Content != content;
            Records[id] = new DnsRecord(id, provider, name, type, content);
            return changed;
        }
    }

    /// <summary>
    /// Zone ids here are the zone name in lowercase hex, so "home.example" gives
    /// "686f6d652e6578616d706c65", whereas Cloudflare issues its own opaque 32-character ids.
    /// </summary>
    private static string ZoneId(string zone) => Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(zone)).ToLowerInvariant();

    private static string Zone(string token, string zoneId)
    {
        lock (Gate)
            return Accounts.FirstOrDefault(a => a.Provider == "cloudflare" && a.Token == token && ZoneId(a.Name) == zoneId)?.Name
                   ?? throw new CloudflareError(404, "Zone not found");
    }

    private static object Write(string zone, string? recordId, JsonObject body)
    {
        var type = (string?)body["type"] ?? "";
        var name = ((string?)body["name"] ?? "").ToLowerInvariant();
        var content = (string?)body["content"] ?? "";
        // Only A and AAAA records whose content is an IP address are accepted here, whereas
        // Cloudflare's API also takes other types such as CNAME, TXT and MX.
        if (type is not ("A" or "AAAA") || !IPAddress.TryParse(content, out _)) throw new CloudflareError(400, "Invalid content for the record");
        if (name != zone && !name.EndsWith("." + zone)) throw new CloudflareError(400, "Record name is outside the zone");
        lock (Gate)
        {
            if (recordId is not null && !Records.ContainsKey(recordId)) throw new CloudflareError(404, "Record not found");
            var id = recordId ?? Guid.NewGuid().ToString("N");
            Records[id] = new DnsRecord(id, "cloudflare", name, type, content);
            return new { id, type, name, content };
        }
    }

    private sealed class CloudflareError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private static IResult Cloudflare(HttpContext ctx, Func<string, object> work)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : "";
        bool known;
        lock (Gate) known = Accounts.Any(a => a.Provider == "cloudflare" && a.Token == token);
        try
        {
            if (!known) throw new CloudflareError(403, "Invalid API Token");
            return Results.Json(new { success = true, errors = Array.Empty<object>(), result = work(token) });
        }
        catch (CloudflareError e)
        {
            return Results.Json(new { success = false, errors = new[] { new { code = e.Status, message = e.Message } }, result = (object?)null },
                statusCode: e.Status);
        }
    }
}
