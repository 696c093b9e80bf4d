using System.Net;
using System.Net.NetworkInformation;

namespace DorraVan.Services;

/// <summary>
/// Who else is streaming right now.
///
/// A remote address holding a TCP connection on one of the host's streaming ports
/// is taken as a recent streamer. Connections from this PC's own addresses are ignored.
/// </summary>
public sealed class PeerDetector
{
    /// <summary>
    /// Keeping an address for a whole session rather than only while its connection
    /// is open is what makes the highlight useful: anyone already streaming when the
    /// user looks at the app is still what they want to see.
    /// </summary>
    private static readonly TimeSpan Forget = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, DateTime> _lastSeen = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _localAddresses = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _localRefreshedAt = DateTime.MinValue;

    /// <param name="streamPort">The host's base streaming port; connections on base - 5, base and base + 21 count.</param>
    public void Poll(int streamPort)
    {
        // Example: a base of 50000 watches local ports 49995, 50000 and 50021.
        var targets = new HashSet<int>
        {
            streamPort - 5,
            streamPort,
            streamPort + 21,
        };

        TcpConnectionInformation[] connections;
        try
        {
            connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
        }
        catch
        {
            // Leaves the previous record standing rather than clearing it.
            return;
        }

        var local = LocalAddresses();
        var now = DateTime.UtcNow;
        foreach (var c in connections)
        {
            // Only the host's side of the connection is matched, so outbound connections to other
            // machines on these ports are skipped.
            if (!targets.Contains(c.LocalEndPoint.Port)) continue;

            var remote = Normalize(c.RemoteEndPoint.Address);
            // Loopback and unspecified peers are not remote clients.
            if (IPAddress.IsLoopback(remote) || remote.Equals(IPAddress.Any) || remote.Equals(IPAddress.IPv6Any))
                continue;

            // A client running on the host itself is not a viewer worth showing.
            var text = remote.ToString();
            if (local.Contains(text)) continue;

            // Keyed by text, so an address seen on two ports or connections is one entry with the
            // latest time.
            _lastSeen[text] = now;
        }

        // Pruning runs even when no matching connection was found, so an entry lasts at most
        // Forget after its last sighting.
        foreach (var stale in _lastSeen.Where(kv => now - kv.Value > Forget).Select(kv => kv.Key).ToList())
            _lastSeen.Remove(stale);
    }

    /// <summary>
    /// Records an address reported as streaming by another source, unless it is one
    /// of this PC's own.
    /// </summary>
    public void Mark(string address)
    {
        if (string.IsNullOrWhiteSpace(address) || LocalAddresses().Contains(address)) return;
        _lastSeen[address] = DateTime.UtcNow;
    }

    /// <summary>Addresses seen recently, most recent first.</summary>
    public IReadOnlyList<string> Recent(TimeSpan window)
    {
        var cutoff = DateTime.UtcNow - window;
        // A window longer than Forget returns no more than Forget allows, since older entries are
        // already gone.
        return _lastSeen.Where(kv => kv.Value >= cutoff)
                        .OrderByDescending(kv => kv.Value)
                        .Select(kv => kv.Key)
                        .ToList();
    }

    /// <summary>On an IPv6 socket an IPv4 peer arrives as ::ffff:a.b.c.d; compare like for like.</summary>
    private static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    private HashSet<string> LocalAddresses()
    {
        // The local address list is re-read at most once a minute.
        if (DateTime.UtcNow - _localRefreshedAt < TimeSpan.FromMinutes(1)) return _localAddresses;
        // Stamped before enumerating, so a failed read keeps the previous set and is retried only
        // a minute later.
        _localRefreshedAt = DateTime.UtcNow;

        try
        {
            // Normalized the same way as remote addresses so both compare as the same text.
            _localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => Normalize(u.Address).ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
        }

        return _localAddresses;
    }
}
