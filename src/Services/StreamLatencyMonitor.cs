using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Threading;

namespace DorraVan.Services;

/// <summary>
/// What one peer's stream showed during one flush interval: the round trips completed,
/// the current arrival-time spread, and whether traffic was seen in the last few seconds.
/// </summary>
public sealed record StreamReading(
    string Address,
    IReadOnlyList<double> RttSamples,
    double? SpikeMs,
    bool TrafficSeen);

/// <summary>
/// Timing data for streams whose peer this PC need not be.
///
/// A raw socket on every IPv4 adapter receives all IP packets it sees, including frames
/// a switch mirrors to this port. UDP datagrams on the control port are parsed: stamps
/// sent by the host are remembered, and a client command echoing one closes a round trip.
/// The client's own stamps give a one-way figure on an unrelated clock, so only its
/// variation is reported.
/// </summary>
public sealed class StreamLatencyMonitor : IDisposable
{
    // RCVALL_IPLEVEL for SIO_RCVALL: receive every IP packet on the bound adapter.
    private const int RcvAllIpLevel = 3;

    // Fixed size of each command, indexed by its type in the low nibble of its first
    // byte; some types carry a variable-length part after it.
    private static readonly int[] CommandSize = { 0, 8, 48, 44, 8, 4, 6, 8, 24, 12, 16, 8, 24 };

    private readonly DispatcherTimer _flush;
    private volatile bool _running;
    private volatile int _controlPort;
    private long _packets;

    // The capture threads write and the flush tick reads and clears.
    private readonly object _gate = new();
    private readonly Dictionary<string, PeerState> _peers = new(StringComparer.Ordinal);
    private readonly List<Socket> _sockets = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // How the last start worked out, in words.
    public string Status { get; private set; } = "off";

    public StreamLatencyMonitor(Dispatcher dispatcher)
    {
        _flush = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _flush.Tick += (_, _) => Flush();
    }

    public event Action<IReadOnlyList<StreamReading>>? Readings;

    /// <summary>
    /// Both conditions, because a start that bound no socket leaves _running false.
    /// </summary>
    public bool IsActive => _running && _sockets.Count > 0;

    public long ControlPacketsSeen => Interlocked.Read(ref _packets);

    public void Start(int controlPort)
    {
        // Stopping first closes old sockets and clears peers, so state from a previous port never
        // mixes in.
        Stop();
        _controlPort = controlPort;

        List<IPAddress> addresses;
        try
        {
            addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(u => u.Address)
                .Distinct()
                .ToList();
        }
        catch (Exception ex)
        {
            Status = "could not list network adapters: " + ex.Message;
            return;
        }

        // Set before the threads start, since each capture loop exits as soon as it reads false.
        _running = true;
        string? firstError = null;
        foreach (var address in addresses)
        {
            Socket? socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                // Receive-all can only be switched on for a socket bound to a specific adapter
                // address.
                socket.Bind(new IPEndPoint(address, 0));
                // A large buffer absorbs bursts of mirrored traffic while a capture thread is
                // busy.
                socket.ReceiveBufferSize = 4 * 1024 * 1024;
                socket.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(RcvAllIpLevel), null);
                _sockets.Add(socket);

                new Thread(() => ReceiveLoop(socket))
                {
                    IsBackground = true,
                    Name = $"Stream capture {address}",
                    Priority = ThreadPriority.AboveNormal,
                }.Start();
            }
            catch (Exception ex)
            {
                // One adapter failing, for example without administrator rights, does not stop the
                // others; only the first reason is kept. The socket is closed here, as Stop closes
                // only those in the list.
                socket?.Close();
                firstError ??= ex.Message;
            }
        }

        if (_sockets.Count == 0)
        {
            _running = false;
            Status = firstError is null ? "no network adapter to capture on" : "capture failed: " + firstError;
            return;
        }

        Status = $"capturing on {_sockets.Count} adapter(s), control port {controlPort}";
        _flush.Start();
    }

    public void Stop()
    {
        _running = false;
        _flush.Stop();
        foreach (var socket in _sockets) { try { socket.Close(); } catch { } }
        _sockets.Clear();
        lock (_gate) { _peers.Clear(); }
        Status = "off";
    }

    private void ReceiveLoop(Socket socket)
    {
        // 65,536 bytes holds the largest possible IPv4 datagram.
        var buffer = new byte[65_536];
        while (_running)
        {
            int length;
            try
            {
                length = socket.Receive(buffer);
            }
            catch (ObjectDisposedException)
            {
                // Closing the socket in Stop unblocks Receive with one of these exceptions, ending
                // the thread.
                break;
            }
            catch (SocketException)
            {
                if (!_running) break;
                // A lasting error, such as the adapter going down, fails every call at once; the
                // pause keeps the retries from spinning this thread at full speed.
                Thread.Sleep(250);
                continue;
            }

            try
            {
                // A malformed packet throws here and is dropped, so it cannot end the capture
                // thread.
                Inspect(buffer, length, _clock.Elapsed.TotalMilliseconds);
            }
            catch
            {
            }
        }
    }

    private static int Be16(byte[] buffer, int offset) => buffer[offset] << 8 | buffer[offset + 1];

    private void Inspect(byte[] buffer, int length, double now)
    {
        // IPv4 carrying UDP only.
        if (length < 30 || buffer[0] >> 4 != 4 || buffer[9] != 17) return;

        // Header length in 32-bit words, e.g. 5 gives 20 bytes.
        var ipHeader = (buffer[0] & 0x0F) * 4;
        if (length < ipHeader + 10) return;

        // Read once so one packet is judged against one port even if Start changes it.
        var controlPort = _controlPort;
        var sourcePort = Be16(buffer, ipHeader);
        var destinationPort = Be16(buffer, ipHeader + 2);
        var fromHost = sourcePort == controlPort;
        if (!fromHost && destinationPort != controlPort) return;

        var payload = ipHeader + 8;
        // Clips to the UDP length so padding after the datagram is not parsed: a UDP length of 40
        // with a 20-byte IP header ends at 60.
        var end = Math.Min(length, ipHeader + Be16(buffer, ipHeader + 4));
        if (end - payload < 2) return;

        // The peer is whichever end is not the host.
        var address = fromHost
            ? $"{buffer[16]}.{buffer[17]}.{buffer[18]}.{buffer[19]}"
            : $"{buffer[12]}.{buffer[13]}.{buffer[14]}.{buffer[15]}";
        if (address.StartsWith("127.", StringComparison.Ordinal)) return;

        var stamped = (Be16(buffer, payload) & 0x8000) != 0;
        Interlocked.Increment(ref _packets);

        lock (_gate)
        {
            if (!_peers.TryGetValue(address, out var peer))
                _peers[address] = peer = new PeerState();
            peer.LastSeen = now;

            if (fromHost)
            {
                if (!stamped) return;
                var sequence = Be16(buffer, payload + 2);
                // A repeat of the same sequence within a second keeps its first send time.
                if (!peer.HostSent.TryGetValue(sequence, out var sentAt) || now - sentAt > 1000)
                    peer.HostSent[sequence] = now;
                return;
            }

            if (stamped)
            {
                // The client's 16-bit stamp wraps; count the wraps to keep it monotonic.
                var stamp = Be16(buffer, payload + 2);
                // Example: a previous stamp of 65530 followed by 10 drops by more than half the
                // range, so one wrap is counted.
                if (peer.LastPlayerStamp >= 0 && stamp < peer.LastPlayerStamp && peer.LastPlayerStamp - stamp > 32768)
                    peer.PlayerStampWraps++;
                peer.LastPlayerStamp = stamp;
                var playerTime = peer.PlayerStampWraps * 65536d + stamp;
                // The offset includes an unknown clock difference; only its change over time is
                // used.
                peer.OneWay.Enqueue((now, now - playerTime));
            }

            var offset = payload + (stamped ? 4 : 2);
            while (offset + 4 <= end)
            {
                var type = buffer[offset] & 0x0F;
                // Type 0 or an unknown type ends parsing, since the size of what follows is
                // unknown.
                if (type == 0 || type >= CommandSize.Length) break;
                // A truncated command abandons the rest of the datagram.
                if (offset + CommandSize[type] > end) return;

                var extra = type switch
                {
                    6 => Be16(buffer, offset + 4),
                    7 or 8 or 11 or 12 => Be16(buffer, offset + 6),
                    _ => 0,
                };

                if (type == 1)
                {
                    // The sequence echoed back, matched against the host's stamp; each is used at
                    // most once.
                    var echoed = Be16(buffer, offset + 6);
                    if (peer.HostSent.Remove(echoed, out var sent))
                    {
                        var rtt = now - sent;
                        // Negative or over three-second values are discarded as mismatched echoes.
                        if (rtt >= 0 && rtt < 3000) peer.PendingRtt.Add(rtt);
                    }
                }

                offset += CommandSize[type] + extra;
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher thread, so Readings is raised there.
    /// </summary>
    private void Flush()
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        var readings = new List<StreamReading>();

        lock (_gate)
        {
            foreach (var (address, peer) in _peers.ToList())
            {
                // A peer silent for ten seconds is dropped with all its state.
                if (now - peer.LastSeen > 10_000)
                {
                    _peers.Remove(address);
                    continue;
                }

                // Host stamps unanswered after five seconds will not be matched any more.
                foreach (var stale in peer.HostSent.Where(kv => now - kv.Value > 5_000).Select(kv => kv.Key).ToList())
                    peer.HostSent.Remove(stale);

                while (peer.OneWay.Count > 0 && now - peer.OneWay.Peek().At > 10_000)
                    peer.OneWay.Dequeue();

                // Only the variation is meaningful: the last second's worst offset above
                // the best offset in the window.
                double? spike = null;
                // More than five samples are needed for a meaningful baseline.
                if (peer.OneWay.Count > 5)
                {
                    var best = peer.OneWay.Min(x => x.Offset);
                    var recent = peer.OneWay.Where(x => now - x.At <= 1_000).ToList();
                    // Example: best offset 40, worst in the last second 55, spike 15.
                    if (recent.Count > 0) spike = recent.Max(x => x.Offset) - best;
                }

                // Traffic counts as seen only within the last three seconds.
                readings.Add(new StreamReading(address, peer.PendingRtt.ToArray(), spike, now - peer.LastSeen < 3_000));
                // Cleared so each round trip is reported in exactly one reading.
                peer.PendingRtt.Clear();
            }
        }

        if (readings.Count > 0) Readings?.Invoke(readings);
    }

    public void Dispose() => Stop();

    private sealed class PeerState
    {
        public double LastSeen;
        public long PlayerStampWraps;
        public int LastPlayerStamp = -1;
        public readonly Dictionary<int, double> HostSent = new();
        public readonly List<double> PendingRtt = new();
        public readonly Queue<(double At, double Offset)> OneWay = new();
    }
}
