using System.Net.NetworkInformation;
using System.Windows.Threading;
using DorraVan.Models;
using DorraVan.ViewModels;

namespace DorraVan.Services;

/// <summary>
/// Resolves each connected device to the address it streams from and measures the link. While packet capture runs (it needs
/// administrator rights), StreamLatencyMonitor times the stream traffic itself; links without a fresh capture reading are
/// measured with short ICMP pings instead.
///
/// Resolution order, per connected device:
///   1. An address the user pinned by hand.
///   2. The address detected earlier, kept once it is confirmed or seen again as a live peer.
///   3. Only when exactly one connected device is unbound and exactly one unclaimed peer is seen: that peer is that device.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    private static readonly TimeSpan PeerWindow = TimeSpan.FromSeconds(90);

    private readonly ShellViewModel _shell;
    private readonly DispatcherTimer _timer;
    private readonly Dictionary<string, LinkStats> _links = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _confirmed = new(StringComparer.OrdinalIgnoreCase);
    private readonly PeerDetector _peers = new();
    private StreamLatencyMonitor? _stream;
    private List<DeviceViewModel> _devices = new();
    private bool _pinging;

    /// <summary>Raised on the UI thread.</summary>
    public event Action? PeersPolled;
    public event Action? StreamStatusChanged;

    public IReadOnlyList<string> RecentPeers => _peers.Recent(PeerWindow);
    public bool IsStreamCaptureActive => _stream?.IsActive ?? false;
    public string StreamStatus => _stream?.Status ?? (ElevationManager.IsElevated ? "off" : "needs administrator rights");

    /// <summary>
    /// The port setting is clamped to 11–65535 and then shifted up by 9; a port of 47989 gives
    /// 47998.
    /// </summary>
    private int ControlPort => Math.Clamp(_shell.Settings.Port, 11, 65535) - 1 + 10;

    public NetworkMonitor(ShellViewModel shell)
    {
        _shell = shell;
        _timer = new DispatcherTimer(DispatcherPriority.Background);
        _timer.Tick += async (_, _) => await TickAsync();
        ApplyInterval();
        _timer.Start();

        // Capture starts automatically only when already elevated and the user enabled stream
        // pings; otherwise pings alone measure the links.
        if (ElevationManager.IsElevated && _shell.Settings.StreamPingEnabled) StartStreamCapture();
    }

    public LinkStats For(string uuid)
    {
        if (!_links.TryGetValue(uuid, out var stats))
            _links[uuid] = stats = new LinkStats();
        return stats;
    }

    public void ApplyInterval() =>
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(_shell.Settings.PingIntervalMs, 500, 5000));

    public void StartStreamCapture()
    {
        if (ElevationManager.IsElevated)
        {
            if (_stream == null)
            {
                // Stream readings arrive through the dispatcher of the thread creating the
                // monitor, which is the UI thread when called from here.
                _stream = new StreamLatencyMonitor(Dispatcher.CurrentDispatcher);
                _stream.Readings += OnStreamReadings;
            }
            _stream.Start(ControlPort);
        }
        StreamStatusChanged?.Invoke();
    }

    public void StopStreamCapture()
    {
        _stream?.Stop();
        StreamStatusChanged?.Invoke();
    }

    /// <summary>Called by DevicesViewModel once the device list has been reconciled with the server.</summary>
    public void OnDevicesRefreshed(IEnumerable<DeviceViewModel> devices)
    {
        _devices = devices.ToList();

        var current = _devices.Select(d => d.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Devices the server no longer lists stop being measured but keep their stats object.
        foreach (var (uuid, link) in _links)
        {
            if (!current.Contains(uuid))
                link.SetActive(false);
        }

        Resolve();
    }

    public string? ManualAddress(string uuid)
    {
        if (!_shell.Settings.DeviceAddresses.TryGetValue(uuid, out var address) || string.IsNullOrWhiteSpace(address))
            return null;
        return address.Trim();
    }

    public void SetManualAddress(string uuid, string? address)
    {
        address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        if (address == null) _shell.Settings.DeviceAddresses.Remove(uuid);
        else _shell.Settings.DeviceAddresses[uuid] = address;
        SettingsStore.Save(_shell.Settings);
        // A changed pin invalidates any earlier confirmation, so the device is re-resolved from
        // scratch.
        _confirmed.Remove(uuid);
        Resolve();
    }

    public void Resolve()
    {
        var s = _shell.Settings;
        var recentPeers = _peers.Recent(PeerWindow);
        var connected = _devices.Where(d => d.Connected).ToList();

        // Forgetting confirmation on disconnect means a remembered address must be seen live again
        // before it is trusted on the next connection.
        foreach (var device in _devices.Where(d => !d.Connected))
            _confirmed.Remove(device.Uuid);

        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in connected)
        {
            if (ManualAddress(device.Uuid) is { } pin)
            {
                _confirmed.Add(device.Uuid);
                claimed.Add(pin);
                continue;
            }

            if (!s.DetectedAddresses.TryGetValue(device.Uuid, out var remembered)) continue;
            // A remembered address is kept if the device was already confirmed this session or the
            // address is among recent peers.
            if (_confirmed.Contains(device.Uuid) || recentPeers.Contains(remembered, StringComparer.OrdinalIgnoreCase))
            {
                _confirmed.Add(device.Uuid);
                claimed.Add(remembered);
            }
        }

        // Only when the answer is unambiguous: one new UUID, one unclaimed address.
        var unbound = connected.Where(d => !_confirmed.Contains(d.Uuid)).ToList();
        var unclaimedPeers = recentPeers.Where(ip => !claimed.Contains(ip)).ToList();

        // With two new devices or two unclaimed peers nothing is guessed, because any pairing
        // could be wrong.
        if (unbound.Count == 1 && unclaimedPeers.Count == 1)
        {
            s.DetectedAddresses[unbound[0].Uuid] = unclaimedPeers[0];
            _confirmed.Add(unbound[0].Uuid);
            SettingsStore.Save(s);
        }

        foreach (var device in _devices)
        {
            var link = For(device.Uuid);
            var manual = ManualAddress(device.Uuid);
            var auto = s.DetectedAddresses.TryGetValue(device.Uuid, out var a) ? a : null;
            // The second argument marks whether the address came from detection rather than a
            // manual pin.
            link.SetAddress(manual ?? auto, manual == null);
            // Offline boxes are pinged only when asked; a paired-but-off TV would otherwise look like live RTT.
            link.SetActive(device.Connected || (s.PingOfflineDevices && link.HasAddress));
        }
    }

    /// <summary>
    /// Every reading is handed to whichever link has its address, so each link is timed against its own traffic.
    /// </summary>
    private void OnStreamReadings(IReadOnlyList<StreamReading> readings)
    {
        var sawRealTraffic = false;
        foreach (var r in readings)
        {
            if (r.TrafficSeen) _peers.Mark(r.Address);

            var sampled = false;
            foreach (var link in _links.Values)
            {
                if (!string.Equals(link.Address, r.Address, StringComparison.OrdinalIgnoreCase)) continue;
                sampled = true;
                link.AddStreamReading(r.RttSamples, r.SpikeMs, r.TrafficSeen);
            }

            // Traffic from an address no link owns, or any traffic while no device shows as
            // connected, means the device list is stale.
            if (r.TrafficSeen && (!sampled || !_devices.Any(d => d.Connected))) sawRealTraffic = true;
        }

        // Someone may simply have been attached a few seconds before the poll noticed, so push an immediate refresh.
        if (sawRealTraffic) _shell.Devices.RequestImmediateRefresh();
    }

    /// <summary>
    /// Polls for peers while connected, re-resolves every device's address, writes the runtime status and pings each active
    /// link that capture has no fresh reading for.
    /// </summary>
    private async Task TickAsync()
    {
        if (_shell.IsConnected)
        {
            // Peers are polled only while connected to the server, so the peer list ages out
            // otherwise after the 90-second window.
            _peers.Poll(_shell.Api.StreamPort);
            PeersPolled?.Invoke();
        }

        Resolve();
        WriteRuntimeStatus();

        if (_pinging) return;           // A ping round can be slower than the interval; never overlap them.

        var targets = _devices
            .Select(d => For(d.Uuid))
            .Where(l => l.IsActive && l.Address != null && !l.HasFreshStream)
            .Distinct()
            .ToList();
        if (targets.Count == 0) return;

        _pinging = true;
        try
        {
            // The ping timeout stays just under the tick interval, between 300 and 1000 ms, so a
            // round rarely outlasts a tick.
            var timeout = (int)Math.Clamp(_timer.Interval.TotalMilliseconds - 100, 300, 1000);
            var results = await Task.WhenAll(targets.Select(async link =>
            {
                var addr = link.Address;
                return (link, addr, await PingOnceAsync(addr!, timeout));
            }));
            // A link that was readdressed or got a capture reading while the ping was out keeps what it has.
            foreach (var (link, pingedAt, ping) in results)
            {
                // The address sampled is captured before the await so a late reply is not credited
                // to a new address.
                if (!string.Equals(pingedAt, link.Address, StringComparison.OrdinalIgnoreCase)) continue;
                if (link.HasFreshStream) continue;
                link.AddSample(ping);
            }
        }
        finally
        {
            _pinging = false;
        }
    }

    private void WriteRuntimeStatus()
    {
        RuntimeStatus.Write(new
        {
            pid = Environment.ProcessId,
            elevated = ElevationManager.IsElevated,
            executable = ElevationManager.ExecutablePath,
            connected = _shell.IsConnected,
            status = StreamStatus,
            controlPackets = _stream?.ControlPacketsSeen ?? 0,
            overlay = new
            {
                visible = _shell.Overlay?.IsOverlayVisible == true,
                auto = _shell.Settings.OverlayAuto,
                autoShown = _shell.Overlay?.AutoShown == true,
                lastConnectedCount = _shell.Overlay?.LastConnectedCount ?? -1,
            },
            updated = DateTime.Now,
            devices = _devices
                .Where(d => For(d.Uuid).IsActive)
                .Select(d => {
                    var link = For(d.Uuid);
                    return new
                    {
                        name = d.DisplayName, connected = d.Connected, address = link.Address, source = link.Source.ToString(), state = link.State.ToString(),
                        lastMs = link.LastMs, avgMs = link.AvgMs, jitterMs = link.JitterMs, spikeMs = link.SpikeMs, samples = link.Samples.Length,
                    };
                })
                .ToList(),
        }, false);
    }

    /// <summary>One ICMP echo; null when it times out or fails.</summary>
    private static async Task<double?> PingOnceAsync(string address, int timeoutMs)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            var reply = await ping.SendPingAsync(address, timeoutMs);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _stream?.Dispose();
    }
}
