// Stand-in for an Apollo game-streaming host's management API (the HTTPS web UI port): sign-in with
// the Basic credentials given at start (Apollo:Username / Apollo:Password, default admin / admin),
// the paired-client list, PIN and one-time-code pairing, client edits, kicks and unpairing, all kept
// in memory. It also plays the phone's side of what a real host would see, under /stub/apollo/phone:
// start a PIN pairing, redeem a one-time code, connect a stream. The certificate is made at start-up.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class ApolloHost
{
    private sealed class Client
    {
        public string Uuid { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
        public string Name { get; set; } = "";
        public uint Perm { get; set; } = 0x04001F00;   // launch apps and every input: a new phone's default here
        public bool Connected { get; set; }
        public string DisplayMode { get; set; } = "";
        public bool AllowClientCommands { get; set; } = true;
        public bool EnableLegacyOrdering { get; set; } = true;
        public bool AlwaysUseVirtualDisplay { get; set; }
        public JsonArray Do { get; set; } = [];
        public JsonArray Undo { get; set; } = [];
    }

    private sealed record Otp(string Code, string Passphrase, string Name, DateTime Expires);

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, made anew each start.</summary>
    public static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Apollo stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public static void Map(WebApplication app)
    {
        var user = app.Configuration["Apollo:Username"] ?? "admin";
        var password = app.Configuration["Apollo:Password"] ?? "admin";
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
        var gate = new object();
        var clients = new List<Client>();
        var pendingPins = new Dictionary<string, string>();   // PIN shown on a phone -> that phone's name
        var otps = new List<Otp>();

        object Status(bool ok, string? message = null) => new { status = ok, message };
        Client? Find(JsonObject body) => clients.FirstOrDefault(c => c.Uuid == (string?)body["uuid"]);

        app.MapPost("/api/login", (JsonObject body) =>
            (string?)body["username"] == user && (string?)body["password"] == password
                ? Results.Json(Status(true)) : Results.Unauthorized());

        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() == basic ? await next(ctx) : Results.Unauthorized());

        api.MapGet("/clients/list", () =>
        {
            lock (gate)
                return Results.Json(new
                {
                    status = true,
                    platform = "windows",
                    named_certs = clients.Select(c => new
                    {
                        name = c.Name, uuid = c.Uuid, perm = c.Perm, connected = c.Connected, display_mode = c.DisplayMode,
                        allow_client_commands = c.AllowClientCommands, enable_legacy_ordering = c.EnableLegacyOrdering,
                        always_use_virtual_display = c.AlwaysUseVirtualDisplay, @do = c.Do, undo = c.Undo,
                    }).ToList(),
                });
        });

        api.MapPost("/pin", (JsonObject body) =>
        {
            lock (gate)
            {
                var pin = (string?)body["pin"] ?? "";
                if (!pendingPins.Remove(pin, out var phone)) return Results.Json(Status(false, "No device is waiting to pair with this PIN."));
                var name = (string?)body["name"];
                clients.Add(new Client { Name = string.IsNullOrWhiteSpace(name) ? phone : name });
                return Results.Json(Status(true));
            }
        });

        api.MapPost("/otp", (JsonObject body) =>
        {
            var passphrase = (string?)body["passphrase"] ?? "";
            if (passphrase.Length < 4) return Results.Json(Status(false, "The passphrase must be at least 4 characters."));
            var code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            lock (gate) otps.Add(new Otp(code, passphrase, (string?)body["name"] ?? "", DateTime.UtcNow.AddMinutes(3)));
            return Results.Json(new { status = true, otp = code, name = Environment.MachineName });
        });

        api.MapPost("/clients/update", (JsonObject body) =>
        {
            lock (gate)
            {
                if (Find(body) is not { } c) return Results.Json(Status(false, "No such client."));
                c.Name = (string?)body["name"] ?? c.Name;
                c.Perm = (uint?)body["perm"] ?? c.Perm;
                c.DisplayMode = (string?)body["display_mode"] ?? c.DisplayMode;
                c.AllowClientCommands = (bool?)body["allow_client_commands"] ?? c.AllowClientCommands;
                c.EnableLegacyOrdering = (bool?)body["enable_legacy_ordering"] ?? c.EnableLegacyOrdering;
                c.AlwaysUseVirtualDisplay = (bool?)body["always_use_virtual_display"] ?? c.AlwaysUseVirtualDisplay;
                c.Do = body["do"]?.DeepClone() as JsonArray ?? c.Do;
                c.Undo = body["undo"]?.DeepClone() as JsonArray ?? c.Undo;
                return Results.Json(Status(true));
            }
        });

        api.MapPost("/clients/disconnect", (JsonObject body) =>
        {
            lock (gate)
            {
                if (Find(body) is not { } c) return Results.Json(Status(false, "No such client."));
                // Only the flag is cleared here, whereas a real Apollo host also ends the client's
                // running stream.
                c.Connected = false;
                return Results.Json(Status(true));
            }
        });

        api.MapPost("/clients/unpair", (JsonObject body) =>
        {
            lock (gate) return Results.Json(Find(body) is { } c && clients.Remove(c) ? Status(true) : Status(false, "No such client."));
        });

        api.MapPost("/clients/unpair-all", () =>
        {
            lock (gate) clients.Clear();
            return Results.Json(Status(true));
        });

        // ---- the phone's side -------------------------------------------------

        // A phone starts pairing and shows a PIN (the given one, or a new one).
        app.MapPost("/stub/apollo/phone/pair", (string name, string? pin) =>
        {
            pin ??= RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            lock (gate) pendingPins[pin] = name;
            return Results.Json(new { pin });
        });

        // A phone redeems a one-time code with its passphrase.
        app.MapPost("/stub/apollo/phone/otp", (string name, string otp, string passphrase) =>
        {
            lock (gate)
            {
                var match = otps.FirstOrDefault(o => o.Code == otp && o.Passphrase == passphrase && o.Expires > DateTime.UtcNow);
                if (match is null) return Results.Json(Status(false, "The code is wrong or has expired."));
                otps.Remove(match);
                var client = new Client { Name = match.Name.Length > 0 ? match.Name : name };
                clients.Add(client);
                return Results.Json(new { status = true, uuid = client.Uuid });
            }
        });

        // A paired phone starts streaming.
        app.MapPost("/stub/apollo/phone/connect", (string uuid) =>
        {
            lock (gate)
            {
                if (clients.FirstOrDefault(c => c.Uuid == uuid) is not { } c) return Results.NotFound();
                c.Connected = true;
                return Results.Json(Status(true));
            }
        });
    }
}
