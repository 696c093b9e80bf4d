/*
 * Runs a friends-only play network over a WireGuard mesh. Going online locates the server, creates
 * keys, probes the public IP, NAT behaviour and UPnP, registers, starts the tunnel and arms a
 * five-second heartbeat timer. Each heartbeat reports presence, prunes departed direct peers and
 * starts a mesh sync that adds friends through relay endpoints and watches traffic. It also
 * launches upgrade attempts that try LAN, UPnP or hole-punched direct paths. Direct and relay
 * peers live in two dictionaries that BuildMeshPeers merges into the tunnel config, and a
 * lock-guarded flag lets only one upgrade run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DorraVan.Services.P2P;

/// <summary>
/// Holds all session state for one machine and drives it from public calls and timer ticks. Most
/// fields are plain, unsynchronized collections touched from the heartbeat, the fire-and-forget
/// sync and the upgrade tasks. Mesh changes are serialized only by _wgTransitionGate and by the
/// single-upgrade flag. Dispose stops the tunnel and releases both HTTP clients and the log.
/// </summary>
public sealed class P2PEngine : IDisposable
{
    /// <summary>
    /// Per-user roaming application-data folder. The constructor creates it, and it holds the
    /// friends cache written by SaveFriendsCache.
    /// </summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelroraCPanel", "p2p");
    /// <summary>
    /// JSON list of FriendInfo, so friends can still be listed when the server can't be reached.
    /// </summary>
    private static readonly string FriendsCacheFile = Path.Combine(DataDir, "friends_cache.json");

    /// <summary>
    /// Main server client. The constructor, EnsureServerLocatedAsync and LoadFriendsAsync point it
    /// at the current server address with the API token.
    /// </summary>
    private readonly ApiClient _api = new(15);
    private readonly WireGuardService _wg = new();
    private readonly LogService _log = new();
    /// <summary>
    /// Fires HeartbeatTickAsync every HeartbeatIntervalSeconds, starting one second after
    /// GoOnlineAsync. GoOfflineAsync and ShutdownAsync dispose it and set it to null.
    /// </summary>
    private System.Threading.Timer? _heartbeatTimer;
    private bool _isOnline;
    /// <summary>
    /// True only after StartTransportAsync has brought the tunnel up, and false again after
    /// StopTransportAsync. Heartbeat punch handling and SyncMeshAsync do nothing while it is false.
    /// </summary>
    private bool _transportRuntimeActive;
    private string _assignedIp = "";
    private string? _connectedPeerId;
    private readonly string _clientId = Environment.MachineName;
    /// <summary>
    /// Random port from 40000 to 49999, because Random.Next excludes its upper bound. The same port
    /// is used for NAT analysis, the UPnP mapping, the LAN endpoint and the tunnel.
    /// </summary>
    private int _wgListenPort;
    /// <summary>
    /// "ip:port" this machine's NAT showed to a STUN server. It is refreshed before and during
    /// upgrades and sent with each heartbeat.
    /// </summary>
    private string? _stunEndpoint;
    private string? _publicIp;
    private string? _lanEndpoint;
    /// <summary>
    /// Details of the most recent peer marked direct, set by MarkPeerDirect. They are cleared only
    /// once no direct peers remain.
    /// </summary>
    private string? _peerStunEndpoint;
    private bool _isSymmetricNat;
    private string? _peerPublicKey;
    private string? _peerTunnelIp;
    /// <summary>
    /// True while at least one peer is marked direct. It is reset when the tunnel stops or the last
    /// direct peer is dropped.
    /// </summary>
    private bool _isP2PMode;
    private bool _forceRelay;
    private bool _p2pVerified;
    /// <summary>
    /// Pairing PIN from the server. It stays empty when the server can't issue one.
    /// </summary>
    private string _myPin = "";
    /// <summary>
    /// Result of the NAT analysis in GoOnlineAsync. The punch sequence uses its port prediction.
    /// </summary>
    private NatInfo? _natInfo;
    private bool _upnpMapped;
    private string? _upnpEndpoint;
    /// <summary>
    /// Set under _upgradeStartLock by TryP2PUpgradeAsync and DirectP2PUpgradeAsync, and cleared in
    /// their finally blocks. While it is set, SyncMeshAsync and new heartbeat-driven upgrades stay
    /// out.
    /// </summary>
    private bool _p2pUpgradeInProgress;
    private readonly object _upgradeStartLock = new();
    private int _p2pListenPort;
    /// <summary>
    /// Taken from the health check. When true, punch readiness rides inside each heartbeat; when
    /// false, every tick makes a separate PunchReady call first.
    /// </summary>
    private bool _heartbeatPunch;
    /// <summary>
    /// Client ids whose direct path has been verified. It blocks repeat upgrade attempts for those
    /// peers.
    /// </summary>
    private readonly HashSet<string> _p2pEstablishedPeers = new();
    /// <summary>
    /// Direct peers keyed by client id. When an id is also in _relayPeers, BuildMeshPeers uses this
    /// entry, so a direct path overrides the relay one.
    /// </summary>
    private readonly Dictionary<string, (string PublicKey, string Endpoint, string AssignedIp)> _p2pPeerConnections = new();
    /// <summary>
    /// Relay peers keyed by client id, holding the relay "host:port" each friend is reached
    /// through. SyncMeshAsync fills and prunes it.
    /// </summary>
    private readonly Dictionary<string, (string PublicKey, string Endpoint, string AssignedIp)> _relayPeers = new();
    /// <summary>
    /// Separate client for a relay handed out through a ticket, and for asking a relay for its LAN
    /// addresses. It is reconfigured before each use.
    /// </summary>
    private readonly ApiClient _relayApi = new(4);
    /// <summary>
    /// Backoff deadline per peer. Scheduled upgrades skip a peer until its deadline passes, and
    /// reactive ones until twenty seconds before it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextUpgradeAt = new();
    /// <summary>
    /// When each peer was marked direct. SyncMeshAsync uses it as a grace period before judging a
    /// silent direct path dead.
    /// </summary>
    private readonly Dictionary<string, DateTime> _directSince = new();
    /// <summary>
    /// Last received-byte count per direct peer and the moment it last grew. Silence is measured
    /// from that moment.
    /// </summary>
    private readonly Dictionary<string, (long Rx, DateTime At)> _lastRx = new();
    /// <summary>
    /// -1 means no sample yet, so the first sync only records a baseline and doesn't judge
    /// throughput.
    /// </summary>
    private long _lastTotalBytes = -1;
    /// <summary>
    /// Peers already shown the limited-network notice. It keeps the notice to one per relay episode
    /// until NotifyDirectConnection removes the peer.
    /// </summary>
    private readonly HashSet<string> _relayNotifiedPeers = new();

    // Fresh STUN endpoint of a friend that signalled a punch in its heartbeat;
    // the upgrade task reads it before trying.
    private readonly ConcurrentDictionary<string, string> _latestReactivePunchStun =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Until this moment GetRelayEndpointAsync returns null at once. It is set thirty seconds ahead
    /// when a ticketed relay can't be reached.
    /// </summary>
    private DateTime _relayDownUntil = DateTime.MinValue;
    private DateTime _lastBytesAt;
    /// <summary>
    /// Written by SyncMeshAsync and read by upgrade tasks on other threads, hence volatile.
    /// </summary>
    private volatile bool _tunnelBusy = false;
    /// <summary>
    /// Combined tunnel throughput above this marks the tunnel busy. For example, 1,000,000 bytes
    /// over five seconds is 200,000 bytes per second, which is busy.
    /// </summary>
    private const long BusyBytesPerSecond = 150_000;
    // How long a direct P2P peer may stay silent before it's switched back to
    // the relay.
    private const int DirectDeadSeconds = 30;

    /// <summary>
    /// Socket that answers any datagram on the listen port while no tunnel is up.
    /// _punchResponderCts stops its receive loop.
    /// </summary>
    private UdpClient? _punchResponder;
    private CancellationTokenSource? _punchResponderCts;
    /// <summary>
    /// One-slot gate around every tunnel restart, live peer swap and mesh sync, so these never
    /// interleave their changes to the peer sets or the tunnel config.
    /// </summary>
    private readonly SemaphoreSlim _wgTransitionGate = new(1, 1);
    /// <summary>
    /// A reactive punch that arrived while an upgrade was running. The finally block of
    /// TryP2PUpgradeAsync replays it.
    /// </summary>
    private string? _pendingReactivePeerId;
    /// <summary>
    /// Peer currently being upgraded. It is sent to the server in heartbeats and PunchReady calls,
    /// and cleared when the attempt ends.
    /// </summary>
    private string? _activeUpgradeTargetId;
    /// <summary>
    /// Consecutive failed attempts per peer. The count feeds the backoff length, the punch delay
    /// and escalation to the many-socket punch.
    /// </summary>
    private readonly Dictionary<string, int> _peerPunchFailures = new();
    /// <summary>
    /// Last reactive attempt per peer, used to space reactive attempts at least
    /// ReactiveMinIntervalSeconds apart.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastReactiveAt = new();
    /// <summary>
    /// Last reverse-upgrade attempt per peer, used to throttle DirectP2PUpgradeAsync to one try a
    /// minute.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastDirectReportAt = new();
    private const int PingVerifyAttempts = 4;
    private const int ReactiveMinIntervalSeconds = 15;
    /// <summary>
    /// Wait before punching when the peer signalled a fresh punch. RetryPunchReadyDelayMs replaces
    /// it once the peer has failed before.
    /// </summary>
    private const int ReactivePunchReadyDelayMs = 300;
    private const int RetryPunchReadyDelayMs = 150;
    private const int HeartbeatIntervalSeconds = 5;
    /// <summary>
    /// Timeout for each verification ping, and also the pause between verification checks.
    /// </summary>
    private const int PingProbeTimeoutMs = 1200;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so overlapping timer callbacks skip the tick instead of
    /// running twice.
    /// </summary>
    private int _heartbeatRunning;
    /// <summary>
    /// Last time each relay problem key was logged, used by LogRelayProblem.
    /// </summary>
    private readonly Dictionary<string, DateTime> _relayProblemLoggedAt = new();

    /// <summary>
    /// Receives each event type together with the JSON object Emit built from an anonymous object.
    /// </summary>
    public event Action<string, JsonObject>? Event;
    /// <summary>
    /// Receives every non-empty log line after it has been written to the log service.
    /// </summary>
    public event Action<string, string>? LogLine;
    /// <summary>
    /// Receives the title, the text and a warning flag from Notify.
    /// </summary>
    public event Action<string, string, bool>? Notification;

    public P2POptions Options { get; } = new();

    public bool IsOnline => _isOnline;
    public string ClientId => _clientId;
    public string TunnelIp => _assignedIp;
    public string Pin => _myPin;
    public string LogDirectory => _log.LogDirectory;

    /// <summary>
    /// Creates the data folder, routes WireGuard log lines into Log and points the API client at
    /// the configured address. Options is a fresh instance at this point, so
    /// ConfiguredServerAddress reads whatever it holds by default. The log service is pointed at
    /// the server only when the address doesn't start with https.
    /// </summary>
    public P2PEngine()
    {
        Directory.CreateDirectory(DataDir);
        _wg.OnLog += (level, message) => Log(level, message);
        EnsureConfigured();
        _api.Configure(_vpsAddress, _apiToken);
        if (!_vpsAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            _log.Configure(_clientId, _vpsAddress, _apiToken);
    }

    /// <summary>
    /// Re-publish the presence record (called after the PC wakes from sleep,
    /// so friends immediately see this PC as reachable again instead of
    /// showing it stale as offline).
    /// </summary>
    public Task RefreshRegistrationAsync()
    {
        // Offline engines have nothing to republish, so the call completes at once.
        if (!_isOnline)
            return Task.CompletedTask;
        return ReRegisterAsync();
    }

    // The server address that was located. Everything talks to this.
    private string? _serverBaseUrl;
    /// <summary>
    /// LAN address of a relay that shares this machine's public IP, found once and reused. It is
    /// reset whenever the server or relay URL changes.
    /// </summary>
    private string? _relayLanHost;
    /// <summary>
    /// Relay base URL. It is null for an https server until the server announces a relay through
    /// ApplyRelayUrl.
    /// </summary>
    private string? _relayBaseUrl;

    /// <summary>
    /// A non-blank ServerAddress option wins after trimming. Otherwise the embedded address is
    /// used.
    /// </summary>
    private string ConfiguredServerAddress()
    {
        if (!string.IsNullOrWhiteSpace(Options.ServerAddress))
            return Options.ServerAddress.Trim();
        return EmbeddedVpsAddress;
    }

    /// <summary>
    /// Unless forced, an already located server is kept. A failed search leaves all prior state as
    /// it was. A success resets the relay LAN host, uses the found URL as relay only when it isn't
    /// https, and repoints the API and log clients.
    /// </summary>
    private async Task EnsureServerLocatedAsync(bool force)
    {
        if (!force && _serverBaseUrl != null)
            return;
        string? found = await ServerLocator.LocateAsync(ConfiguredServerAddress(),
            (lvl, msg) => Log(lvl, msg));
        if (found == null) return;
        if (found != _serverBaseUrl)
            Log("info", "Server: " + found);
        _serverBaseUrl = found;
        _relayLanHost = null;
        _relayBaseUrl = found.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? null : found;
        _vpsAddress = found;
        _api.Configure(found, _apiToken);
        if (_relayBaseUrl != null)
            _log.Configure(_clientId, _relayBaseUrl, _apiToken);
    }

    /// <summary>
    /// Brings the machine online in a fixed order: server, keys, public IP, listen port, NAT, UPnP,
    /// health, registration, tunnel, peers, PIN, punch readiness, heartbeat timer. Any exception
    /// sets _isOnline back to false and emits an error event with a friendly message.
    /// </summary>
    public async Task GoOnlineAsync()
    {
        try
        {
            await EnsureServerLocatedAsync(force: true);
            if (_serverBaseUrl == null)
                throw new Exception("Cannot reach the relay server (" + ConfiguredServerAddress() + "). Is the relay PC on and port-forwarded?");

            if (string.IsNullOrWhiteSpace(_wg.PublicKey))
            {
                Log("info", "Generating WireGuard keys...");
                await _wg.GenerateKeysAsync();
            }
            // Only the first twelve characters of the key are logged.
            Log("info", "Public key: " + _wg.PublicKey![..12] + "...");

            Log("info", "Detecting public IP...");
            var publicIp = await PublicIpHelper.GetPublicIpAsync();
            _publicIp = publicIp;
            Log("info", "Public IP: " + publicIp);

            // _p2pListenPort starts equal to the listen port. A many-socket punch hit may later
            // move it.
            _wgListenPort = new Random().Next(40000, 50000);
            _p2pListenPort = _wgListenPort;

            var lanIp = PublicIpHelper.GetLocalLanIp();
            // Null when no LAN IP is found. The server then gets no LAN endpoint and same-network
            // peers can't be dialled by LAN.
            _lanEndpoint = string.IsNullOrWhiteSpace(lanIp)
                ? null
                : $"{lanIp}:{_wgListenPort}";
            if (_lanEndpoint != null)
                Log("info", "LAN endpoint: " + _lanEndpoint);

            Log("info", "Analyzing NAT type...");
            // The NAT analysis runs from the listen port, so the STUN endpoint it reports belongs
            // to the port the tunnel will use.
            _natInfo = await StunClient.AnalyzeNatAsync(_wgListenPort, 2500);
            _isSymmetricNat = false;
            if (_natInfo.Endpoint != null)
            {
                _stunEndpoint = _natInfo.Endpoint;
                _isSymmetricNat = _natInfo.IsSymmetric;
                // For example, a predictable symmetric NAT with an average delta of 2 logs
                // "Symmetric (predictable, delta=2)".
                var natDesc = _isSymmetricNat
                    ? (_natInfo.IsPortPredictable
                        ? $"Symmetric (predictable, delta={_natInfo.AverageDelta})"
                        : "Symmetric (random ports)")
                    : "Cone (P2P ready)";
                Log("info", "NAT: " + natDesc);
                if (_natInfo.IsSymmetric && _natInfo.PortDeltas.Count > 0)
                    Log("info", "  Port deltas: [" + string.Join(", ", _natInfo.PortDeltas) + "]");
            }
            else
            {
                _stunEndpoint = null;
                Log("warn", "STUN failed — relay will be used.");
            }

            Log("info", "Discovering UPnP gateway...");
            // Reset first so a failed discovery in this session doesn't leave an endpoint from an
            // earlier one.
            _upnpMapped = false;
            _upnpEndpoint = null;
            var discovered = await UPnPService.DiscoverAsync(5000, (lvl, msg) => Log(lvl, "  [UPnP] " + msg));
            if (discovered && await UPnPService.TryMapPortAsync(_wgListenPort, _wgListenPort, "UDP", 7200,
                    (lvl, msg) => Log(lvl, "  [UPnP] " + msg)))
            {
                var extIp = UPnPService.ExternalIp;
                // A private external address from the gateway means another NAT layer sits above
                // it. Such a mapping isn't advertised, because peers couldn't reach it from
                // outside.
                if (extIp != null && !UPnPService.IsPrivateIp(extIp))
                {
                    _upnpMapped = true;
                    _upnpEndpoint = extIp + ":" + _wgListenPort;
                    Log("success", "UPnP mapped: " + _upnpEndpoint);
                }
            }

            Log("info", "Connecting to server (" + _api.BaseUrl + ")...");
            try
            {
                // The health response says whether punch readiness can ride inside heartbeats. Any
                // failure here is rethrown with the server address in the message.
                var health = await _api.HealthCheckAsync();
                _heartbeatPunch = health.HeartbeatPunch;
                Log("info", $"Server OK — {health.ConnectedPeers} peer(s) online{(health.Cloud ? " (Cloudflare)" : "")}");
            }
            catch (Exception ex)
            {
                throw new Exception($"Cannot reach server at {_api.BaseUrl}. Check your server address in Settings. ({ex.Message})");
            }

            Log("info", "Registering with server...");
            var deviceName = Environment.MachineName;
            var natType = _isSymmetricNat ? "symmetric" : "cone";
            // A failed registration throws the server's message. A success supplies the tunnel IP
            // and may announce a relay URL.
            var reg = await _api.RegisterAsync(_clientId, _wg.PublicKey, publicIp,
                _stunEndpoint, deviceName, natType, _lanEndpoint);
            if (!reg.Success) throw new Exception(reg.Message);
            _assignedIp = reg.AssignedIp;
            ApplyRelayUrl(reg.RelayUrl);

            if (_upnpMapped && _upnpEndpoint != null)
            {
                // Reporting the UPnP endpoint is best-effort; a failure only means peers won't try
                // it.
                try { await _api.ReportUpnpAsync(_clientId, _upnpEndpoint); } catch { }
            }

            Log("info", "Checking WireGuard...");
            WireGuardBinaries.EnsureExtracted();

            // Set before StartTransportAsync, which returns early while offline.
            _isOnline = true;
            _transportRuntimeActive = false;
            _isP2PMode = false;

            await StartTransportAsync();

            Log("info", "Presence + play transport active — ready to play.");

            // The peer list only feeds the "online" event. A server without peer listing still
            // lets the session go on.
            var peers = new List<PeerInfo>();
            try
            {
                var peerList = await _api.GetPeersAsync(_clientId);
                peers = peerList.Peers ?? new List<PeerInfo>();
            }
            catch
            {
                Log("warn", "Server does not support peer listing. Update server.js on your VPS.");
            }

            try
            {
                var pinResp = await _api.GeneratePinAsync(_clientId);
                _myPin = pinResp.Pin;
                Log("info", "Your pairing PIN: " + _myPin);
            }
            catch
            {
                _myPin = "";
                Log("warn", "Server does not support PINs. Update server.js on your VPS.");
            }

            try
            {
                // Punch readiness with no target announces that this machine can take part in
                // direct upgrades.
                await _api.PunchReadyAsync(_clientId, _stunEndpoint, null);
                Log("info", "P2P capability is enabled.");
            }
            catch { }

            // Clears upgrade bookkeeping from any earlier session, so stale established or queued
            // peers don't block new attempts. StartPunchResponder opens a socket only when _wg
            // reports no active tunnel.
            _p2pEstablishedPeers.Clear();
            _p2pPeerConnections.Clear();
            _p2pUpgradeInProgress = false;
            _pendingReactivePeerId = null;
            _latestReactivePunchStun.Clear();
            _peerPunchFailures.Clear();
            _nextUpgradeAt.Clear();
            StartPunchResponder();

            // Disposing an earlier timer keeps a repeated GoOnlineAsync from running two heartbeat
            // loops.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new System.Threading.Timer(async _ => await HeartbeatTickAsync(),
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(HeartbeatIntervalSeconds));

            Emit("online", new
            {
                tunnelIp = _assignedIp,
                publicKey = _wg.PublicKey,
                deviceName,
                pin = _myPin,
                peers,
                connectionType = "presence",
                connected = true,
                transportActive = _transportRuntimeActive
            });
            Log("success", "You're online! Tunnel IP: " + _assignedIp);

            // ForceRelay is latched here. Changing the option later has no effect until the next
            // GoOnlineAsync.
            _forceRelay = Options.ForceRelay;
            if (_forceRelay)
            {
                Log("warn", "TEST MODE: ForceRelay is on — every friend stays on the relay (no P2P).");
                return;
            }

            Log("info", "Background P2P upgrade is running.");
        }
        catch (Exception ex)
        {
            _isOnline = false;
            Emit("error", new { message = FriendlyError(ex) });
        }
    }

    /// <summary>
    /// Marks the engine offline first, so heartbeats and upgrade loops stop starting new work. It
    /// then clears upgrade state, removes the UPnP mapping, stops the tunnel and tells the server,
    /// swallowing failures along the way.
    /// </summary>
    public async Task GoOfflineAsync()
    {
        try
        {
            _isOnline = false;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _p2pEstablishedPeers.Clear();
            _p2pPeerConnections.Clear();
            _p2pUpgradeInProgress = false;
            _pendingReactivePeerId = null;
            _latestReactivePunchStun.Clear();
            _peerPunchFailures.Clear();
            _nextUpgradeAt.Clear();
            StopPunchResponder();

            if (_upnpMapped)
            {
                try { await UPnPService.CleanupAsync(); } catch { }
                _upnpMapped = false;
                _upnpEndpoint = null;
            }

            await StopTransportAsync();

            // Telling the server is best-effort. Offline events still fire when it can't be
            // reached.
            try { await _api.OfflineAsync(_clientId); } catch { }

            _connectedPeerId = null;
            Emit("offline", new { });
            Log("info", "You're offline.");
        }
        catch (Exception ex)
        {
            Emit("error", new { message = FriendlyError(ex) });
        }
    }

    /// <summary>
    /// Writes a mesh config from the current direct and relay peers and starts the tunnel. It is a
    /// no-op while offline or when the transport already runs.
    /// </summary>
    private async Task StartTransportAsync()
    {
        if (_transportRuntimeActive || !_isOnline)
            return;

        Log("info", "Starting play transport...");
        // Falls back to the listen port, or to a fresh random one when none was chosen.
        if (_p2pListenPort <= 0)
            _p2pListenPort = _wgListenPort > 0 ? _wgListenPort : new Random().Next(40000, 50000);
        await _wg.WriteMeshConfigAsync(_assignedIp, _p2pListenPort, BuildMeshPeers());
        await _wg.StartTunnelAsync();
        _transportRuntimeActive = true;
        _isP2PMode = false;
        Log("success", $"Play transport active (port {_p2pListenPort}).");
    }

    /// <summary>
    /// Stops the tunnel when it is active or its service is installed. It then drops relay peers
    /// and traffic tracking, so the next sync starts from a fresh byte baseline.
    /// </summary>
    private async Task StopTransportAsync()
    {
        if (_wg.IsTunnelActive || _wg.IsTunnelServiceInstalled())
            await _wg.StopTunnelAsync();

        _transportRuntimeActive = false;
        _isP2PMode = false;
        _p2pVerified = false;
        _relayPeers.Clear();
        _directSince.Clear();
        _lastRx.Clear();
        _lastTotalBytes = -1;
        _tunnelBusy = false;
    }

    /// <summary>
    /// One presence cycle. It announces punch readiness, sends the heartbeat, emits peer updates,
    /// prunes departed direct peers, starts a mesh sync, caches friends, and then starts at most
    /// one kind of upgrade. A reverse setup comes first, then a reactive punch, then a scheduled
    /// attempt.
    /// </summary>
    private async Task HeartbeatTickAsync()
    {
        if (!_isOnline || string.IsNullOrWhiteSpace(_clientId))
            return;

        // If the previous tick is still awaiting, for example on a slow server, this tick returns
        // at once. The finally block always releases the flag.
        if (Interlocked.Exchange(ref _heartbeatRunning, 1) == 1)
            return;
        try
        {
        try
        {
            // With heartbeat punching, readiness travels inside the heartbeat. Without it, a
            // separate PunchReady call is made before every heartbeat.
            var punchInBeat = _transportRuntimeActive && _heartbeatPunch;
            if (_transportRuntimeActive && !_heartbeatPunch)
            {
                try { await _api.PunchReadyAsync(_clientId, _stunEndpoint, _activeUpgradeTargetId); } catch { }
            }

            HeartbeatResponse result;
            try
            {
                // A "Not registered" error triggers one re-registration and one retry. A second
                // failure falls through to the outer catch.
                result = await _api.HeartbeatAsync(_clientId, punchInBeat, _stunEndpoint, _activeUpgradeTargetId);
            }
            catch (Exception ex) when (ex.Message.Contains("Not registered", StringComparison.OrdinalIgnoreCase))
            {
                Log("warn", "Server forgot this PC — registering again...");
                await ReRegisterAsync();
                result = await _api.HeartbeatAsync(_clientId, punchInBeat, _stunEndpoint, _activeUpgradeTargetId);
            }
            // An unsuccessful heartbeat ends the tick without updates or upgrades.
            if (result.Success)
            {
                Emit("peersUpdated", new { peers = result.Peers });
                Emit("updateField", new { id = "heartbeatStatus", text = $"Live sync: {DateTime.Now:HH:mm:ss}" });
                // The gate keeps this from changing the peer sets while a mesh sync or tunnel
                // switch from an earlier tick is still working through them. As with the sync, a
                // busy gate skips it and the next heartbeat reconciles again.
                if (await _wgTransitionGate.WaitAsync(0))
                {
                    try { ReconcileP2PStateFromHeartbeat(result.Peers); }
                    finally { _wgTransitionGate.Release(); }
                }
                var peersSnapshot = result.Peers;
                // The sync runs in the background on the same list. It leaves at once if the gate
                // is taken or an upgrade is running.
                _ = Task.Run(() => SyncMeshAsync(peersSnapshot));

                // Persist the friends roster so friends can still be listed
                // when the server can't be reached.
                var friends = result.Peers?.Where(p => p.IsFriend).ToList();
                // An empty friend list doesn't overwrite an existing cache.
                if (friends?.Count > 0)
                {
                    SaveFriendsCache(friends.Select(p => new FriendInfo
                    {
                        ClientId = p.ClientId,
                        DeviceName = p.DeviceName,
                        AssignedIp = p.AssignedIp,
                        IsOnline = p.IsOnline,
                        LastSeen = p.LastSeen
                    }).ToList());
                }

                // A peer reported that it reached us directly, with its STUN endpoint and key. The
                // reverse upgrade starts, and the tick ends so no other upgrade is launched
                // alongside it.
                if (_transportRuntimeActive && !string.IsNullOrWhiteSpace(result.P2pEstablishedBy) &&
                    !_p2pEstablishedPeers.Contains(result.P2pEstablishedBy) && !_p2pUpgradeInProgress &&
                    !_forceRelay && !string.IsNullOrWhiteSpace(result.P2pEstablishedStun) &&
                    !string.IsNullOrWhiteSpace(result.P2pEstablishedKey))
                {
                    Log("info", $"[P2P] {result.P2pEstablishedBy} established P2P to us! Setting up reverse P2P...");
                    _ = Task.Run(async () => await DirectP2PUpgradeAsync(result.P2pEstablishedBy,
                        result.P2pEstablishedStun, result.P2pEstablishedKey, result.P2pEstablishedIp ?? ""));
                    return;
                }

                // A friend is punching us now. Its fresh STUN endpoint is stored even when the
                // attempt has to be queued, so the attempt that runs later dials the current
                // address.
                if (_transportRuntimeActive && !string.IsNullOrWhiteSpace(result.PendingPunchFrom) &&
                    !string.IsNullOrWhiteSpace(result.PendingPunchStun) &&
                    !_p2pEstablishedPeers.Contains(result.PendingPunchFrom) && !_forceRelay)
                {
                    _latestReactivePunchStun[result.PendingPunchFrom] = result.PendingPunchStun;

                    if (!_p2pUpgradeInProgress)
                    {
                        Log("info", $"[P2P] {result.PendingPunchFrom} is punching us! Punching back...");
                        _ = Task.Run(async () => await TryP2PUpgradeAsync(result.PendingPunchFrom, reactive: true));
                        return;
                    }

                    _pendingReactivePeerId = result.PendingPunchFrom;
                    Log("info", $"[P2P] {result.PendingPunchFrom} is punching us — queued (upgrade in progress)");
                    return;
                }

                // No signals this tick, so a routine upgrade pass runs. Its lock makes it a no-op
                // if another upgrade has just started.
                if (_transportRuntimeActive && !_forceRelay && !_p2pUpgradeInProgress)
                {
                    _ = Task.Run(async () => await TryP2PUpgradeAsync());
                }
            }
        }
        catch
        {
            // Any failure in the cycle shows a "delayed" status instead of stopping the timer.
            Emit("updateField", new { id = "heartbeatStatus", text = $"Live sync delayed: {DateTime.Now:HH:mm:ss}" });
        }
        }
        finally
        {
            Interlocked.Exchange(ref _heartbeatRunning, 0);
        }
    }

    /// <summary>
    /// Drops established direct peers that the heartbeat no longer lists as online friends,
    /// together with their punch and queue state. The tunnel isn't touched here; the next mesh sync
    /// removes those peers as extraneous.
    /// </summary>
    private void ReconcileP2PStateFromHeartbeat(List<PeerInfo>? peers)
    {
        // Nothing to prune when the list is empty or no peer is direct.
        if (peers == null || peers.Count == 0 || _p2pEstablishedPeers.Count == 0)
            return;

        var onlineFriendIds = peers
            .Where(p => p.IsFriend && p.IsOnline && !string.IsNullOrWhiteSpace(p.ClientId))
            .Select(p => p.ClientId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var offline = _p2pEstablishedPeers.Where(id => !onlineFriendIds.Contains(id)).ToList();
        if (offline.Count == 0)
            return;

        foreach (var key in offline)
        {
            _p2pEstablishedPeers.Remove(key);
            _p2pPeerConnections.Remove(key);
            _latestReactivePunchStun.TryRemove(key, out _);
            _peerPunchFailures.Remove(key);
            if (string.Equals(_pendingReactivePeerId, key, StringComparison.OrdinalIgnoreCase))
                _pendingReactivePeerId = null;
            if (string.Equals(_activeUpgradeTargetId, key, StringComparison.OrdinalIgnoreCase))
                _activeUpgradeTargetId = null;

            Log("info", $"[P2P] {key} went offline — reverting this peer to relay");
            Emit("peerDisconnected", new { peerId = key });
        }

        // With no direct peers left, the single-peer fields and the P2P mode flags go back to
        // their relay state.
        if (_p2pEstablishedPeers.Count == 0)
        {
            _isP2PMode = false;
            _p2pVerified = false;
            _peerPublicKey = null;
            _peerStunEndpoint = null;
            _peerTunnelIp = null;
        }
    }

    // Deterministic initiator for a pair: the machine name that sorts lower.
    // Both sides run the same check, so exactly one of them initiates.
    private bool IsP2PInitiator(string peerId)
        => string.CompareOrdinal(_clientId, peerId) < 0;

    /// <summary>
    /// Collects upgrade candidates in three passes and tries them one by one. The passes are: the
    /// priority peer, peers currently punching us, and peers this side initiates whose backoff has
    /// passed. Only one upgrade runs at a time. Each result updates the failure count and backoff,
    /// and a reactive punch queued meanwhile is replayed at the end.
    /// </summary>
    private async Task TryP2PUpgradeAsync(string? priorityPeerId = null, bool reactive = false)
    {
        // The check and the set are one step under the lock, so two threads can't both start.
        lock (_upgradeStartLock)
        {
            if (_p2pUpgradeInProgress || !_isOnline)
                return;
            _p2pUpgradeInProgress = true;
        }

        try
        {
            // Makes sure a listen port exists even if the transport never chose one.
            if (_p2pListenPort <= 0)
                _p2pListenPort = new Random().Next(40000, 50000);

            // Only while no tunnel is active is the listen port probed with a fresh STUN
            // discovery. The new endpoint replaces _stunEndpoint and is reported to the server.
            if (!_wg.IsTunnelActive)
            {
                UdpClient? stunSocket = null;
                try
                {
                    stunSocket = StunClient.CreateReusableSocket(_p2pListenPort);
                    // A priority attempt makes one STUN attempt to start sooner; a routine pass
                    // makes two.
                    var fastAttempts = priorityPeerId != null ? 1 : 2;
                    var freshStun = await StunClient.DiscoverWithRetryAsync(stunSocket, fastAttempts, 2500);
                    if (freshStun != null)
                    {
                        _stunEndpoint = $"{freshStun.Value.ip}:{freshStun.Value.port}";
                        try { await _api.ReportStunAsync(_clientId, _stunEndpoint); } catch { }
                    }
                }
                catch { }
                finally
                {
                    stunSocket?.Dispose();
                }
            }

            PunchAllResponse punchAll;
            try
            {
                // Announces our STUN, UPnP and LAN endpoints and gets the friends to try. Any
                // failure ends the pass quietly, and the finally block still resets the flags.
                punchAll = await _api.PunchAllFriendsAsync(
                    _clientId,
                    _stunEndpoint,
                    _upnpEndpoint,
                    _lanEndpoint);
            }
            catch { return; }

            if (!punchAll.Success || punchAll.Targets.Count == 0)
                return;

            var candidates = new List<PunchTarget>();

            // A priority peer goes first. For a reactive request it must pass
            // ReactiveAttemptAllowed, and it must be among the targets and not yet direct.
            if (priorityPeerId != null)
            {
                if (!reactive || ReactiveAttemptAllowed(priorityPeerId))
                {
                    var priority = punchAll.Targets.FirstOrDefault(t => t.ClientId == priorityPeerId);
                    if (priority != null && !_p2pEstablishedPeers.Contains(priority.ClientId))
                    {
                        ApplyReactiveStun(priority);
                        candidates.Add(priority);
                        if (reactive)
                            _lastReactiveAt[priority.ClientId] = DateTime.UtcNow;
                    }
                }
            }

            // Peers already punching us are added when this side doesn't initiate for them and
            // their reactive spacing allows it. Each use is timestamped.
            foreach (var target in punchAll.TargetingMe)
            {
                if (_p2pEstablishedPeers.Contains(target.ClientId))
                    continue;
                if (candidates.Any(c => c.ClientId == target.ClientId))
                    continue;
                if (!ReactiveAttemptAllowed(target.ClientId))
                    continue;

                ApplyReactiveStun(target);
                candidates.Add(target);
                _lastReactiveAt[target.ClientId] = DateTime.UtcNow;
            }

            // Scheduled retry backoff: once a peer has failed at least once it only
            // gets retried when its backoff deadline has passed.
            foreach (var target in punchAll.Targets)
            {
                // Backoff applies only to this scheduled pass. For example, after two failures a
                // peer is skipped for sixty seconds.
                if (_nextUpgradeAt.TryGetValue(target.ClientId, out var due) && DateTime.UtcNow < due)
                    continue;

                // Only the initiator of a pair schedules attempts on its own, and only for peers
                // the server marks ready. This keeps both sides from punching at once unprompted.
                if (IsP2PInitiator(target.ClientId) && target.IsReady &&
                    !_p2pEstablishedPeers.Contains(target.ClientId) &&
                    !candidates.Any(c => c.ClientId == target.ClientId))
                {
                    ApplyReactiveStun(target);
                    candidates.Add(target);
                }
            }

            if (candidates.Count == 0) return;

            foreach (var target in candidates)
            {
                // Going offline or switching on force-relay stops the remaining candidates.
                if (!_isOnline || _forceRelay) break;

                _activeUpgradeTargetId = target.ClientId;
                var success = await TryP2PWithPeerAsync(target);
                _activeUpgradeTargetId = null;

                // A null result means the attempt was deferred (the other side switches, or a
                // stream is running). It changes neither the failure count nor the backoff.
                if (success == true)
                {
                    _peerPunchFailures.Remove(target.ClientId);
                    _nextUpgradeAt.Remove(target.ClientId);
                    Log("success", $"[P2P] {target.ClientId} upgraded to P2P! Total P2P peers: {_p2pEstablishedPeers.Count}");
                }
                else if (success == false)
                {
                    // One more consecutive failure; a success removes the count.
                    var failures = (_peerPunchFailures.TryGetValue(target.ClientId, out var prev) ? prev : 0) + 1;
                    _peerPunchFailures[target.ClientId] = failures;

                    // Backoff: 30s, 60s, 120s, 240s, capped at 5 min.
                    var delaySeconds = (int)Math.Min(300, 30 * Math.Pow(2, Math.Min(failures - 1, 4)));
                    // The delay is 30 × 2^(failures−1) seconds with the exponent capped at 4, then
                    // capped at 300. For example, 1 failure gives 30 s, 3 give 120 s, and 5 or
                    // more give 480 s, capped to 300 s.
                    _nextUpgradeAt[target.ClientId] = DateTime.UtcNow.AddSeconds(delaySeconds);

                    Log("info", $"[P2P] {target.ClientId} stays on the relay — next direct try in {delaySeconds}s");
                    NotifyLimitedNetwork(target.ClientId);
                }

                // Waits 600 ms between candidates but not after the last one. Candidate ids are
                // unique, so IndexOf finds this entry.
                if (candidates.IndexOf(target) < candidates.Count - 1)
                    await Task.Delay(600);
            }
        }
        finally
        {
            // Clearing the flag first lets the queued reactive punch start its own pass. That pass
            // runs in a new task, so the finally block doesn't wait for it.
            _activeUpgradeTargetId = null;
            _p2pUpgradeInProgress = false;

            var pendingPeer = _pendingReactivePeerId;
            _pendingReactivePeerId = null;
            if (!string.IsNullOrWhiteSpace(pendingPeer) && _isOnline && !_forceRelay &&
                !_p2pEstablishedPeers.Contains(pendingPeer))
            {
                Log("info", $"[P2P] Processing queued reactive punch for {pendingPeer}...");
                _ = Task.Run(async () => await TryP2PUpgradeAsync(pendingPeer, reactive: true));
            }
        }

        // Replaces a target's STUN endpoint with the fresher one a punch signal carried, when one
        // is stored.
        void ApplyReactiveStun(PunchTarget peer)
        {
            if (string.IsNullOrWhiteSpace(peer.ClientId))
                return;
            if (_latestReactivePunchStun.TryGetValue(peer.ClientId, out var stun) &&
                !string.IsNullOrWhiteSpace(stun))
            {
                peer.StunEndpoint = stun;
            }
        }

        // Reactive attempts belong to the non-initiator of a pair. They must be at least fifteen
        // seconds apart, and may run up to twenty seconds before the backoff deadline. For
        // example, a deadline fifty seconds away refuses the attempt, and one fifteen seconds away
        // allows it.
        bool ReactiveAttemptAllowed(string peerId)
        {
            if (IsP2PInitiator(peerId))
                return false;
            if (_lastReactiveAt.TryGetValue(peerId, out var lastReactive) &&
                (DateTime.UtcNow - lastReactive).TotalSeconds < ReactiveMinIntervalSeconds)
                return false;
            if (_nextUpgradeAt.TryGetValue(peerId, out var nextAt) && DateTime.UtcNow < nextAt.AddSeconds(-20))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Returns true when a direct path is verified, false when it failed, and null when the attempt
    /// is deferred. Endpoints are tried in order: same-router LAN, the peer's UPnP endpoint, our
    /// UPnP mapping with the peer's STUN endpoint, and finally hole punching. A found endpoint is
    /// switched live when a tunnel runs; otherwise the tunnel is restarted with it.
    /// </summary>
    private async Task<bool?> TryP2PWithPeerAsync(PunchTarget target)
    {
        Log("info", $"[P2P] Attempting upgrade with {target.ClientId}...");

        // A fresher STUN endpoint from a punch signal wins over the one the server listed.
        if (_latestReactivePunchStun.TryGetValue(target.ClientId, out var reactiveStun) &&
            !string.IsNullOrWhiteSpace(reactiveStun))
        {
            target.StunEndpoint = reactiveStun;
        }

        string? peerEndpoint = null;
        // Starts as the tunnel's port. A many-socket punch hit replaces it with the local port
        // that got through.
        int listenPort = _p2pListenPort;

        // Same public IP as this peer, and that IP is a public one: the peer
        // sits behind the same router, so connect over its LAN endpoint.
        if (peerEndpoint == null && !string.IsNullOrWhiteSpace(target.LocalEndpoint) &&
            !string.IsNullOrWhiteSpace(target.PublicIp) &&
            !string.IsNullOrWhiteSpace(_publicIp) &&
            string.Equals(target.PublicIp, _publicIp, StringComparison.Ordinal) &&
            !UPnPService.IsPrivateIp(_publicIp))
        {
            Log("info", $"[P2P] Same network as {target.ClientId} (shared IP " +
                        $"{_publicIp}) — connecting directly over LAN: " +
                        target.LocalEndpoint);
            // The LAN endpoint is used without punching. The shared public IP is taken as proof
            // both machines sit behind the same router.
            peerEndpoint = target.LocalEndpoint;
        }

        // Because this is an if/else-if pair, our own UPnP mapping is used only when the peer
        // advertised no UPnP endpoint at all. A private peer UPnP endpoint is logged and skipped,
        // leaving the punch path.
        if (peerEndpoint == null && !string.IsNullOrWhiteSpace(target.UpnpEndpoint))
        {
            if (UPnPService.IsPrivateIp(target.UpnpEndpoint.Split(':')[0]))
            {
                Log("warn", $"[P2P] Peer UPnP endpoint {target.UpnpEndpoint} is a private IP — skipping");
            }
            else
            {
                Log("info", $"[P2P] Peer has UPnP: {target.UpnpEndpoint} — direct connect!");
                peerEndpoint = target.UpnpEndpoint;
            }
        }
        else if (peerEndpoint == null && _upnpMapped && !string.IsNullOrWhiteSpace(_upnpEndpoint) &&
                 !string.IsNullOrWhiteSpace(target.StunEndpoint) &&
                 !UPnPService.IsPrivateIp(target.StunEndpoint.Split(':')[0]))
        {
            Log("info", "[P2P] We have UPnP — peer can connect directly");
            peerEndpoint = target.StunEndpoint;
        }

        // With a live tunnel, a known direct endpoint is switched in place by
        // the initiator; the other side follows the peer.
        if (peerEndpoint != null && _wg.IsTunnelActive)
        {
            // For a known endpoint on a live tunnel, only the initiator switches. The other side
            // returns null and waits for the peer's report, which arrives as a reverse upgrade.
            if (!IsP2PInitiator(target.ClientId))
            {
                Log("info", $"[P2P] {target.ClientId} switches to direct from its side — following it");
                return null;
            }
            return await LiveSwitchToDirectAsync(target, peerEndpoint);
        }

        // Punching needs the tunnel paused. During a busy stream the attempt is pushed back sixty
        // seconds without counting as a failure.
        if (peerEndpoint == null && _tunnelBusy && _wg.IsTunnelActive)
        {
            Log("info", $"[P2P] Stream running — direct try with {target.ClientId} postponed (staying on relay)");
            _nextUpgradeAt[target.ClientId] = DateTime.UtcNow.AddSeconds(60);
            return null;
        }

        if (peerEndpoint == null && !string.IsNullOrWhiteSpace(target.StunEndpoint))
        {
            var parts = target.StunEndpoint.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var peerPort))
                return false;

            var peerIp = parts[0];
            var tunnelWasPaused = false;

            // The responder and the punch socket use the same listen port. The responder is closed
            // for the punch phase and reopened only on the resume path.
            StopPunchResponder();

            try
            {
                // The tunnel is paused under the gate so the punch socket can use its port.
                // tunnelWasPaused records that the relay must be restored if punching fails.
                if (_wg.IsTunnelServiceInstalled())
                {
                    Log("info", "[P2P] Pausing tunnel for punch phase...");
                    await _wgTransitionGate.WaitAsync();
                    try
                    {
                        await _wg.StopTunnelAsync();
                        tunnelWasPaused = true;
                    }
                    finally
                    {
                        _wgTransitionGate.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                Log("warn", $"[P2P] Failed to pause relay: {ex.Message}");
            }

            UdpClient? punchSocket = null;

            try
            {
                // Punch from the same stable port the tunnel listens on, so the
                // NAT mapping stays consistent for the handshake.
                punchSocket = StunClient.CreateReusableSocket(listenPort);
                // One fresh STUN query from the punch socket captures the mapping this socket
                // actually has. It is reported and becomes _stunEndpoint before readiness is
                // announced.
                var punchStunRefresh = await StunClient.DiscoverWithRetryAsync(punchSocket, 1, 2500);
                if (punchStunRefresh.HasValue)
                {
                    var refreshed = $"{punchStunRefresh.Value.ip}:{punchStunRefresh.Value.port}";
                    try
                    {
                        await _api.ReportStunAsync(_clientId, refreshed);
                    }
                    catch { }
                    _stunEndpoint = refreshed;
                }

                try
                {
                    // Tells the server which peer this side is punching, so that peer can punch
                    // back at the same time.
                    await _api.PunchReadyAsync(_clientId, _stunEndpoint, target.ClientId);
                }
                catch { }

                var targetSymmetric = string.Equals(target.NatType, "symmetric",
                    StringComparison.OrdinalIgnoreCase);

                var punchSuccess = false;

                var failures = _peerPunchFailures.TryGetValue(target.ClientId, out var pastFailures)
                    ? pastFailures
                    : 0;

                var hasReactiveStun = _latestReactivePunchStun.ContainsKey(target.ClientId);
                // Delay before punching. It is 300 ms for a first reactive try, 150 ms for a
                // reactive retry, and 600 ms without a reactive signal.
                var punchReadyDelayMs = hasReactiveStun
                    ? (failures > 0 ? RetryPunchReadyDelayMs : ReactivePunchReadyDelayMs)
                    : 600;
                await Task.Delay(punchReadyDelayMs);

                // A short, dense burst is tried first when the peer signalled a punch or has
                // failed before. It lasts 1800 ms at 35 ms intervals, about 51 packets.
                if (hasReactiveStun || failures > 0)
                {
                    Log("info", $"[P2P] Quick burst → {peerIp}:{peerPort} ({(hasReactiveStun ? "reactive" : "retry")})");
                    punchSuccess = await HolePunchService.PunchAsync(punchSocket, peerIp, peerPort,
                        durationMs: 1800, intervalMs: 35,
                        log: (lvl, msg) => Log(lvl, "  [burst] " + msg));
                }

                // For a non-symmetric target, the standard punch runs with 3 retries on a first
                // attempt and 2 after earlier failures.
                if (!punchSuccess && !targetSymmetric)
                {
                    var punchCount = failures == 0 ? 3 : 2;
                    Log("info", $"[P2P] Standard punch → {peerIp}:{peerPort}");
                    punchSuccess = await HolePunchService.PunchWithRetriesAsync(punchSocket, peerIp, peerPort, punchCount,
                        log: (lvl, msg) => Log(lvl, "  [punch] " + msg));
                }

                // When our NAT's ports looked predictable, 20 predicted ports from _natInfo are
                // sent to the peer's IP for up to ten seconds. A hit port replaces peerPort.
                if (!punchSuccess && _natInfo != null && _natInfo.IsPortPredictable)
                {
                    var predicted = _natInfo.PredictNextPorts(20);
                    if (predicted.Count > 0)
                    {
                        Log("info", $"[P2P] Predicted port punch ({predicted.Count} ports, delta={_natInfo.AverageDelta})");
                        var (predSuccess, hitPort) = await HolePunchService.PunchMultiPortAsync(
                            punchSocket, peerIp, predicted,
                            durationMs: 10000, intervalMs: 30,
                            log: (lvl, msg) => Log(lvl, "  [predict] " + msg));
                        if (predSuccess && hitPort.HasValue)
                        {
                            punchSuccess = true;
                            peerPort = hitPort.Value;
                            Log("success", $"[P2P] Predicted port hit: {peerPort}");
                        }
                    }
                }

                // A symmetric target that nothing has reached yet still gets two plain punch
                // rounds.
                if (!punchSuccess && targetSymmetric)
                {
                    Log("info", "[P2P] Attempting punch despite symmetric NAT...");
                    punchSuccess = await HolePunchService.PunchWithRetriesAsync(punchSocket, peerIp, peerPort, 2,
                        log: (lvl, msg) => Log(lvl, "  [sym-punch] " + msg));
                }

                // The punch socket is released before the many-socket punch, which opens its own
                // sockets.
                punchSocket.Dispose();
                punchSocket = null;

                // The 256-socket punch runs only when our NAT or the target's is symmetric, or
                // after at least two earlier failures.
                if (!punchSuccess && (_isSymmetricNat || targetSymmetric || failures >= 2))
                {
                    var escalateReason = failures >= 2 ? $"escalating after {failures} failures" : "symmetric NAT";
                    Log("info", $"[P2P] Birthday attack (256 sockets — {escalateReason})...");
                    var birthdayResult = await HolePunchService.BirthdayPunchAsync(
                        peerIp, peerPort, socketCount: 256, durationMs: 12000,
                        log: (lvl, msg) => Log(lvl, "  [birthday] " + msg));

                    if (birthdayResult.HasValue)
                    {
                        punchSuccess = true;
                        // A hit comes from one of the new sockets, so the tunnel must listen on
                        // that local port. It is passed on to UpgradeToHybridConfigAsync.
                        listenPort = birthdayResult.Value.localPort;
                        peerPort = birthdayResult.Value.remotePort;
                        Log("success", $"[P2P] Birthday hit! Local:{listenPort} Remote:{peerPort}");
                    }
                }

                if (punchSuccess)
                {
                    peerEndpoint = $"{peerIp}:{peerPort}";
                }
                else
                {
                    Log("info", $"[P2P] No response from {target.ClientId} (will retry next cycle)");
                }
            }
            catch (Exception ex)
            {
                Log("warn", $"[P2P] Punch error: {ex.Message}");
                punchSocket?.Dispose();
            }

            // Only a failed punch restores the paused tunnel here. A found endpoint leaves the
            // restart to UpgradeToHybridConfigAsync.
            if (peerEndpoint == null && tunnelWasPaused)
            {
                await _wgTransitionGate.WaitAsync();
                try
                {
                    try
                    {
                        Log("info", "[P2P] Resuming tunnel (relay + direct friends)...");
                        // The config is rebuilt from the current peer sets, so other direct
                        // friends keep their paths after the pause.
                        await _wg.WriteMeshConfigAsync(_assignedIp, _p2pListenPort, BuildMeshPeers());
                        await _wg.StartTunnelAsync();
                    }
                    catch (Exception ex)
                    {
                        Log("warn", $"[P2P] Failed to resume relay: {ex.Message}");
                    }
                }
                finally
                {
                    _wgTransitionGate.Release();
                }
                StartPunchResponder();
            }
        }

        // No endpoint from any method counts as a failure for backoff.
        if (string.IsNullOrWhiteSpace(peerEndpoint))
            return false;

        return await UpgradeToHybridConfigAsync(target, peerEndpoint, listenPort);
    }

    /// <summary>
    /// Restarts the whole tunnel with the new direct entry while holding the gate throughout. It
    /// then verifies the path, and on failure rolls back the entry and the listen port and restarts
    /// on the relay.
    /// </summary>
    private async Task<bool> UpgradeToHybridConfigAsync(PunchTarget target, string peerEndpoint, int listenPort)
    {
        await _wgTransitionGate.WaitAsync();
        var previousPort = _p2pListenPort;
        try
        {
            Log("info", $"[P2P] Restarting tunnel with {target.ClientId} direct ({peerEndpoint})...");

            StopPunchResponder();
            try { await _wg.StopTunnelAsync(); } catch { }

            string? relayEp = null;
            // The relay endpoint is noted so verification can reject a handshake that still
            // arrives through the relay.
            if (_relayPeers.TryGetValue(target.ClientId, out var rp))
                relayEp = rp.Endpoint;

            _p2pPeerConnections[target.ClientId] = (target.PublicKey, peerEndpoint, target.AssignedIp);
            // The new listen port, which may come from a many-socket punch hit, is written into
            // the config.
            _p2pListenPort = listenPort;

            await _wg.WriteMeshConfigAsync(_assignedIp, _p2pListenPort, BuildMeshPeers());
            await _wg.StartTunnelAsync();

            // Without a tunnel IP there is nothing to ping, so the attempt falls through to
            // rollback.
            if (!string.IsNullOrWhiteSpace(target.AssignedIp))
            {
                Log("info", $"[P2P] Verifying connection to {target.AssignedIp}...");
                var (verified, latency) = await VerifyConnectionAsync(target.AssignedIp, target.PublicKey, relayEp);
                if (verified)
                {
                    MarkPeerDirect(target.ClientId, target.PublicKey, peerEndpoint, target.AssignedIp, latency);
                    Log("success", $"[P2P] UPGRADED! Direct to {target.ClientId} ({latency}ms)");
                    try
                    {
                        // The report lets the server tell the peer, whose next heartbeat then
                        // starts its reverse upgrade.
                        await _api.ReportP2PAsync(_clientId, target.ClientId,
                            _stunEndpoint ?? "", _wg.PublicKey!, _assignedIp);
                        Log("info", "[P2P] Reported success to server for reverse P2P setup");
                    }
                    catch { }
                    return true;
                }
            }

            Log("warn", $"[P2P] Verification failed for {target.ClientId}, back to relay...");
            _p2pPeerConnections.Remove(target.ClientId);
            // Rollback restores the port the tunnel used before this attempt, so it matches the
            // mapping peers already know.
            _p2pListenPort = previousPort;

            try { await _wg.StopTunnelAsync(); } catch { }
            await _wg.WriteMeshConfigAsync(_assignedIp, _p2pListenPort, BuildMeshPeers());
            await _wg.StartTunnelAsync();
            Log("info", "[P2P] Tunnel restored. Will retry later.");

            return false;
        }
        catch (Exception ex)
        {
            // On an error the entry and port are rolled back. The tunnel is restarted only when it
            // is neither running nor installed.
            Log("warn", $"[P2P] Upgrade error: {ex.Message}");
            _p2pPeerConnections.Remove(target.ClientId);
            _p2pListenPort = previousPort;
            try
            {
                if (!_wg.IsTunnelActive && !_wg.IsTunnelServiceInstalled())
                {
                    await _wg.WriteMeshConfigAsync(_assignedIp, _p2pListenPort, BuildMeshPeers());
                    await _wg.StartTunnelAsync();
                }
            }
            catch { }
            return false;
        }
        finally
        {
            _wgTransitionGate.Release();
        }
    }

    /// <summary>
    /// Switches our side to direct after a peer reported reaching us. It is skipped when offline,
    /// in force-relay mode, already direct, or when tried for this peer within sixty seconds. The
    /// shared upgrade flag keeps it from overlapping a punch pass.
    /// </summary>
    private async Task DirectP2PUpgradeAsync(string peerId,
        string peerStunEndpoint, string peerPublicKey, string peerAssignedIp)
    {
        if (_p2pUpgradeInProgress || !_isOnline || _forceRelay)
            return;

        if (_p2pEstablishedPeers.Contains(peerId))
            return;
        if (_lastDirectReportAt.TryGetValue(peerId, out var lastReport) &&
            (DateTime.UtcNow - lastReport).TotalSeconds < 60)
            return;
        // The timestamp is recorded before any later check can abort, so even an aborted attempt
        // waits a minute.
        _lastDirectReportAt[peerId] = DateTime.UtcNow;

        lock (_upgradeStartLock)
        {
            if (_p2pUpgradeInProgress)
                return;
            _p2pUpgradeInProgress = true;
        }
        _activeUpgradeTargetId = peerId;
        try
        {
            // The reported endpoint is one of our own addresses: nothing to dial.
            if (string.Equals(peerStunEndpoint, _lanEndpoint, StringComparison.Ordinal) ||
                string.Equals(peerStunEndpoint, _stunEndpoint, StringComparison.Ordinal))
            {
                Log("info", $"[P2P] {peerId} reported our own address — waiting for its packets instead");
                return;
            }

            Log("info", $"[P2P] {peerId} reached us directly — switching our side (endpoint: {peerStunEndpoint})");

            var target = new PunchTarget
            {
                ClientId = peerId,
                PublicKey = peerPublicKey,
                AssignedIp = peerAssignedIp,
                StunEndpoint = peerStunEndpoint
            };
            // The switch keeps the tunnel running and falls back to the relay entry when
            // verification fails.
            if (!await LiveSwitchToDirectAsync(target, peerStunEndpoint))
                Log("warn", $"[P2P] Reverse P2P to {peerId} didn't verify — staying on relay");
        }
        finally
        {
            _activeUpgradeTargetId = null;
            _p2pUpgradeInProgress = false;
        }
    }

    /// <summary>
    /// Start from the embedded constants. EnsureServerLocatedAsync replaces the address, and
    /// EnsureConfigured rebuilds it from the located or configured server.
    /// </summary>
    private string _apiToken = EmbeddedApiToken;
    private string _vpsAddress = EmbeddedVpsAddress;
    private const string EmbeddedVpsAddress = "https://p2p-relay.example";
    private const string EmbeddedApiToken = "YOUR_API_TOKEN";

    /// <summary>
    /// Anonymous payloads are serialized to a JSON object; a payload that isn't an object becomes
    /// an empty one. Serialization and handler exceptions are swallowed, so events never break
    /// engine logic.
    /// </summary>
    private void Emit(string type, object data)
    {
        try
        {
            var node = JsonSerializer.SerializeToNode(data) as JsonObject ?? new JsonObject();
            Event?.Invoke(type, node);
        }
        catch { }
    }

    private void Log(string level, string message)
    {
        // Empty messages are dropped. Everything else goes to the log service before the
        // listeners.
        if (string.IsNullOrEmpty(message)) return;
        // Always write to the log file as well as to the listeners.
        _log.Log(level, message);
        try { LogLine?.Invoke(level, message); } catch { }
    }

    private void Notify(string title, string text, bool warning = false)
    {
        try { Notification?.Invoke(title, text, warning); } catch { }
    }

    /// <summary>
    /// HashSet.Add returns false for a peer already notified, so each peer gets one notice until it
    /// goes direct again.
    /// </summary>
    private void NotifyLimitedNetwork(string peerId)
    {
        if (string.IsNullOrWhiteSpace(peerId))
            return;
        if (!_relayNotifiedPeers.Add(peerId))
            return;

        Notify("Limited network", $"{peerId} can't connect directly right now — playing through the relay, still trying for a direct connection…", warning: true);
    }

    /// <summary>
    /// Only peers previously told about the limited network get the "direct connection" notice.
    /// </summary>
    private void NotifyDirectConnection(string peerId, long? latency = null)
    {
        if (string.IsNullOrWhiteSpace(peerId))
            return;
        if (_relayNotifiedPeers.Remove(peerId))
        {
            Notify("Direct connection", $"{peerId} is now on a direct, fast connection.");
        }
    }

    private void EnsureConfigured()
    {
        // Prefers the located server. Otherwise the configured address is normalized with
        // ServerLocator.ToBaseUrl.
        _vpsAddress = _serverBaseUrl ?? ServerLocator.ToBaseUrl(ConfiguredServerAddress());
        _apiToken = EmbeddedApiToken;
    }

    /// <summary>
    /// While no tunnel holds the listen port, every datagram arriving there gets a fixed reply sent
    /// back. A peer punching this port therefore gets an answer. Any earlier responder is stopped
    /// first, so only one socket and loop exist.
    /// </summary>
    private void StartPunchResponder()
    {
        StopPunchResponder();

        if (_wg.IsTunnelActive)
        {
            return;
        }

        try
        {
            _punchResponder = StunClient.CreateReusableSocket(_p2pListenPort);
            _punchResponderCts = new CancellationTokenSource();
            var ct = _punchResponderCts.Token;
            var magic = new byte[] { 0x4D, 0x4C, 0x50, 0x32, 0x50 };

            // The loop ends on cancellation. Other errors, such as receiving on a disposed socket,
            // pause 50 ms and loop again until the token is cancelled.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var recv = await _punchResponder.ReceiveAsync(ct);
                        // Any non-empty datagram is answered, whatever its content.
                        if (recv.Buffer.Length >= 1)
                        {
                            try { await _punchResponder.SendAsync(magic, recv.RemoteEndPoint!, ct); }
                            catch { }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch { await Task.Delay(50); }
                }
            });
            Log("info", $"Punch responder active on port {_p2pListenPort}");
        }
        catch (Exception ex)
        {
            Log("warn", "Punch responder failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels before disposing, so the loop's receive ends with cancellation. Both fields are
    /// nulled so a later start doesn't touch old objects.
    /// </summary>
    private void StopPunchResponder()
    {
        try { _punchResponderCts?.Cancel(); } catch { }
        try { _punchResponder?.Dispose(); } catch { }
        _punchResponder = null;
        _punchResponderCts = null;
    }

    /// <summary>
    /// Confirms a path in one of two modes. Without a key, a recent handshake or a successful ping
    /// is enough, over 4 checks. With a key, the peer's handshake must be under 180 s, its received
    /// bytes must have grown, and its endpoint must differ from the relay's, over 10 checks 1200 ms
    /// apart.
    /// </summary>
    private async Task<(bool ok, long latencyMs)> VerifyConnectionAsync(
        string peerTunnelIp, string? peerPublicKey = null, string? notEndpoint = null)
    {
        Log("info", "  Waiting for WireGuard handshake...");

        // Confirmation for a known peer: a fresh handshake, received bytes
        // growing, and an endpoint that is not the relay's.
        long startRx = -1;
        // Records the peer's received-byte count before waiting, so growth can be measured.
        if (peerPublicKey != null)
        {
            var status0 = await _wg.GetPeerStatusAsync();
            if (status0.TryGetValue(peerPublicKey, out var st0))
                startRx = st0.RxBytes;
        }

        // Gives the tunnel a second to handshake before the first check.
        await Task.Delay(1000);

        var checks = peerPublicKey == null ? 4 : 10;
        for (int i = 1; i <= checks; i++)
        {
            long latency = -1;
            try
            {
                using var ping = new Ping();
                // A successful ping supplies the latency reported on success. Without one, 0 is
                // reported.
                var reply = await ping.SendPingAsync(peerTunnelIp, PingProbeTimeoutMs);
                if (reply.Status == IPStatus.Success)
                    latency = reply.RoundtripTime;
            }
            catch { }

            try
            {
                if (peerPublicKey == null)
                {
                    // In keyless mode any handshake younger than sixty seconds counts, even if the
                    // ping failed.
                    var age = await _wg.GetLatestHandshakeSecondsAsync();
                    if (age >= 0 && age < 60)
                        return (true, Math.Max(latency, 0));
                    if (latency >= 0)
                        return (true, latency);
                    Log("warn", $"  Check {i}/{checks}: no handshake/ping yet");
                }
                else
                {
                    var status = await _wg.GetPeerStatusAsync();
                    if (status.TryGetValue(peerPublicKey, out var st))
                    {
                        // Handshake age in seconds, or -1 when the peer has never handshaken.
                        var hsAge = st.LatestHandshakeUnix > 0
                            ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - st.LatestHandshakeUnix
                            : -1;
                        var stillOnRelay = notEndpoint != null &&
                            string.Equals(st.Endpoint, notEndpoint, StringComparison.Ordinal);
                        // For example, with a baseline of 5000 bytes, 5200 now, a handshake 20 s
                        // ago and an endpoint other than the relay's, the check passes. A missing
                        // baseline counts as 0.
                        if (hsAge >= 0 && hsAge < 180 && st.RxBytes > Math.Max(startRx, 0) && !stillOnRelay)
                        {
                            Log("success", $"  WG handshake confirmed ({hsAge}s ago, endpoint {st.Endpoint})");
                            return (true, Math.Max(latency, 0));
                        }
                        Log("info", $"  Check {i}/{checks}: endpoint={st.Endpoint}, handshake={(hsAge >= 0 ? $"{hsAge}s ago" : "none")}{(stillOnRelay ? " (still via relay)" : "")}");
                    }
                }
            }
            catch (Exception ex) { Log("warn", $"  Check {i}: {ex.Message}"); }

            if (i < checks) await Task.Delay(PingProbeTimeoutMs);
        }
        // All checks used up without confirmation.
        return (false, -1);
    }

    /// <summary>
    /// Merges the peer sets for a tunnel config. Direct entries come first, relay entries only for
    /// ids without a direct one, and each public key appears once.
    /// </summary>
    private List<(string PublicKey, string Endpoint, string AssignedIp)>
        BuildMeshPeers()
    {
        var list = new List<(string, string, string)>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kw in _p2pPeerConnections)
        {
            var p = kw.Value;
            if (seenKeys.Add(p.PublicKey))
                list.Add((p.PublicKey, p.Endpoint, p.AssignedIp));
        }
        foreach (var kw in _relayPeers)
        {
            if (_p2pPeerConnections.ContainsKey(kw.Key)) continue;
            var p = kw.Value;
            if (seenKeys.Add(p.PublicKey))
                list.Add((p.PublicKey, p.Endpoint, p.AssignedIp));
        }
        return list;
    }

    /// <summary>
    /// Returns "host:port" of the relay slot for one peer, or null while the relay is in backoff or
    /// unavailable. A ticket sends the request to a separate relay. A relay sharing our public IP
    /// is reached at its LAN address.
    /// </summary>
    private async Task<string?> GetRelayEndpointAsync(string peerId)
    {
        if (_serverBaseUrl == null) return null;
        try
        {
            // Back off after a dead relay instead of retrying every sync cycle.
            if (DateTime.UtcNow < _relayDownUntil) return null;

            // The server may hand out a ticket for a separate relay.
            var session = await _api.RelaySessionAsync(_clientId, peerId);
            // Without a ticket, the relay is the announced relay URL, or the server itself.
            var relayBase = _relayBaseUrl ?? _serverBaseUrl;
            var port = session.Port;
            // A ticket plus a relay URL means the slot must be claimed from that relay with
            // _relayApi, whose reply supplies the port.
            if (session.Success && !string.IsNullOrEmpty(session.Ticket) && !string.IsNullOrEmpty(session.RelayUrl))
            {
                relayBase = ApplyRelayUrl(session.RelayUrl);
                _relayApi.Configure(relayBase, _apiToken);

                RelaySessionResponse relaySession;
                try
                {
                    relaySession = await _relayApi.RelaySessionWithTicketAsync(_clientId, peerId, session.Ticket);
                }
                catch (Exception ex)
                {
                    // Only an unreachable ticketed relay starts the thirty-second backoff. Other
                    // failures are retried on the next sync.
                    _relayDownUntil = DateTime.UtcNow.AddSeconds(30);
                    LogRelayProblem("relay-down", $"[relay] Relay PC not reachable ({ex.Message}) — friends connect P2P only; retrying the relay in 30 s");
                    return null;
                }

                session = relaySession;
                port = relaySession.Port;
            }

            // A failed session or a non-positive port leaves the peer without a relay endpoint.
            if (!session.Success || port <= 0)
            {
                LogRelayProblem(peerId, $"[relay] No relay for {peerId}: {session.Message}");
                return null;
            }

            // Resolves the relay's host to an IPv4 address. Without one, no endpoint is returned.
            var host = await ServerLocator.ResolveHostIPv4Async(relayBase);
            if (host == null) return null;

            // The relay shares our public IP: it's on this network, so reach
            // it over the LAN instead of through the router.
            if (host == _publicIp)
            {
                // The LAN search runs once and is cached until the relay URL or server changes. If
                // it fails, the public address is kept.
                if (_relayLanHost == null)
                    _relayLanHost = await FindRelayLanHostAsync(relayBase);
                if (_relayLanHost != null) host = _relayLanHost;
                else LogRelayProblem("lan", "[relay] Relay PC is on this network but didn't answer the LAN search — using its public address");
            }

            return $"{host}:{port}";
        }
        catch (Exception ex)
        {
            LogRelayProblem(peerId, $"[relay] Relay request for {peerId} failed: {ex.Message}");
            return null;
        }
    }

    // Ask the relay for its LAN addresses, then fall back to a LAN search.
    private async Task<string?> FindRelayLanHostAsync(string relayBase)
    {
        try
        {
            // The relay's own health response lists its LAN addresses. One in our /24 is
            // preferred, then the first listed.
            _relayApi.Configure(relayBase, _apiToken);

            var health = await _relayApi.HealthCheckAsync();
            var mine = PublicIpHelper.GetLocalLanIp();
            var relayLanIps = health.LanIps ?? new List<string>();

            var sameSubnet = mine == null ? null
                : relayLanIps.FirstOrDefault(ip => ip.Split('.').Take(3).SequenceEqual(mine.Split('.').Take(3)));
            if (sameSubnet == null)
                sameSubnet = relayLanIps.FirstOrDefault();
            if (sameSubnet != null)
                return sameSubnet;
        }
        catch { }

        // Runs when the relay lists no address or the health request failed. The LAN search uses
        // the port of the relay URL.
        return await ServerLocator.DiscoverOnLanAsync(new Uri(relayBase).Port);
    }

    // Remembers the relay base URL the server announces.
    private string? ApplyRelayUrl(string? relayUrl)
    {
        // A blank announcement keeps the current relay and returns it. A changed URL resets the
        // LAN host and repoints the log service.
        if (string.IsNullOrWhiteSpace(relayUrl)) return _relayBaseUrl;
        var normalized = ServerLocator.ToBaseUrl(relayUrl);
        if (normalized != _relayBaseUrl)
        {
            _relayBaseUrl = normalized;
            _relayLanHost = null;
            _log.Configure(_clientId, normalized, _apiToken);
            Log("info", "Relay: " + normalized);
        }
        return normalized;
    }

    /// <summary>
    /// Registers again with the stored key, IP, STUN, NAT type and LAN endpoint. A failed
    /// registration is ignored, but exceptions reach the caller.
    /// </summary>
    private async Task ReRegisterAsync()
    {
        var natType = _isSymmetricNat ? "symmetric" : "cone";
        var reg = await _api.RegisterAsync(_clientId, _wg.PublicKey!, _publicIp ?? "",
            _stunEndpoint, System.Environment.MachineName, natType, _lanEndpoint);
        if (reg.Success)
        {
            ApplyRelayUrl(reg.RelayUrl);
            if (_upnpMapped && _upnpEndpoint != null)
            {
                try { await _api.ReportUpnpAsync(_clientId, _upnpEndpoint); } catch { }
            }
        }
    }

    /// <summary>
    /// Keys are peer ids or fixed categories such as "relay-down" and "lan". Each key is logged at
    /// most once every sixty seconds.
    /// </summary>
    private void LogRelayProblem(string peerId, string message)
    {
        // Log each problem at most once a minute so repeated sync cycles
        // don't flood the log.
        if (_relayProblemLoggedAt.TryGetValue(peerId, out var last) &&
            (DateTime.UtcNow - last).TotalSeconds < 60)
            return;
        _relayProblemLoggedAt[peerId] = DateTime.UtcNow;
        Log("warn", message);
    }

    /// <summary>
    /// Brings the tunnel in line with the heartbeat's peers. It prunes peers that left or changed
    /// keys, adds new friends through relay endpoints, and removes extraneous tunnel peers. It then
    /// updates the busy flag, sends dead direct peers back to the relay and promotes relay peers
    /// seen on another endpoint. It is skipped while the gate is taken, an upgrade runs or the
    /// tunnel is down.
    /// </summary>
    private async Task SyncMeshAsync(List<PeerInfo>? peers)
    {
        if (!_transportRuntimeActive || peers == null || _p2pUpgradeInProgress ||
            !_wg.IsTunnelActive)
            return;

        // A zero timeout makes a busy gate skip this sync. The next heartbeat runs another one.
        if (!await _wgTransitionGate.WaitAsync(0))
            return;

        try
        {
            var desired = new Dictionary<string, PeerInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in peers)
            {
                // A friend belongs in the mesh only when online, allowing us, and carrying an id,
                // key and tunnel IP.
                if (p.IsFriend && p.IsOnline && p.AllowsMe &&
                    !string.IsNullOrWhiteSpace(p.ClientId) &&
                    !string.IsNullOrWhiteSpace(p.PublicKey) &&
                    !string.IsNullOrWhiteSpace(p.AssignedIp))
                    desired[p.ClientId!] = p;
            }

            // A relay entry whose friend left or changed key is dropped. A changed key is then
            // added again below with fresh data.
            foreach (var id in _relayPeers.Keys.ToList())
            {
                if (!desired.TryGetValue(id, out var current) ||
                    current.PublicKey != _relayPeers[id].PublicKey)
                    _relayPeers.Remove(id);
            }

            // Direct entries are dropped under the same rule, along with their established flag
            // and traffic tracking.
            foreach (var id in _p2pPeerConnections.Keys.ToList())
            {
                if (!desired.TryGetValue(id, out var current) ||
                    current.PublicKey != _p2pPeerConnections[id].PublicKey)
                {
                    _p2pPeerConnections.Remove(id);
                    _p2pEstablishedPeers.Remove(id);
                    _directSince.Remove(id);
                    _lastRx.Remove(id);
                }
            }

            // Each wanted friend without an entry asks for a relay endpoint. These requests are
            // awaited one by one while the gate is held.
            foreach (var (id, p) in desired)
            {
                if (_relayPeers.ContainsKey(id) || _p2pPeerConnections.ContainsKey(id))
                    continue;
                var ep = await GetRelayEndpointAsync(id);
                if (ep == null)
                    continue;   // relay down — friend stays offline until next sync
                _relayPeers[id] = (p.PublicKey, ep, p.AssignedIp);
                try
                {
                    // SetPeerAsync adds this friend without restarting the tunnel, so other
                    // streams go on.
                    await _wg.SetPeerAsync(p.PublicKey, ep, p.AssignedIp);
                    Log("info", $"[relay] {id} ({p.AssignedIp}) connected via relay {ep} — trying direct P2P in the background");
                    Log("info", $"[link] {id} -> RELAY ({ep}, friend came online)");
                    Emit("peerLink", new { peerId = id, link = "relay" });
                }
                catch (Exception ex)
                {
                    Log("warn", "[relay] Could not add " + id + ": " + ex.Message);
                }
            }

            // Status is keyed by public key and gives the endpoint, handshake time and byte
            // counters of each peer.
            var status = await _wg.GetPeerStatusAsync();

            // Remove tunnel peers that no longer belong in the mesh.
            var wanted = BuildMeshPeers().Select(m => m.PublicKey).ToHashSet(StringComparer.Ordinal);
            // Any tunnel peer whose key no longer appears in the merged mesh is removed, for
            // example a friend pruned above.
            foreach (var extraneous in status.Keys.Where(k => !wanted.Contains(k)).ToList())
            {
                try { await _wg.RemovePeerAsync(extraneous); } catch { }
            }

            var now = DateTime.UtcNow;
            // Sums all peers' traffic. For example, 3,000,000 bytes more than 10 s earlier is
            // 300,000 bytes per second, which marks the tunnel busy.
            var totalBytes = status.Values.Sum(st => st.RxBytes + st.TxBytes);
            // A counter that fell, for example after a tunnel restart, only resets the baseline
            // without judging throughput.
            if (_lastTotalBytes >= 0 && totalBytes >= _lastTotalBytes)
            {
                // The elapsed time is at least one second, so two close samples can't inflate the
                // rate.
                var elapsed = Math.Max(1d, (now - _lastBytesAt).TotalSeconds);
                var bps = (totalBytes - _lastTotalBytes) / elapsed;
                var busy = bps > BusyBytesPerSecond;
                if (busy != _tunnelBusy)
                    Log("info", busy ? "[mesh] Stream running — P2P retries that need a tunnel pause are on hold" : "[mesh] Tunnel idle — P2P retries allowed");
                _tunnelBusy = busy;
            }
            _lastTotalBytes = totalBytes;
            _lastBytesAt = now;

            var switchedThisTick = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Checks each direct peer against its tunnel status. Peers missing from the status are
            // left alone.
            foreach (var (id, direct) in _p2pPeerConnections.ToList())
            {
                if (!status.TryGetValue(direct.PublicKey, out var st))
                    continue;

                // The peer's traffic is coming in via the relay again.
                if (_relayPeers.TryGetValue(id, out var relayEntry) && st.Endpoint == relayEntry.Endpoint)
                {
                    // The tunnel now sees this peer at the relay endpoint, so the bookkeeping
                    // follows it back to the relay.
                    await SwitchPeerToRelayAsync(id, "friend switched to the relay");
                    switchedThisTick.Add(id);
                    continue;
                }

                // Received bytes still growing: the direct path is alive.
                if (!_lastRx.TryGetValue(id, out var rx) || st.RxBytes > rx.Rx)
                {
                    // Growth, or a first sample, restarts the silence clock.
                    _lastRx[id] = (st.RxBytes, now);
                    continue;
                }
                // Silence counts from the last growth. After two heartbeat intervals, that is 10
                // s, a probe packet is sent to provoke a reply.
                var silent = (now - rx.At).TotalSeconds;
                if (silent >= HeartbeatIntervalSeconds * 2)
                    ProbePeer(direct.AssignedIp);

                // A direct path that stays silent too long goes back to the relay.
                var noGrowth = !_directSince.TryGetValue(id, out var since) ||
                    (now - since).TotalSeconds > DirectDeadSeconds;
                // A peer is switched back only when silent more than thirty seconds and marked
                // direct more than thirty seconds ago. For example, one marked direct a minute ago
                // with no new bytes for 31 s returns to the relay.
                if (noGrowth && silent > DirectDeadSeconds)
                {
                    await SwitchPeerToRelayAsync(id, $"no reply for {DirectDeadSeconds}s");
                    switchedThisTick.Add(id);
                }
            }

            // A relay peer whose fresh handshake came from a different endpoint
            // reached us directly: promote it.
            foreach (var (id, viaRelay) in _relayPeers.ToList())
            {
                // Peers already direct, or just switched back this sync, aren't promoted again.
                if (_p2pPeerConnections.ContainsKey(id) || switchedThisTick.Contains(id))
                    continue;
                if (!status.TryGetValue(viaRelay.PublicKey, out var st))
                    continue;

                // A real endpoint that isn't the relay's means WireGuard roamed to a direct
                // address for this peer.
                var offRelay = !string.IsNullOrEmpty(st.Endpoint) &&
                    st.Endpoint != "(none)" &&
                    st.Endpoint != viaRelay.Endpoint;
                if (!offRelay)
                    continue;

                var hsAge = st.LatestHandshakeUnix > 0
                    ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - st.LatestHandshakeUnix
                    : -1;
                // The handshake must be at most 150 s old, so a stale roam isn't promoted.
                if (!(hsAge >= 0 && hsAge <= 150))
                    continue;

                if (_forceRelay)
                {
                    // Test mode: write the relay peer back so WireGuard drops
                    // the direct endpoint it picked.
                    try
                    {
                        await _wg.SetPeerAsync(viaRelay.PublicKey, viaRelay.Endpoint, viaRelay.AssignedIp);
                    }
                    catch { }
                    continue;
                }
                // The tunnel already uses this endpoint, so only the bookkeeping records the peer
                // as direct.
                _p2pPeerConnections[id] = (viaRelay.PublicKey, st.Endpoint, viaRelay.AssignedIp);
                MarkPeerDirect(id, viaRelay.PublicKey, st.Endpoint, viaRelay.AssignedIp, null);
                Log("success", $"[P2P] {id} reached us directly ({st.Endpoint}) — off the relay");
            }
        }
        catch (Exception ex)
        {
            Log("warn", "[mesh] Sync error: " + ex.Message);
        }
        finally
        {
            _wgTransitionGate.Release();
        }
    }

    /// <summary>
    /// Sends a one-byte datagram to the discard port of the peer's tunnel IP. This pushes traffic
    /// through the tunnel so a live path shows new bytes. Send failures are ignored.
    /// </summary>
    private static void ProbePeer(string tunnelIp)
    {
        try
        {
            using var s = new System.Net.Sockets.UdpClient();
            s.Send(new byte[] { 0 }, 1, tunnelIp, 9);
        }
        catch { }
    }

    // Re-point a direct peer at the relay.
    private async Task SwitchPeerToRelayAsync(string id, string reason)
    {
        // Peers that aren't direct have nothing to switch. The peer leaves every direct set before
        // the relay is asked.
        if (!_p2pPeerConnections.TryGetValue(id, out var direct))
            return;
        _p2pPeerConnections.Remove(id);
        _p2pEstablishedPeers.Remove(id);
        _directSince.Remove(id);
        _lastRx.Remove(id);
        // The mode flags clear when no direct peer remains.
        if (_p2pEstablishedPeers.Count == 0)
        {
            _isP2PMode = false;
            _p2pVerified = false;
        }

        // With no relay endpoint, the peer is removed from both sets. The next sync then removes
        // it from the tunnel as extraneous.
        var ep = await GetRelayEndpointAsync(id);
        if (ep != null)
        {
            _relayPeers[id] = (direct.PublicKey, ep, direct.AssignedIp);
            try { await _wg.SetPeerAsync(direct.PublicKey, ep, direct.AssignedIp); } catch { }
            Log("warn", $"[relay] Direct path to {id} lost ({reason}) — switched to relay {ep}");
            Log("warn", $"[link] {id} -> RELAY ({ep}, {reason})");
        }
        else
        {
            _relayPeers.Remove(id);
            Log("error", $"[relay] Direct path to {id} lost ({reason}) and the relay is unavailable");
            Log("error", $"[link] {id} -> NONE ({reason}, relay unavailable)");
        }
        // Listeners get a disconnect and the new link state, "none" without a relay. The
        // limited-network notice fires once, and the next attempt waits thirty seconds.
        Emit("peerDisconnected", new { peerId = id });
        Emit("peerLink", new { peerId = id, link = ep != null ? "relay" : "none" });
        NotifyLimitedNetwork(id);
        // Don't hammer a dead direct path: give it a quiet period before retrying.
        _nextUpgradeAt[id] = DateTime.UtcNow.AddSeconds(30);
    }

    /// <summary>
    /// Records a verified direct path. It sets the mode flags, starts the grace period and silence
    /// tracking from scratch, and clears the peer's stored punch endpoint, backoff and failure
    /// count. It then emits the upgrade and the link change.
    /// </summary>
    private void MarkPeerDirect(string id, string publicKey, string endpoint, string assignedIp, long? latency)
    {
        _isP2PMode = true;
        _p2pVerified = true;
        _p2pEstablishedPeers.Add(id);
        _latestReactivePunchStun.TryRemove(id, out _);
        _peerPublicKey = publicKey;
        _peerStunEndpoint = endpoint;
        _peerTunnelIp = assignedIp;
        _directSince[id] = DateTime.UtcNow;
        _lastRx.Remove(id);
        _nextUpgradeAt.Remove(id);
        _peerPunchFailures.Remove(id);

        Emit("p2pUpgraded", new { peerId = id, latencyMs = latency ?? 0, tunnelIp = assignedIp, totalP2PPeers = _p2pEstablishedPeers.Count });
        Emit("peerLink", new { peerId = id, link = "direct" });
        Log("success", $"[link] {id} -> DIRECT ({endpoint})");
        NotifyDirectConnection(id, latency);
    }

    // Swap a peer between direct and relay WITHOUT touching the rest of the
    // tunnel, so the other friends keep streaming while this peer changes path.
    private async Task<bool> LiveSwitchToDirectAsync(PunchTarget target, string endpoint)
    {
        // A live switch needs a running tunnel and the peer's key and tunnel IP. Otherwise it
        // fails without touching anything.
        if (!_wg.IsTunnelActive || string.IsNullOrWhiteSpace(target.PublicKey) ||
            string.IsNullOrWhiteSpace(target.AssignedIp))
        {
            return false;
        }

        // The gate is held through verification, which can take about twenty-five seconds with ten
        // checks. Syncs and other tunnel changes wait or skip meanwhile.
        await _wgTransitionGate.WaitAsync();
        try
        {
            string? relayEp = null;
            if (_relayPeers.TryGetValue(target.ClientId, out var rp))
                relayEp = rp.Endpoint;

            Log("info", $"[P2P] Switching {target.ClientId} to direct {endpoint} (live, no restart)...");
            // The peer's endpoint is changed in place, then recorded as a direct entry so a
            // concurrent rebuild would keep it.
            await _wg.SetPeerAsync(target.PublicKey, endpoint, target.AssignedIp);
            _p2pPeerConnections[target.ClientId] = (target.PublicKey, endpoint, target.AssignedIp);

            var (verified, latency) = await VerifyConnectionAsync(target.AssignedIp, target.PublicKey, notEndpoint: relayEp);
            if (verified)
            {
                MarkPeerDirect(target.ClientId, target.PublicKey, endpoint, target.AssignedIp, latency);
                Log("success", $"[P2P] Direct to {target.ClientId} ({latency}ms)");
                // Report our LAN endpoint when the direct path is a private
                // address, otherwise our public one.
                var reported = UPnPService.IsPrivateIp(endpoint.Split(':')[0]) && _lanEndpoint != null
                    ? _lanEndpoint
                    : _upnpEndpoint ?? _stunEndpoint ?? "";
                // Our reported endpoint is the LAN one for a private-address path, otherwise UPnP
                // or STUN. The server passes it to the peer for its reverse switch.
                try
                {
                    await _api.ReportP2PAsync(_clientId, target.ClientId, reported, _wg.PublicKey!, _assignedIp);
                }
                catch { }
                return true;
            }

            // Back to relay so the peer stays reachable while we keep trying.
            Log("warn", "[P2P] " + target.ClientId + " didn't answer directly — back to relay");
            // The direct entry is dropped and the tunnel peer is pointed back at its relay
            // endpoint, when one is known.
            _p2pPeerConnections.Remove(target.ClientId);
            if (relayEp != null)
                await _wg.SetPeerAsync(target.PublicKey, relayEp, target.AssignedIp);

            // On a failed LAN path, ask the peer to try from its side.
            if (IsP2PInitiator(target.ClientId) && _lanEndpoint != null &&
                UPnPService.IsPrivateIp(endpoint.Split(':')[0]))
            {
                // After a failed LAN path, the initiator reports its own LAN endpoint so the peer
                // can try reaching it from its side.
                Log("info", "[P2P] Asking " + target.ClientId + " to try the direct path from its side");
                try
                {
                    await _api.ReportP2PAsync(_clientId, target.ClientId, _lanEndpoint,
                        _wg.PublicKey!, _assignedIp);
                }
                catch { }
            }

            return false;
        }
        catch (Exception ex)
        {
            // An error rolls back the same way, restoring the relay endpoint when one is known.
            Log("warn", "[P2P] Live switch error: " + ex.Message);
            _p2pPeerConnections.Remove(target.ClientId);
            if (_relayPeers.TryGetValue(target.ClientId, out var rpr))
            {
                try { await _wg.SetPeerAsync(rpr.PublicKey, rpr.Endpoint, rpr.AssignedIp); } catch { }
            }
            return false;
        }
        finally
        {
            _wgTransitionGate.Release();
        }
    }

    /// <summary>
    /// Lists friends before going online. It locates the server without forcing and asks for the
    /// friend list. On any failure it shows the cached friends, all marked offline.
    /// </summary>
    public async Task LoadFriendsAsync()
    {
        EnsureConfigured();
        _api.Configure(_vpsAddress, _apiToken);
        await EnsureServerLocatedAsync(force: false);
        try
        {
            var result = await _api.GetFriendsAsync(_clientId);
            // A non-empty list refreshes the cache and is emitted in the same shape as heartbeat
            // peers. An empty list emits nothing.
            if (result.Friends.Count > 0)
            {
                SaveFriendsCache(result.Friends);
                var friends = result.Friends.Select(f => new
                {
                    clientId = f.ClientId, deviceName = f.DeviceName, assignedIp = f.AssignedIp,
                    isOnline = f.IsOnline, isFriend = true, allowsMe = false, lastSeen = f.LastSeen, isSelf = false,
                    punchReport = true
                }).ToList();
                Emit("peersUpdated", new { peers = friends });
                Log("info", $"Loaded {result.Friends.Count} friend(s) from server");
            }
        }
        catch
        {
            var cached = LoadFriendsCache();
            if (cached.Count > 0)
            {
                var friends = cached.Select(f => new
                {
                    clientId = f.ClientId, deviceName = f.DeviceName, assignedIp = f.AssignedIp,
                    isOnline = false, isFriend = true, allowsMe = false, lastSeen = f.LastSeen, isSelf = false,
                    punchReport = true
                }).ToList();
                Emit("peersUpdated", new { peers = friends });
                Log("info", $"Loaded {cached.Count} friend(s) from cache (offline)");
            }
        }
    }

    /// <summary>
    /// Recreates the folder in case it was removed. Write failures are ignored.
    /// </summary>
    private void SaveFriendsCache(List<FriendInfo> friends)
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataDir);
            var json = JsonSerializer.Serialize(friends);
            System.IO.File.WriteAllText(FriendsCacheFile, json);
        }
        catch { }
    }

    /// <summary>
    /// Returns an empty list when the file is missing, unreadable or deserializes to null.
    /// </summary>
    private List<FriendInfo> LoadFriendsCache()
    {
        try
        {
            if (System.IO.File.Exists(FriendsCacheFile))
            {
                var json = System.IO.File.ReadAllText(FriendsCacheFile);
                return JsonSerializer.Deserialize<List<FriendInfo>>(json) ?? new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Adds a friend by PIN while online. On success it emits the friend, refreshes the peer list,
    /// and after two seconds starts an upgrade with the new friend as priority. Input and server
    /// errors come out as error events.
    /// </summary>
    public async Task AddFriendAsync(string pin)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(pin))
                throw new Exception("Please enter a PIN.");
            if (!_isOnline)
                throw new Exception("Go online first.");

            Log("info", "Adding friend with PIN " + pin + "...");
            var result = await _api.AddFriendByPinAsync(_clientId, pin);
            if (result.Success)
            {
                Log("success", result.Message);
                // Announce the newly-added friend.
                Emit("friendAdded", new { friendId = result.FriendId, friendName = result.FriendName });
                // Force an immediate sync so the new friend shows up without waiting
                // for the next heartbeat/peer-list cycle.
                try
                {
                    var fresh = await _api.GetPeersAsync(_clientId);
                    Emit("peersUpdated", new { peers = fresh.Peers });
                }
                catch { }

                // The priority attempt isn't reactive, so reactive spacing doesn't apply to it. It
                // still needs the upgrade lock and a target the server returns.
                if (!_forceRelay && !_p2pUpgradeInProgress)
                {
                    Log("info", "Starting P2P upgrade for new friend...");
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        await TryP2PUpgradeAsync(result.FriendId);
                    });
                }
            }
            else
            {
                Emit("error", new { message = result.Message });
            }
        }
        catch (Exception ex)
        {
            Emit("error", new { message = FriendlyError(ex) });
        }
    }

    /// <summary>
    /// Removes a friend on the server and refreshes the peer list. The next mesh sync drops the
    /// friend's tunnel entry.
    /// </summary>
    public async Task RemoveFriendAsync(string friendId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(friendId) || !_isOnline)
                throw new Exception("Invalid request.");

            await _api.RemoveFriendAsync(_clientId, friendId);
            Log("info", "Friend removed.");
            Emit("friendRemoved", new { friendId });
            try
            {
                var peers = await _api.GetPeersAsync(_clientId);
                Emit("peersUpdated", new { peers = peers.Peers });
            }
            catch { }
        }
        catch (Exception ex)
        {
            Emit("error", new { message = FriendlyError(ex) });
        }
    }

    /// <summary>
    /// Sends the allow or block choice to the server. The mesh sync reads the result from each
    /// friend's AllowsMe flag.
    /// </summary>
    public async Task SetFriendAllowAsync(string friendId, bool allowed)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(friendId) || !_isOnline)
                throw new Exception("Invalid request.");
            await _api.SetFriendAllowAsync(_clientId, friendId, allowed);
            Log("info", (allowed ? "Allowing" : "Blocking") + " " + friendId);
            Emit("friendAllowUpdated", new { friendId, allowed });
        }
        catch (Exception ex)
        {
            Emit("error", new { message = FriendlyError(ex) });
        }
    }

    /// <summary>
    /// Maps exception types to user messages in order, with any other exception passing its own
    /// message through. HTTP client timeouts surface as TaskCanceledException.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        HttpRequestException => "Cannot reach the relay server. Is the relay PC on? Check your internet connection.",
        TaskCanceledException => "Request timed out. The relay server may be unreachable.",
        JsonException => "Received an unexpected response from the server.",
        FileNotFoundException => "A required file was not found. Make sure WireGuard is installed.",
        _ => ex.Message
    };

    /// <summary>
    /// Waits at most eight seconds for the shutdown before disposing the clients and the log, so a
    /// hung network call doesn't block disposal for long.
    /// </summary>
    public void Dispose()
    {
        try { ShutdownAsync().Wait(TimeSpan.FromSeconds(8)); } catch { }
        _api.Dispose();
        _relayApi.Dispose();
        _log.Dispose();
    }

    /// <summary>
    /// Stops the timer, tells the server only if the engine was online, removes the UPnP mapping
    /// and stops the tunnel. All failures are swallowed, so shutdown always completes.
    /// </summary>
    public async Task ShutdownAsync()
    {
        try
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            var wasOnline = _isOnline;
            _isOnline = false;
            if (wasOnline)
            {
                try { await _api.OfflineAsync(_clientId); } catch { }
            }
            if (_upnpMapped)
            {
                try { await UPnPService.CleanupAsync(); } catch { }
            }
            if (_wg.IsTunnelActive || _wg.IsTunnelServiceInstalled())
                await _wg.StopTunnelAsync();
        }
        catch { }
    }

}
