using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace DorraVan.Services.P2P;

/// <summary>
/// Drives wg.exe and wireguard.exe as child processes for a single interface. Every config writer
/// targets the same apolop2p.conf, so the most recent write decides what StartTunnelAsync installs.
/// </summary>
public class WireGuardService
{
    public string PublicKey => _publicKey;
    public string PrivateKey => _privateKey;
    public bool IsTunnelActive => _tunnelActive;

    public event Action<string, string>? OnLog;

    private string _configDir = "";
    private string _privateKey = "";
    private string _publicKey = "";
    /// <summary>
    /// The tunnel service takes its name from the config file name. The literal "apolop2p" is
    /// repeated in the config path, the uninstall arguments and the registry key, and all of them
    /// must stay in step with this constant.
    /// </summary>
    private const string InterfaceName = "apolop2p";
    /// <summary>
    /// This is only set by StartTunnelAsync and StopTunnelAsync. It records what this instance did,
    /// not what the service is actually doing.
    /// </summary>
    private bool _tunnelActive = false;

    public WireGuardService()
    {
        _configDir = P2PEngine.DataDir;
        System.IO.Directory.CreateDirectory(_configDir);
    }

    // --- Key Generation ---
    public async Task GenerateKeysAsync()
    {
        string wgPath = FindWgExe();

        // Generate WG keypair
        var privOut = await RunProcessAsync(wgPath, "genkey", quiet: true);
        // The keys live only in memory. A new instance starts with empty keys, and every
        // Write*ConfigAsync throws until this method has run.
        _privateKey = privOut.Trim();

        if (string.IsNullOrWhiteSpace(_privateKey))
            throw new Exception("Failed to generate WireGuard private key.");

        // Derive public key from private
        var pubOut = await RunProcessWithInputAsync(wgPath, "pubkey", _privateKey);
        _publicKey = pubOut.Trim();

        if (string.IsNullOrWhiteSpace(_publicKey))
            throw new Exception("Failed to derive WireGuard public key.");

        // A WireGuard key is 44 base64 characters. Only the first 12 of the public key are logged.
        Log("success", $"Keys generated. Public key: {_publicKey[..12]}...");
    }

    // --- Write WireGuard config (through-relay) ---
    public async Task<string> WriteRelayConfigAsync(string localTunnelIp, string relayPublicKey, int localProxyPort)
    {
        if (string.IsNullOrWhiteSpace(_privateKey))
            throw new Exception("Private key not generated. Generate keys first.");

        var conf = $"""
[Interface]
PrivateKey = {_privateKey}
Address = {localTunnelIp}/24

[Peer]
PublicKey = {relayPublicKey}
Endpoint = 127.0.0.1:{localProxyPort}
AllowedIPs = 10.100.0.0/24
PersistentKeepalive = 25
""";
        // Remove leading spaces from each line (raw string adds none but just in case)
        conf = string.Join("\n", conf.Split('\n').Select(l => l.TrimStart()));

        var configPath = Path.Combine(_configDir, "apolop2p.conf");
        await File.WriteAllTextAsync(configPath, conf);
        Log("info", $"Relay config written to {configPath}");
        return configPath;
    }

    // --- Write WireGuard config (P2P, direct to peer) ---
    public async Task<string> WriteP2PConfigAsync(string localTunnelIp, string peerPublicKey,
        string peerEndpoint, int listenPort)
    {
        if (string.IsNullOrWhiteSpace(_privateKey))
            throw new Exception("Private key not generated. Generate keys first.");

        // The fixed ListenPort gives the remote peer a known port to aim at. peerEndpoint must
        // already be in "host:port" form.
        var conf = $"""
[Interface]
PrivateKey = {_privateKey}
Address = {localTunnelIp}/24
ListenPort = {listenPort}

[Peer]
PublicKey = {peerPublicKey}
Endpoint = {peerEndpoint}
AllowedIPs = 10.100.0.0/24
PersistentKeepalive = 25
""";
        // The output is rejoined with "\n" only, and any leading whitespace is removed from every
        // line.
        conf = string.Join("\n", conf.Split('\n').Select(l => l.TrimStart()));

        var configPath = Path.Combine(_configDir, "apolop2p.conf");
        await File.WriteAllTextAsync(configPath, conf);
        Log("info", $"P2P config written — endpoint: {peerEndpoint}, listen: {listenPort}");
        return configPath;
    }

    // --- Write HYBRID WireGuard config (direct P2P + relay fallback peers) ---
    // Relay is peer #1 with the whole 10.100.0.0/24 as its AllowedIPs. Each direct-P2P
    // peer sits alongside it with a /32 AllowedIPs and wins by longest-prefix match;
    // the relay's /24 catches everything else.
    public async Task<string> WriteHybridConfigAsync(string localTunnelIp, string relayPublicKey, int localProxyPort, int listenPort, List<(string PublicKey, string Endpoint, string PeerTunnelIp)> p2pPeers)
    {
        // With an empty p2pPeers the result is the relay config plus a ListenPort.
        if (string.IsNullOrWhiteSpace(_privateKey))
            throw new Exception("Private key not generated. Generate keys first.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {_privateKey}");
        sb.AppendLine($"Address = {localTunnelIp}/24");
        sb.AppendLine($"ListenPort = {listenPort}");
        sb.AppendLine();

        // Relay peer first (broadest route — the fallback).
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {relayPublicKey}");
        sb.AppendLine($"Endpoint = 127.0.0.1:{localProxyPort}");
        sb.AppendLine("AllowedIPs = 10.100.0.0/24");
        sb.AppendLine("PersistentKeepalive = 25");

        // Direct P2P peers (more specific /32 routes).
        foreach (var (peerKey, endpoint, peerTunnelIp) in p2pPeers)
        {
            sb.AppendLine();
            sb.AppendLine("[Peer]");
            sb.AppendLine($"PublicKey = {peerKey}");
            sb.AppendLine($"Endpoint = {endpoint}");
            sb.AppendLine($"AllowedIPs = {peerTunnelIp}/32");
            sb.AppendLine("PersistentKeepalive = 25");
        }

        var configPath = Path.Combine(_configDir, "apolop2p.conf");
        await File.WriteAllTextAsync(configPath, sb.ToString());
        Log("info", $"Hybrid config written — relay + {p2pPeers.Count} P2P peer(s), listen: {listenPort}");
        return configPath;
    }

    // --- Write MESH WireGuard config: one tunnel, every client is a peer ------
    // Every peer gets a /32 AllowedIP and a persistent keepalive. There is no
    // /24 route and no relay peer: the config holds only the mesh members, and
    // later membership changes are applied to the live interface with
    // SetPeerAsync / RemovePeerAsync.
    public const int MeshKeepaliveSeconds = 10;

    /// <summary>
    /// With an empty peers list the file holds only the [Interface] section. Mesh peers keep alive
    /// every 10 s, while the other modes use 25 s.
    /// </summary>
    public async Task<string> WriteMeshConfigAsync(
        string localTunnelIp,
        int listenPort,
        List<(string PublicKey, string Endpoint, string PeerTunnelIp)> peers)
    {
        if (string.IsNullOrWhiteSpace(_privateKey))
            throw new Exception("Private key not generated. Generate keys first.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {_privateKey}");
        sb.AppendLine($"Address = {localTunnelIp}/24");
        sb.AppendLine($"ListenPort = {listenPort}");

        foreach (var (peerKey, endpoint, peerTunnelIp) in peers)
        {
            sb.AppendLine();
            sb.AppendLine("[Peer]");
            sb.AppendLine($"PublicKey = {peerKey}");
            sb.AppendLine($"Endpoint = {endpoint}");
            sb.AppendLine($"AllowedIPs = {peerTunnelIp}/32");
            sb.AppendLine($"PersistentKeepalive = {MeshKeepaliveSeconds}");
        }

        var configPath = Path.Combine(_configDir, "apolop2p.conf");
        await File.WriteAllTextAsync(configPath, sb.ToString());
        Log("info", $"Mesh config written — {peers.Count} peer(s), listen: {listenPort}");
        return configPath;
    }

    // SetPeerAsync -- `wg set <iface> peer <pk> ...` on a running interface: adds the peer,
    // or updates its endpoint and /32 AllowedIPs if it is already there.
    public async Task SetPeerAsync(string publicKey, string endpoint, string allowedIp)
    {
        string wgPath = FindWgExe();
        // This only works on a running interface. The arguments are joined unquoted, so the key,
        // the endpoint ("host:port") and the bare allowedIp must contain no spaces. Repeating the
        // call for the same key replaces that peer's settings.
        await RunProcessAsync(wgPath,
            $"set {InterfaceName} peer {publicKey} endpoint {endpoint} allowed-ips {allowedIp}/32 persistent-keepalive {MeshKeepaliveSeconds}");
    }

    // `wg set <iface> peer <pk> remove` on a running interface.
    public async Task RemovePeerAsync(string publicKey)
    {
        string wgPath = FindWgExe();
        await RunProcessAsync(wgPath, $"set {InterfaceName} peer {publicKey} remove");
    }

    /// <summary>
    /// Per-peer status as read from `wg show apolop2p dump`.
    /// </summary>
    public sealed record PeerStatus(string Endpoint, long LatestHandshakeUnix, long RxBytes, long TxBytes);

    /// <summary>
    /// `wg show apolop2p dump` on a running interface: pubkey → endpoint/handshake/rx/tx.
    /// `dump` is tab-separated: the first row describes the interface,
    /// then per peer: pubkey, preshared_key, endpoint, allowed-ips,
    /// latest handshake (epoch s, 0 = never), rx bytes, tx bytes, keepalive.
    /// Returns an empty map when the interface cannot be queried.
    /// </summary>
    public async Task<Dictionary<string, PeerStatus>> GetPeerStatusAsync()
    {
        // Keys are base64, where case matters, so comparison is ordinal.
        var map = new Dictionary<string, PeerStatus>(StringComparer.Ordinal);
        try
        {
            string wgPath = FindWgExe();
            var dump = await RunProcessAsync(wgPath, $"show {InterfaceName} dump", quiet: true);
            // The split is on '\n' and '\r' is trimmed per line, so both LF and CRLF output parse.
            foreach (var line in dump.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1 /* interface row */))
            {
                var f = line.TrimEnd('\r').Split('\t');
                // Rows with too few fields are skipped. The keepalive field, f[7], is not read.
                if (f.Length < 7) continue;   // pubkey,psk,endpoint,aips,handshake,rx,tx,keepalive
                // A field that fails to parse leaves 0, which for the handshake is the same as
                // "never".
                long.TryParse(f[4], out var hs);
                long.TryParse(f[5], out var rx);
                long.TryParse(f[6], out var tx);
                // If a key repeats, the later row wins.
                map[f[0]] = new PeerStatus(f[2], hs, rx, tx);
            }
        }
        catch { /* best-effort */ }
        // Any failure to locate or run wg.exe lands in the catch, so the map is empty rather than
        // an exception.
        return map;
    }

    // --- WireGuard Tunnel via the tunnel service ---
    public async Task StartTunnelAsync()
    {
        var configPath = Path.Combine(_configDir, "apolop2p.conf");
        if (!File.Exists(configPath))
            throw new Exception("WireGuard config not found. Register and pair first.");

        string wireguardExe = FindWireGuardExe();

        // Remove any existing tunnel service before installing a fresh one.
        if (IsTunnelServiceInstalled())
        {
            Log("info", "Existing tunnel service detected, removing it first...");
            try
            {
                // A failed uninstall is only logged, and the install below still goes ahead.
                await RunProcessAsync(wireguardExe, $"/uninstalltunnelservice apolop2p");
                await WaitForServiceRemovedAsync(5000);
                Log("info", "Previous tunnel service removed.");
            }
            catch (Exception ex)
            {
                Log("warn", $"Could not cleanly remove old service: {ex.Message}");
            }
        }

        // Install and start the tunnel service
        try
        {
            Log("info", "Installing WireGuard tunnel service...");
            // Config path is quoted so a path containing spaces is passed as a single argument.
            await RunProcessAsync(wireguardExe, $"/installtunnelservice \"{configPath}\"");

            // Wait for the interface to answer instead of claiming success from the exit code.
            _tunnelActive = true;
            // When the interface is not ready, the method only logs a warning and returns
            // normally, and _tunnelActive stays true.
            var ready = await WaitForInterfaceReadyAsync(8000);
            if (ready)
                Log("success", "Tunnel service installed — interface ready.");
            else
                Log("warn", "Tunnel service installed but interface not yet responding (will retry in verification).");
        }
        catch (Exception ex)
        {
            // Callers always see a plain Exception whose message carries the underlying error.
            throw new Exception($"Failed to start tunnel: {ex.Message}");
        }
    }

    public async Task StopTunnelAsync()
    {
        // This returns early only when both the flag and the registry agree nothing is installed.
        // A service left behind by an earlier process is therefore still removed.
        if (!_tunnelActive && !IsTunnelServiceInstalled()) return;
        try
        {
            string wireguardExe = FindWireGuardExe();
            await RunProcessAsync(wireguardExe, $"/uninstalltunnelservice apolop2p");
            // The flag is cleared before waiting. If the wait times out, no error is raised.
            _tunnelActive = false;
            await WaitForServiceRemovedAsync(5000);
            Log("success", "Tunnel service stopped.");
        }
        catch (Exception ex)
        {
            // The flag is also cleared on failure, so a later StopTunnelAsync depends on the
            // registry check alone.
            _tunnelActive = false;
            throw new Exception($"Failed to stop tunnel: {ex.Message}");
        }
    }

    // Waits up to timeoutMs for the WireGuardTunnel$apolop2p service to vanish from the SCM.
    private async Task WaitForServiceRemovedAsync(int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        // A timeout is not an error, and the method simply returns. With 200 ms between checks,
        // that is about 25 checks in 5 s.
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (!IsTunnelServiceInstalled()) return;
            await Task.Delay(200);
        }
    }

    // Polls up to timeoutMs for the adapter to answer "wg show" (activation is asynchronous).
    public async Task<bool> WaitForInterfaceReadyAsync(int timeoutMs = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                string wgPath = FindWgExe();
                var output = await RunProcessAsync(wgPath, $"show {InterfaceName}", quiet: true);
                // wg.exe exits non-zero with stderr output while the interface is absent.
                // RunProcessAsync then throws, the catch below swallows it, and the loop tries
                // again.
                if (!string.IsNullOrWhiteSpace(output) &&
                    output.Contains("interface", StringComparison.OrdinalIgnoreCase))
                    return true;
                // This also accepts any other non-empty output that lacks "Unable to access".
                if (!string.IsNullOrWhiteSpace(output) &&
                    !output.Contains("Unable to access", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { /* not ready yet */ }
            await Task.Delay(300);
        }
        return false;
    }

    // --- Verify tunnel connectivity: returns seconds since last WireGuard handshake,
    //     or -1 if there has been no handshake yet ---
    public async Task<long> GetLatestHandshakeSecondsAsync()
    {
        try
        {
            string wgPath = FindWgExe();
            // Each output line is "<pubkey>\t<epoch>". The first peer in output order with a
            // non-zero epoch decides the result, not the newest handshake. Example: now 1000 and
            // epoch 970 give 30. This call is not quiet, so every poll is logged.
            var output = await RunProcessAsync(wgPath, $"show {InterfaceName} latest-handshakes");
            var lines = output.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && long.TryParse(parts[1].Trim(), out long epoch))
                {
                    if (epoch > 0)
                        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - epoch;
                }
            }
        }
        catch { /* interface not up or no peers yet */ }
        // -1 is returned both when there has been no handshake and when the query fails.
        return -1;
    }

    // --- Ensure WireGuard is installed ---
    public async Task EnsureWireGuardInstalledAsync()
    {
        // 1) Already available (bundled, installed or on PATH)?
        try { FindWireGuardExe(); return; } catch { /* not found */ }

        // 2) Download and run the official installer
        Log("info", "WireGuard not found. Downloading installer...");
        // The temp file name is fixed, so each download overwrites the previous one.
        var installerPath = Path.Combine(Path.GetTempPath(), "wireguard-installer.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var installerBytes = await http.GetByteArrayAsync(
            "https://download.wireguard.com/windows-client/wireguard-installer.exe");
        await File.WriteAllBytesAsync(installerPath, installerBytes);

        Log("info", "Installing WireGuard (admin prompt may appear)...");
        // UseShellExecute lets the OS show the installer's elevation prompt. Its output is not
        // captured, and its exit code is not checked.
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true
            // No /q flag = installer shows its own UI with graphical progress
        })!;
        await proc.WaitForExitAsync();

        // After a fixed 3 s pause there is a single check, with no retry.
        await Task.Delay(3000);
        try
        {
            FindWireGuardExe();
            Log("success", "WireGuard installed successfully.");
            return;
        }
        catch
        {
            throw new Exception("WireGuard installation incomplete. Please install manually from wireguard.com.");
        }
    }

    // Just "is there a WireGuardTunnel$apolop2p service?" -- a registry read of the service key.
    public bool IsTunnelServiceInstalled()
    {
        try
        {
            // A missing key means no service. Any exception, such as denied access, also reads as
            // "not installed".
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\WireGuardTunnel$apolop2p");
            return key != null;
        }
        catch { return false; }
    }

    private static string BundledDir => WireGuardBinaries.Folder;

    /// <summary>
    /// Search order is the bundled copy, then Program Files, then the bare name. For the bare name,
    /// Process.Start with UseShellExecute false searches PATH. Extraction runs on every call, but
    /// after the first success it returns at once.
    /// </summary>
    private string FindWgExe()
    {
        WireGuardBinaries.EnsureExtracted();
        var paths = new[]
        {
            Path.Combine(BundledDir, "wg.exe"),
            @"C:\Program Files\WireGuard\wg.exe",
            @"C:\Program Files (x86)\WireGuard\wg.exe",
            "wg.exe"
        };
        foreach (var p in paths)
        {
            if (File.Exists(p)) return p;
            if (p == "wg.exe") return p; // in PATH fallback
        }
        throw new Exception("wg.exe not found.");
    }

    private string FindWireGuardExe()
    {
        WireGuardBinaries.EnsureExtracted();
        var paths = new[]
        {
            Path.Combine(BundledDir, "wireguard.exe"),
            @"C:\Program Files\WireGuard\wireguard.exe",
            @"C:\Program Files (x86)\WireGuard\wireguard.exe",
            "wireguard.exe"
        };
        foreach (var p in paths)
        {
            if (File.Exists(p)) return p;
            if (p == "wireguard.exe") return p;
        }
        throw new Exception("wireguard.exe not found.");
    }

    /// <summary>
    /// This throws only when the exit code is non-zero and stderr has text. A non-zero exit with
    /// empty stderr returns stdout as if it succeeded.
    /// </summary>
    private async Task<string> RunProcessAsync(string fileName, string args, bool quiet = false)
    {
        if (!quiet) Log("info", $"Running: {fileName} {args}");
        using var proc = new Process();
        proc.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        proc.Start();
        var output = await proc.StandardOutput.ReadToEndAsync();
        var error = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(error))
        {
            if (!quiet) Log("error", $"Process error: {error}");
            throw new Exception(error.Trim());
        }
        return output;
    }

    private async Task<string> RunProcessWithInputAsync(string fileName, string args, string input)
    {
        using var proc = new Process();
        proc.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = args,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        proc.Start();
        // The input is written without a trailing newline, and closing stdin gives wg the EOF it
        // waits for.
        await proc.StandardInput.WriteAsync(input);
        proc.StandardInput.Close();
        var output = await proc.StandardOutput.ReadToEndAsync();
        var error = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(error))
            throw new Exception(error.Trim());
        return output;
    }

    /// <summary>
    /// Messages are dropped when nothing is subscribed.
    /// </summary>
    private void Log(string level, string message) => OnLog?.Invoke(level, message);
}
