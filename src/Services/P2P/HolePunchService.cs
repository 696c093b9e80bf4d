/*
 * Opens UDP paths through NAT by firing small packets at a peer while listening on the same
 * socket, and reports whether anything came back. The single-port and multi-port punches each pair
 * a background receive loop with a send loop. The receive loop answers each datagram with the
 * magic packet. Both loops stop on one CancellationTokenSource whose timeout caps the attempt, and
 * they share locals captured by their lambdas. The overloads that take a port bind a socket
 * through StunClient.CreateReusableSocket and dispose it afterwards.
 */
using System.Net;
using System.Net.Sockets;

namespace DorraVan.Services.P2P;

public static class HolePunchService
{
    private static readonly byte[] PunchMagic = "MLP2P"u8.ToArray();

    /// <summary>
    /// Returns true if any datagram, from any sender, arrives on udp within durationMs; log
    /// receives a level and then a message.
    /// </summary>
    public static async Task<bool> PunchAsync(UdpClient udp, string peerIp, int peerPort,
        int durationMs = 8000, int intervalMs = 60, Action<string, string>? log = null)
    {
        bool receivedResponse = false;
        DateTime? firstResponseAtUtc = null;
        int sent = 0, received = 0;

        try
        {
            // A malformed address throws here, lands in the outer catch, is logged as a warning,
            // and the method returns false.
            var peerEp = new IPEndPoint(IPAddress.Parse(peerIp), peerPort);
            using var cts = new CancellationTokenSource(durationMs);

            var listenTask = Task.Run(async () =>
            {
                try
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        var result = await udp.ReceiveAsync(cts.Token);
                        received++;
                        receivedResponse = true;
                        firstResponseAtUtc ??= DateTime.UtcNow;
                        // Logs only responses 1, 2 and 3, then every fiftieth (50, 100, …), so a
                        // flood of replies does not fill the log.
                        if (received <= 3 || received % 50 == 0)
                            log?.Invoke("success", $"Hole-punch response from {result.RemoteEndPoint} ({result.Buffer.Length}B)");
                        try { await udp.SendAsync(PunchMagic, result.RemoteEndPoint, cts.Token); }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
            }, cts.Token);

            // Burst sender: varied packets, fire fast and often
            int packetIndex = 0;
            byte[][] packets = [
                PunchMagic,
                [(byte)'M', (byte)'L', (byte)'P', (byte)'2', (byte)'P', 1, 2, 3],
                new byte[1]
            ];

            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    // After the first response the sender keeps going for 500 ms more, then quits
                    // early; for example, a first reply at 2.0 s ends sending at the first check
                    // at or after 2.5 s.
                    if (receivedResponse && firstResponseAtUtc != null
                        && (DateTime.UtcNow - firstResponseAtUtc.Value).TotalMilliseconds >= 500)
                        break;

                    // packetIndex advances only after a successful send, so a send that throws is
                    // retried with the same packet after the delay.
                    try { await udp.SendAsync(packets[packetIndex % packets.Length], peerEp, cts.Token); sent++; packetIndex++; }
                    catch (OperationCanceledException) { break; }
                    catch { }

                    try { await Task.Delay(intervalMs, cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
            catch (OperationCanceledException) { }

            // This wait has no token; when the sender quit early the listener is still live and
            // can catch late replies during it.
            try { await Task.Delay(receivedResponse ? 120 : 300); } catch { }
            await cts.CancelAsync();
            try { await listenTask; } catch { }
        }
        catch (Exception ex) { log?.Invoke("warn", $"Hole-punch error: {ex.Message}"); }

        log?.Invoke("info", $"Hole-punch done: sent {sent}, received {received}, open={receivedResponse}");
        return receivedResponse;
    }

    /// <summary>
    /// Binds its own socket on localPort and disposes it after the punch; its defaults (6 s, 80 ms)
    /// differ from the socket overload's (8 s, 60 ms).
    /// </summary>
    public static async Task<bool> PunchAsync(int localPort, string peerIp, int peerPort,
        int durationMs = 6000, int intervalMs = 80, Action<string, string>? log = null)
    {
        using var udp = StunClient.CreateReusableSocket(localPort);
        return await PunchAsync(udp, peerIp, peerPort, durationMs, intervalMs, log);
    }

    /// <summary>
    /// Repeats the single-port punch on the same socket and returns true at the first round that
    /// sees a response; rounds of zero or less return false without sending.
    /// </summary>
    public static async Task<bool> PunchWithRetriesAsync(UdpClient udp, string peerIp, int peerPort,
        int rounds = 3, Action<string, string>? log = null)
    {
        for (int round = 1; round <= rounds; round++)
        {
            // Rounds lengthen and speed up: 4 s at 60 ms, 6 s at 45 ms, 8 s at 30 ms, then 10 s at
            // 30 ms for every later round, so rounds = 5 runs 4, 6, 8, 10 and 10 seconds.
            int duration = round switch { 1 => 4000, 2 => 6000, 3 => 8000, _ => 10000 };
            int interval = round switch { 1 => 60, 2 => 45, _ => 30 };
            log?.Invoke("info", $"Punch round {round}/{rounds} — {duration / 1000}s @ {interval}ms interval");
            if (await PunchAsync(udp, peerIp, peerPort, duration, interval, log))
            { log?.Invoke("success", $"NAT path opened on round {round}!"); return true; }
            if (round < rounds) { log?.Invoke("info", "No response yet, retrying..."); await Task.Delay(800); }
        }
        log?.Invoke("info", "No punch response detected, but NAT mapping should be open from our side.");
        return false;
    }

    public static async Task<bool> PunchWithRetriesAsync(int localPort, string peerIp, int peerPort,
        int rounds = 3, Action<string, string>? log = null)
    {
        using var udp = StunClient.CreateReusableSocket(localPort);
        return await PunchWithRetriesAsync(udp, peerIp, peerPort, rounds, log);
    }

    /// <summary>
    /// Sends the magic packet round-robin over the predicted peer ports; connected is true if any
    /// datagram arrived, and respondingPort is the remote port of the last reply seen, or null.
    /// </summary>
    public static async Task<(bool connected, int? respondingPort)> PunchMultiPortAsync(
        UdpClient udp, string peerIp, IEnumerable<int> predictedPorts,
        int durationMs = 10000, int intervalMs = 30, Action<string, string>? log = null)
    {
        // Out-of-range ports are dropped but duplicates are kept, so a repeated port is hit more
        // often; an empty list returns at once without touching the socket.
        var ports = predictedPorts.Where(p => p > 0 && p <= 65535).ToList();
        if (ports.Count == 0) return (false, null);

        log?.Invoke("info", $"Multi-port punch: {ports.Count} predicted ports on {peerIp}");

        bool received = false;
        int? respondingPort = null;
        int sent = 0;

        using var cts = new CancellationTokenSource(durationMs);

        var listenTask = Task.Run(async () =>
        {
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    received = true;
                    respondingPort = result.RemoteEndPoint.Port;
                    log?.Invoke("success", $"Multi-port response from {result.RemoteEndPoint}");
                    try { await udp.SendAsync(PunchMagic, result.RemoteEndPoint, cts.Token); }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }, cts.Token);

        try
        {
            var peerAddr = IPAddress.Parse(peerIp);
            var endpoints = ports.Select(p => new IPEndPoint(peerAddr, p)).ToList();

            int idx = 0;
            // Spreads intervalMs over one sweep of all ports, with a 5 ms floor: 30 ms over 4
            // ports gives 7 ms per packet, while 10 ports gives 3, raised to 5.
            int cycleDelay = Math.Max(5, intervalMs / Math.Max(1, endpoints.Count));

            while (!cts.Token.IsCancellationRequested)
            {
                try { await udp.SendAsync(PunchMagic, endpoints[idx % endpoints.Count], cts.Token); sent++; idx++; }
                catch (OperationCanceledException) { break; }
                catch { }

                try { await Task.Delay(cycleDelay, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }

        await cts.CancelAsync();
        try { await listenTask; } catch { }

        log?.Invoke("info", $"Multi-port punch done: sent={sent}, received={received}");
        return (received, respondingPort);
    }

    /// <summary>
    /// Opens many local sockets on random ports and sends to many remote ports until any socket
    /// gets a reply. Returns that socket's local port and the sender's port, or null if no socket
    /// opened or nothing arrived within durationMs.
    /// </summary>
    public static async Task<(bool connected, int localPort, int remotePort)?> BirthdayPunchAsync(
        string peerIp, int peerPortHint, int socketCount = 256,
        int durationMs = 12000, Action<string, string>? log = null)
    {
        log?.Invoke("info", $"Birthday punch: {socketCount} sockets targeting {peerIp}");

        var sockets = new List<UdpClient>();
        var rng = new Random();

        try
        {
            for (int i = 0; i < socketCount; i++)
            {
                try
                {
                    // Random.Next excludes its upper bound, so ports fall in 30000–59999; a socket
                    // that fails to be created is skipped, so fewer than socketCount may exist.
                    var localPort = rng.Next(30000, 60000);
                    var sock = StunClient.CreateReusableSocket(localPort);
                    sockets.Add(sock);
                }
                catch { }
            }

            if (sockets.Count == 0) return null;
            log?.Invoke("info", $"Birthday punch: {sockets.Count}/{socketCount} sockets created");

            bool found = false;
            int foundLocalPort = 0;
            int foundRemotePort = 0;

            using var cts = new CancellationTokenSource(durationMs);

            // Targets are socketCount random ports plus the 21 ports from hint−10 to hint+10 that
            // stay within 1–65535; socketCount 256 and hint 50000 give 277 targets.
            var targetPorts = new List<int>();
            for (int i = 0; i < socketCount; i++)
                targetPorts.Add(rng.Next(30000, 60000));
            for (int offset = -10; offset <= 10; offset++)
            {
                var port = peerPortHint + offset;
                if (port > 0 && port <= 65535) targetPorts.Add(port);
            }

            var tasks = new List<Task>();
            foreach (var sock in sockets)
            {
                var localSock = sock;
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        while (!cts.Token.IsCancellationRequested && !found)
                        {
                            var result = await localSock.ReceiveAsync(cts.Token);
                            // The first socket to receive wins, and cancelling stops all the other
                            // loops. The lock keeps a near-simultaneous second reply from mixing
                            // its ports into the pair.
                            lock (sockets)
                            {
                                if (found) break;
                                found = true;
                                foundLocalPort = ((IPEndPoint)localSock.Client.LocalEndPoint!).Port;
                                foundRemotePort = result.RemoteEndPoint.Port;
                            }
                            log?.Invoke("success", $"Birthday hit! Local:{foundLocalPort} Remote:{result.RemoteEndPoint}");
                            await cts.CancelAsync();
                        }
                    }
                    catch { }
                }, cts.Token));
            }

            // A single sender where round keeps counting across sockets and passes; with 256
            // sockets and 277 targets, socket 0 sends to target 0 and on the next pass to target
            // 256.
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var peerAddr = IPAddress.Parse(peerIp);
                    int round = 0;
                    while (!cts.Token.IsCancellationRequested && !found)
                    {
                        foreach (var sock in sockets)
                        {
                            if (found || cts.Token.IsCancellationRequested) break;
                            var targetEp = new IPEndPoint(peerAddr, targetPorts[round % targetPorts.Count]);
                            try { await sock.SendAsync(PunchMagic, targetEp, cts.Token); }
                            catch { }
                            round++;
                        }
                        try { await Task.Delay(10, cts.Token); }
                        catch { break; }
                    }
                }
                catch { }
            }, cts.Token));

            await Task.WhenAll(tasks);

            if (found)
                return (true, foundLocalPort, foundRemotePort);
            return null;
        }
        finally
        {
            // Every created socket is closed, including on the success path, so the returned local
            // port is no longer held by any socket from this method.
            foreach (var s in sockets) { try { s.Dispose(); } catch { } }
        }
    }
}
