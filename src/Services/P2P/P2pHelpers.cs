/*
 * Finds the addresses a peer-to-peer session needs: this PC's LAN and public IPv4, a reachable
 * relay base URL, the public endpoint a NAT maps to via STUN, and router port mappings via UPnP.
 * ServerLocator health-checks the configured relay URL and, for plain http only, falls back to a
 * UDP broadcast probe and re-checks whoever answers. AnalyzeNatAsync compares the mapped ports
 * several STUN servers report to judge the NAT. UPnPService keeps the gateway's control URL,
 * service type and external IP in static fields that DiscoverAsync must fill before mapping does
 * anything. Most methods swallow errors and return null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorraVan.Services.P2P;

// ═══════════════════════════════════════════════════════════════════════
// Deteccion de IP publica
// ═══════════════════════════════════════════════════════════════════════

public static class PublicIpHelper
{
    /// <summary>
    /// Plain-text IP echo services, tried in this order by GetPublicIpAsync until one gives a
    /// usable reply.
    /// </summary>
    private static readonly string[] IpServices =
    {
        "https://api.ipify.org",
        "https://ifconfig.me/ip",
        "https://icanhazip.com",
    };

    /// <summary>IP del PC en la red local (para cuando esta en la misma red que el relay).</summary>
    public static string? GetLocalLanIp()
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect("8.8.8.8", 65530); // no manda datos, solo determina la interfaz de salida
            // Connect on a UDP socket only fixes the remote end, so the OS picks the outbound
            // interface and LocalEndPoint shows its address. A loopback result is rejected, and
            // any exception (no network, no route) also falls through to the host-name lookup
            // below.
            if (sock.LocalEndPoint is IPEndPoint ep && !IPAddress.IsLoopback(ep.Address))
                return ep.Address.ToString();
        }
        catch { }

        // Fallback: primera direccion IPv4 no loopback
        try
        {
            // Takes the first IPv4, non-loopback entry in the order DNS lists them, which need not
            // be the interface the socket trick above would pick.
            foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
                if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                    return addr.ToString();
        }
        catch { }

        // Null means neither method produced an address, so callers must handle it.
        return null;
    }

    /// <summary>
    /// Returns the first trimmed reply that is non-blank and under 46 characters, the longest a
    /// textual IPv6 address can be, so HTML error pages and other long bodies are skipped. A
    /// failing service is ignored; only when all three fail does it throw.
    /// </summary>
    public static async Task<string> GetPublicIpAsync()
    {
        // One client with a 10 s timeout serves all three services, so a dead connection can take
        // about 30 s before the exception.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        foreach (var svc in IpServices)
        {
            try
            {
                var ip = (await http.GetStringAsync(svc)).Trim();
                if (!string.IsNullOrWhiteSpace(ip) && ip.Length < 46)
                    return ip;
            }
            catch { }
        }
        throw new Exception("Could not determine public IP address. Check your internet connection.");
    }
}

// ═══════════════════════════════════════════════════════════════════════
// Localizacion del relay: URL configurada + autodescubrimiento en la LAN
// ═══════════════════════════════════════════════════════════════════════

public static class ServerLocator
{
    public const int DefaultPort = 47800;

    /// <summary>
    /// Devuelve una URL base accesible: primero la configurada; si no responde y no es https,
    /// prueba el descubrimiento por broadcast UDP en la red local — asi llegar a la IP publica
    /// (que a veces no sirve desde dentro de la propia red: "hairpin NAT") funciona igual dentro de la LAN.
    /// </summary>
    public static async Task<string?> LocateAsync(string configuredAddress, Action<string, string>? log = null)
    {
        // Normalising first means the health check, the https test and the port lookup below all
        // see the same form.
        var configuredBase = ToBaseUrl(configuredAddress);

        // La URL configurada ya resuelve (publica o local)
        if (await IsHealthyAsync(configuredBase))
            return configuredBase;

        // https (dominio/cloudflare): no auto-descubrir
        if (configuredBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;

        log?.Invoke("warn", $"Server not reachable at {configuredBase} — searching the local network...");

        var port = new Uri(configuredBase).Port;
        var found = await DiscoverOnLanAsync(port);
        if (found != null)
        {
            // The responder's source address plus the configured port is the candidate; it is
            // health-checked again so a stray reply from something that does not serve HTTP is not
            // returned.
            var lanBase = $"http://{found}:{port}";
            if (await IsHealthyAsync(lanBase))
            {
                log?.Invoke("success", $"Found the relay PC on this network: {lanBase}");
                return lanBase;
            }
        }

        // Null covers both no reply on the LAN and a reply whose health check failed.
        return null;
    }

    /// <summary>Normaliza a http://host:puerto (acepta host:port, https://dominio, etc.).</summary>
    public static string ToBaseUrl(string address)
    {
        // Trailing slashes are cut so "/health" can be appended without a double slash.
        var a = address.Trim().TrimEnd('/');
        if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            a = "http://" + a;

        // Uri throws on text it cannot parse, e.g. an empty address, and ToBaseUrl does not catch
        // it.
        var uri = new Uri(a);
        if (uri.Scheme == Uri.UriSchemeHttps)
            return a; // https (dominio / tunel cloudflare) -> se usa tal cual, sin puerto
        if (uri.IsDefaultPort)
        {
            var portText = uri.Port.ToString();
            if (!address.Contains($":{portText}"))
                a = $"{uri.Scheme}://{uri.Host}:{DefaultPort}";
        }
        return a;
    }

    /// <summary>
    /// Resuelve el host del baseUrl a IPv4. null si no se puede resolver.
    /// </summary>
    public static async Task<string?> ResolveHostIPv4Async(string baseUrl)
    {
        try
        {
            var uri = new Uri(baseUrl);
            var host = uri.Host;
            // A literal IP host is returned as parsed, without a lookup; otherwise the first IPv4
            // DNS answer is used. Null covers no IPv4 record, a DNS error and an unparseable URL
            // alike.
            if (IPAddress.TryParse(host, out var asIp)) return asIp.ToString();
            var addrs = await Dns.GetHostAddressesAsync(host);
            return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Healthy means GET {baseUrl}/health answered with a 2xx status within 4 s; timeouts, refused
    /// connections and DNS errors all give false.
    /// </summary>
    private static async Task<bool> IsHealthyAsync(string baseUrl)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            return (await http.GetAsync($"{baseUrl}/health")).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ─── Descubrimiento UDP por broadcast ───────────────────────────────
    // Se manda "MLRELAY_DISCOVER" por UDP al puerto del relay y se espera una respuesta que
    // empiece por "MLRELAY_HERE". Barremos varios alcances de broadcast (el global
    // 255.255.255.255 y los de subred calculados a partir de las interfaces activas).

    /// <summary>Manda el probe repetidamente hasta recibir respuesta o agotar intentos. null = no aparecio nadie.</summary>
    public static async Task<string?> DiscoverOnLanAsync(int port)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // Port 0 lets the OS choose a free ephemeral port; replies are awaited on that same
            // socket, so they must come back to the sender's port.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var probe = Encoding.ASCII.GetBytes("MLRELAY_DISCOVER");
            var targets = new List<IPAddress> { IPAddress.Broadcast }; // 255.255.255.255
            targets.AddRange(GetSubnetBroadcasts());
            targets.AddRange(GetOwnLanAddresses()); // por si el relay corre en esta misma maquina (pruebas)

            // 2 rondas de broadcast + escucha, cada una con una ventana corta.
            for (int round = 0; round < 2; round++)
            {
                // Distinct avoids probing an address twice when two sources list it, e.g. two NICs
                // on one subnet. A send error for one target is ignored so the rest are still
                // probed.
                foreach (var t in targets.Distinct())
                {
                    try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(t, port)); }
                    catch { /* alguna interfaz puede rechazar el destino concreto — seguimos con el resto */ }
                }

                // Each round listens for 900 ms after its sends, so a network with no relay costs
                // about 1.8 s.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
                try
                {
                    while (true)
                    {
                        // The 900 ms window is shared by every datagram in the round: non-matching
                        // packets are skipped but do not extend it.
                        var result = await udp.ReceiveAsync(cts.Token);
                        var reply = Encoding.ASCII.GetString(result.Buffer);
                        if (!reply.StartsWith("MLRELAY_HERE")) continue;
                        // The reply's source address is returned, not anything in its payload, and
                        // the first matching reply wins.
                        return result.RemoteEndPoint.Address.ToString();
                    }
                }
                catch (OperationCanceledException) { /* ventana agotada, probamos la ronda siguiente */ }
            }
        }
        catch { }
        // Null also when the socket could not be created or bound, via the outer catch.
        return null;
    }

    /// <summary>IPs propias IPv4 no loopback (activas), para el fallback de probar en esta misma maquina.</summary>
    private static IEnumerable<IPAddress> GetOwnLanAddresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var ipProps = nic.GetIPProperties();
            foreach (var ua in ipProps.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = ua.Address.GetAddressBytes();
                // Addresses whose first three bytes are 10.100.0 are left out, as they are in
                // GetSubnetBroadcasts.
                if (b[0] == 10 && b[1] == 100 && b[2] == 0) continue;
                yield return ua.Address;
            }
        }
    }

    /// <summary>Broadcast de subred para cada interfaz activa IPv4.</summary>
    private static IEnumerable<IPAddress> GetSubnetBroadcasts()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var ipProps = nic.GetIPProperties();
            foreach (var ua in ipProps.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask is null) continue;
                var ip = ua.Address.GetAddressBytes();
                var mask = ua.IPv4Mask.GetAddressBytes();
                if (ip[0] == 10 && ip[1] == 100 && ip[2] == 0) continue;
                var bcast = new byte[4];
                for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
                yield return new IPAddress(bcast);
            }
        }
    }
}

// ═══════════════════════════════════════════════════════════════════════
// STUN — Cliente para descubrir la IP:puerto publico
// ═══════════════════════════════════════════════════════════════════════

public class NatInfo
{
    /// <summary>
    /// One entry per STUN server that answered, in query order; Server holds the public IP that
    /// server saw, not the STUN server's name.
    /// </summary>
    public List<(string Server, int Port)> Results { get; set; } = new();
    /// <summary>
    /// Differences between consecutive mapped ports, filled only when the NAT looks symmetric and
    /// at least three servers answered.
    /// </summary>
    public List<int> PortDeltas { get; set; } = new();
    public bool IsSymmetric { get; set; }
    /// <summary>
    /// First answer as "ip:port", or null when no server answered.
    /// </summary>
    public string? Endpoint { get; set; }
    public bool IsPortPredictable { get; set; }
    public int AverageDelta { get; set; }

    /// <summary>
    /// Extrapolates from the last observed port in steps of AverageDelta: last 50000, delta 4 and
    /// count 3 give 50004, 50008, 50012. Values outside 1..65535 are dropped, so fewer than count
    /// may come back; the list is empty unless ports were judged predictable.
    /// </summary>
    public List<int> PredictNextPorts(int count = 20)
    {
        if (!IsPortPredictable || Results.Count == 0 || AverageDelta == 0) return new();
        var lastPort = Results[^1].Port;
        var predicted = new List<int>();
        for (int i = 1; i <= count; i++)
        {
            int next = lastPort + AverageDelta * i;
            if (next > 0 && next <= 65535) predicted.Add(next);
        }
        return predicted;
    }
}

public static class StunClient
{
    /// <summary>
    /// Tried in this order after any custom server; each name is resolved to its first IPv4 address
    /// on every query.
    /// </summary>
    private static readonly (string host, int port)[] StunServers =
    {
        ("stun.l.google.com",   19302),
        ("stun1.l.google.com",  19302),
        ("stun2.l.google.com",  19302),
        ("stun.cloudflare.com", 3478),
        ("stun.stunprotocol.org", 3478),
    };

    /// <summary>
    /// Process-wide: once set, every discovery and analysis call asks this server first. Null means
    /// none is set.
    /// </summary>
    private static string? _customStunHost;
    private static int _customStunPort;

    public static void SetCustomStunServer(string host, int port = 3478)
    {
        _customStunHost = host;
        _customStunPort = port;
    }

    private static IEnumerable<(string host, int port)> AllStunServers()
    {
        if (_customStunHost != null) yield return (_customStunHost, _customStunPort);
        foreach (var s in StunServers) yield return s;
    }

    /// <summary>
    /// Returns the first server's answer; a server that times out, fails DNS or sends no address
    /// attribute is skipped. Each query binds its own socket to localPort, and with 0 each gets a
    /// different ephemeral port.
    /// </summary>
    public static async Task<(string ip, int port)?> DiscoverAsync(int localPort, int timeoutMs = 3000)
    {
        foreach (var (host, port) in AllStunServers())
        {
            try
            {
                var result = await QueryStunAsync(host, port, localPort, timeoutMs);
                if (result.HasValue) return result;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Queries through the caller's socket, so the endpoint found belongs to that socket's local
    /// port; the socket is left open for the caller to reuse and dispose.
    /// </summary>
    public static async Task<(string ip, int port)?> DiscoverAsync(UdpClient udp, int timeoutMs = 3000)
    {
        foreach (var (host, port) in AllStunServers())
        {
            try
            {
                var result = await QueryStunAsync(udp, host, port, timeoutMs);
                if (result.HasValue) return result;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Asks every server, not just the first, from localPort and records the public endpoint each
    /// one reports.
    /// </summary>
    public static async Task<NatInfo> AnalyzeNatAsync(int localPort, int timeoutMs = 2500)
    {
        var results = new List<(string Server, int Port)>();
        foreach (var (host, port) in AllStunServers())
        {
            try
            {
                var r = await QueryStunAsync(host, port, localPort, timeoutMs);
                if (r.HasValue) results.Add((r.Value.ip, r.Value.port));
            }
            catch { }
        }

        if (results.Count == 0)
            return new NatInfo { Endpoint = null, IsSymmetric = false, Results = results };

        // Different mapped ports across servers mark the NAT as symmetric; a single answer never
        // does.
        bool isSymmetric = results.Select(r => r.Port).Distinct().Count() > 1;

        var portDeltas = new List<int>();
        bool isPortPredictable = false;
        int avgDelta = 0;
        // Worked case: ports 40000, 40004, 40009 give deltas 4 and 5; their mean 4.5 rounds to
        // even, 4; the largest deviation is 1, within the tolerance max(2, 4/4) = 2, so the ports
        // count as predictable.
        if (isSymmetric && results.Count >= 3)
        {
            for (int i = 1; i < results.Count; i++)
                portDeltas.Add(results[i].Port - results[i - 1].Port);

            if (portDeltas.Count >= 2)
            {
                avgDelta = (int)Math.Round(portDeltas.Average());
                int maxDeviation = portDeltas.Max(d => Math.Abs(d - avgDelta));
                // The tolerance is a quarter of the average step but never below 2, and a zero
                // average is never predictable.
                isPortPredictable = avgDelta != 0 && maxDeviation <= Math.Max(2, Math.Abs(avgDelta) / 4);
            }
        }

        // Endpoint reports the first server's view even when later servers saw other ports.
        var first = results[0];
        return new NatInfo
        {
            Endpoint = $"{first.Server}:{first.Port}",
            IsSymmetric = isSymmetric,
            Results = results,
            PortDeltas = portDeltas,
            IsPortPredictable = isPortPredictable,
            AverageDelta = avgDelta,
        };
    }

    /// <summary>
    /// Makes up to retries full passes over the server list, waiting 500 ms between passes but not
    /// after the last; retries of 0 or less returns null at once.
    /// </summary>
    public static async Task<(string ip, int port)?> DiscoverWithRetryAsync(int localPort, int retries = 3, int timeoutMs = 2500)
    {
        for (int i = 0; i < retries; i++)
        {
            var result = await DiscoverAsync(localPort, timeoutMs);
            if (result.HasValue) return result;
            if (i < retries - 1) await Task.Delay(500);
        }
        return null;
    }

    public static async Task<(string ip, int port)?> DiscoverWithRetryAsync(UdpClient udp, int retries = 3, int timeoutMs = 2500)
    {
        for (int i = 0; i < retries; i++)
        {
            var result = await DiscoverAsync(udp, timeoutMs);
            if (result.HasValue) return result;
            if (i < retries - 1) await Task.Delay(500);
        }
        return null;
    }

    private static async Task<(string ip, int port)?> QueryStunAsync(
        string server, int serverPort, int localPort, int timeoutMs)
    {
        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // ReuseAddress is set before Bind so it applies to this bind of localPort.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
        udp.Client.ReceiveTimeout = timeoutMs;

        return await QueryStunAsync(udp, server, serverPort, timeoutMs);
    }

    private static async Task<(string ip, int port)?> QueryStunAsync(
        UdpClient udp, string server, int serverPort, int timeoutMs)
    {
        // A fresh random 12-byte transaction ID per request lets the filter below match the reply
        // to it.
        var txId = new byte[12];
        System.Security.Cryptography.RandomNumberGenerator.Fill(txId);

        // 20-byte STUN header: message type 0x0001 (Binding Request), body length 0, the fixed
        // magic cookie, then the transaction ID.
        var req = new byte[20];
        req[0] = 0x00; req[1] = 0x01;
        req[2] = 0x00; req[3] = 0x00;
        req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42;
        Array.Copy(txId, 0, req, 8, 12);

        // A DNS error or a server without an IPv4 address throws; DiscoverAsync and
        // AnalyzeNatAsync catch it and go on to the next server.
        var addrs = await Dns.GetHostAddressesAsync(server);
        var ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                 ?? throw new Exception($"{server} has no IPv4 address");
        var ep = new IPEndPoint(ip, serverPort);

        await udp.SendAsync(req, ep);

        // On timeout ReceiveAsync throws OperationCanceledException, which reaches the callers'
        // catch instead of returning null.
        using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
        // Only a binding success response carrying this request's transaction ID is taken. A peer's
        // datagram or a late reply from an earlier server on the same socket is skipped, and the
        // wait goes on until the timeout.
        UdpReceiveResult result;
        do result = await udp.ReceiveAsync(cts.Token);
        while (result.Buffer.Length < 20 || result.Buffer[0] != 0x01 || result.Buffer[1] != 0x01 ||
               !result.Buffer.AsSpan(8, 12).SequenceEqual(txId));
        var resp = result.Buffer;

        int offset = 20;
        // Parsing starts right after the 20-byte header.
        while (offset + 4 <= resp.Length)
        {
            // Each attribute is a big-endian 2-byte type, a 2-byte length, then the value.
            int attrType = (resp[offset] << 8) | resp[offset + 1];
            int attrLen = (resp[offset + 2] << 8) | resp[offset + 3];

            // XOR-MAPPED-ADDRESS: the port is XORed with the cookie's top 16 bits and the IPv4
            // bytes with the whole cookie, e.g. wire port bytes E2 42 give 0xE242 ^ 0x2112 =
            // 0xC350 = 50000. Whichever address attribute comes first in the message is returned.
            if (attrType == 0x0020 && attrLen >= 8)
            {
                int xorPort = ((resp[offset + 6] << 8) | resp[offset + 7]) ^ 0x2112;
                var mapped = new byte[]
                {
                    (byte)(resp[offset + 8]  ^ 0x21),
                    (byte)(resp[offset + 9]  ^ 0x12),
                    (byte)(resp[offset + 10] ^ 0xA4),
                    (byte)(resp[offset + 11] ^ 0x42),
                };
                return (new IPAddress(mapped).ToString(), xorPort);
            }
            // MAPPED-ADDRESS carries the port and IPv4 address unmasked.
            if (attrType == 0x0001 && attrLen >= 8)
            {
                int port = (resp[offset + 6] << 8) | resp[offset + 7];
                var mapped = new byte[]
                {
                    resp[offset + 8], resp[offset + 9],
                    resp[offset + 10], resp[offset + 11],
                };
                return (new IPAddress(mapped).ToString(), port);
            }
            // Values are padded to 4-byte boundaries, so a length of 5 advances 4 + 5 + 3 = 12
            // bytes.
            offset += 4 + attrLen;
            if (attrLen % 4 != 0) offset += 4 - (attrLen % 4);
        }
        // Null when the success response had neither address attribute.
        return null;
    }

    /// <summary>
    /// Returns an open, bound socket that the caller owns and must dispose; passing it to the
    /// UdpClient overloads keeps STUN and later traffic on one local port.
    /// </summary>
    public static UdpClient CreateReusableSocket(int localPort)
    {
        var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
        return udp;
    }
}

// ═══════════════════════════════════════════════════════════════════════
// UPnP — Port mapping automatico en el router
// ═══════════════════════════════════════════════════════════════════════

public static class UPnPService
{
    /// <summary>
    /// Filled by DiscoverAsync and read by every SOAP call; they stay null until a gateway with a
    /// known WAN service is found, and a later successful discovery overwrites them.
    /// </summary>
    private static string? _controlUrl;
    private static string? _serviceType;
    private static string? _externalIp;
    /// <summary>
    /// External ports mapped successfully, for CleanupAsync; every access locks the list itself.
    /// Mapping a port twice adds it twice, and each unmap removes one entry.
    /// </summary>
    private static readonly List<int> _mappedPorts = new();

    public static string? ExternalIp => _externalIp;
    public static bool IsAvailable => _controlUrl != null;

    /// <summary>
    /// Multicasts an SSDP M-SEARCH for IGD v1 and v2, takes LOCATION from the first reply that has
    /// one, downloads that description and picks the first listed WAN service type followed by a
    /// controlURL. True once the control URL is stored; false on no reply within timeoutMs, no
    /// matching service or any error.
    /// </summary>
    public static async Task<bool> DiscoverAsync(int timeoutMs = 5000, Action<string, string>? log = null)
    {
        try
        {
            // STs to search for — IGD v1 and v2
            var sts = new[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", "urn:schemas-upnp-org:device:InternetGatewayDevice:2" };

            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = timeoutMs;
            var mcastEp = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

            foreach (var st in sts)
            {
                var msg = $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n";
                var bytes = Encoding.ASCII.GetBytes(msg);
                await udp.SendAsync(bytes, bytes.Length, mcastEp);
            }

            // Listen for responses and collect LOCATION from the first good one
            using var cts = new CancellationTokenSource(timeoutMs);
            string? location = null;
            try
            {
                // The token bounds the whole listening phase; datagrams without LOCATION, from any
                // device, are skipped.
                while (!cts.Token.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    var resp = Encoding.ASCII.GetString(result.Buffer);
                    var m = Regex.Match(resp, @"LOCATION:\s*(.+?)\r?\n", RegexOptions.IgnoreCase);
                    if (m.Success) { location = m.Groups[1].Value.Trim(); break; }
                }
            }
            catch (OperationCanceledException) { }

            if (location == null)
            {
                log?.Invoke("info", "No UPnP gateway found");
                return false;
            }

            log?.Invoke("info", $"UPnP gateway found: {location}");

            // Fetch device descriptor XML
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var xml = await http.GetStringAsync(location);

            // Look for WANIPConnection or WANPPPConnection
            var serviceTypes = new[]
            {
                "urn:schemas-upnp-org:service:WANIPConnection:1",
                "urn:schemas-upnp-org:service:WANIPConnection:2",
                "urn:schemas-upnp-org:service:WANPPPConnection:1",
            };
            foreach (var svcType in serviceTypes)
            {
                var svcIdx = xml.IndexOf(svcType, StringComparison.Ordinal);
                if (svcIdx < 0) continue;
                // The controlURL taken is the first one anywhere after the service type's first
                // occurrence, so this relies on controlURL following serviceType within the same
                // service element.
                var afterSvc = xml.Substring(svcIdx);
                var urlM = Regex.Match(afterSvc, @"<controlURL>([^<]+)</controlURL>", RegexOptions.IgnoreCase);
                if (!urlM.Success) continue;
                var controlPath = urlM.Groups[1].Value;
                // Relative control paths resolve against the description's URL, e.g. "/ctl/IPConn"
                // takes the gateway's host and port.
                _controlUrl = new Uri(new Uri(location), controlPath).ToString();
                _serviceType = svcType;
                // Called only after both fields are set, because GetExternalIpAsync reads them.
                _externalIp = await GetExternalIpAsync();
                // Some ISPs use CGNAT which returns a private IP — treat the external IP as unknown
                if (_externalIp != null && IsPrivateIp(_externalIp))
                {
                    log?.Invoke("warn", $"UPnP external IP is private ({_externalIp}) — ignoring (double NAT?)");
                    _externalIp = null;
                }
                log?.Invoke("success", $"UPnP ready — control: {_controlUrl}, external IP: {_externalIp ?? "unknown"}");
                return true;
            }
        }
        catch { }
        log?.Invoke("info", "No UPnP gateway found");
        return false;
    }

    /// <summary>
    /// Sends AddPortMapping forwarding externalPort to internalPort on this PC's outbound LAN
    /// address for lifetimeSec seconds. Only a 2xx reply counts as success and records the port for
    /// CleanupAsync; without a prior successful DiscoverAsync it returns false and sends nothing.
    /// </summary>
    public static async Task<bool> TryMapPortAsync(
        int externalPort, int internalPort,
        string protocol = "UDP", int lifetimeSec = 7200,
        Action<string, string>? log = null)
    {
        if (_controlUrl == null || _serviceType == null) return false;
        try
        {
            // GetLocalIp throws when there is no route; the catch below logs that as a map error.
            var localIp = GetLocalIp();
            var soap =
                "<?xml version=\"1.0\"?>\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n" +
                "<s:Body>\n" +
                $"<u:AddPortMapping xmlns:u=\"{_serviceType}\">\n" +
                "<NewRemoteHost></NewRemoteHost>\n" +
                $"<NewExternalPort>{externalPort}</NewExternalPort>\n" +
                $"<NewProtocol>{protocol}</NewProtocol>\n" +
                $"<NewInternalPort>{internalPort}</NewInternalPort>\n" +
                $"<NewInternalClient>{localIp}</NewInternalClient>\n" +
                "<NewEnabled>1</NewEnabled>\n" +
                "<NewPortMappingDescription>MoonlightP2P</NewPortMappingDescription>\n" +
                $"<NewLeaseDuration>{lifetimeSec}</NewLeaseDuration>\n" +
                "</u:AddPortMapping>\n" +
                "</s:Body>\n" +
                "</s:Envelope>";

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
            // SOAPAction must name the same service type and action as the body's element.
            content.Headers.Add("SOAPAction", $"\"{_serviceType}#AddPortMapping\"");
            var resp = await http.PostAsync(_controlUrl, content);

            if (resp.IsSuccessStatusCode)
            {
                lock (_mappedPorts) _mappedPorts.Add(externalPort);
                log?.Invoke("success", $"UPnP mapped {protocol} {externalPort} → {localIp}:{internalPort}");
                return true;
            }
            // The body is cut to 100 characters so a long error page does not flood the log.
            var body = await resp.Content.ReadAsStringAsync();
            log?.Invoke("warn", $"UPnP map failed: {resp.StatusCode} — {body.Substring(0, Math.Min(body.Length, 100))}");
        }
        catch (Exception ex) { log?.Invoke("warn", $"UPnP map error: {ex.Message}"); }
        return false;
    }

    /// <summary>
    /// Sends DeletePortMapping and drops the port from the tracked list once the request completes,
    /// whatever status came back; a thrown error leaves it tracked.
    /// </summary>
    public static async Task TryUnmapPortAsync(int externalPort, string protocol = "UDP")
    {
        if (_controlUrl == null || _serviceType == null) return;
        try
        {
            var soap =
                "<?xml version=\"1.0\"?>\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n" +
                "<s:Body>\n" +
                $"<u:DeletePortMapping xmlns:u=\"{_serviceType}\">\n" +
                "<NewRemoteHost></NewRemoteHost>\n" +
                $"<NewExternalPort>{externalPort}</NewExternalPort>\n" +
                $"<NewProtocol>{protocol}</NewProtocol>\n" +
                "</u:DeletePortMapping>\n" +
                "</s:Body>\n" +
                "</s:Envelope>";

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", $"\"{_serviceType}#DeletePortMapping\"");
            await http.PostAsync(_controlUrl, content);
            lock (_mappedPorts) _mappedPorts.Remove(externalPort);
        }
        catch { }
    }

    /// <summary>
    /// Works on a copy so TryUnmapPortAsync can remove entries while the loop runs, without holding
    /// the lock across awaits. Each tracked port is deleted with the default protocol, UDP.
    /// </summary>
    public static async Task CleanupAsync()
    {
        List<int> toRemove;
        lock (_mappedPorts) toRemove = _mappedPorts.ToList();
        foreach (var port in toRemove)
            await TryUnmapPortAsync(port);
    }

    /// <summary>
    /// Returns the text of the first NewExternalIPAddress element, or null when the reply has none
    /// or the request fails; the status code is not checked.
    /// </summary>
    private static async Task<string?> GetExternalIpAsync()
    {
        if (_controlUrl == null || _serviceType == null) return null;
        try
        {
            var soap =
                "<?xml version=\"1.0\"?>\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n" +
                "<s:Body>\n" +
                $"<u:GetExternalIPAddress xmlns:u=\"{_serviceType}\"/>\n" +
                "</s:Body>\n" +
                "</s:Envelope>";

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", $"\"{_serviceType}#GetExternalIPAddress\"");
            var resp = await http.PostAsync(_controlUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            var m = Regex.Match(body, @"<NewExternalIPAddress>([^<]+)</NewExternalIPAddress>");
            if (m.Success) return m.Groups[1].Value;
        }
        catch { }
        return null;
    }

    /// <summary>Returns true if ip is private/CGNAT/loopback/link-local (10.x, 172.16-31.x, 192.168.x, 100.64-127.x, 127.x, 169.254.x)</summary>
    public static bool IsPrivateIp(string ip)
    {
        // Unparseable text and any non-IPv4 address count as private, so IPv6 values are treated
        // as unusable; 100.64–127.x is the shared CGNAT range.
        if (!IPAddress.TryParse(ip, out var addr)) return true;
        var b = addr.GetAddressBytes();
        if (b.Length != 4) return true;
        return (b[0] == 10) ||
               (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) ||
               (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
               (b[0] == 127) ||
               (b[0] == 169 && b[1] == 254); // link-local
    }

    /// <summary>
    /// Same outbound-interface trick as GetLocalLanIp but without a fallback, so an error reaches
    /// the caller.
    /// </summary>
    private static string GetLocalIp()
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0);
        s.Connect("8.8.8.8", 80);
        return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
    }
}
