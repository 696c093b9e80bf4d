using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DorraVan.Services.RemoteAccess;

/// <summary>The network facts the updater needs: the public addresses, the name's current record, and readable failures.</summary>
public static class DnsNet
{
    /// <summary>Points every provider and IP-echo request at another server (scheme, host and port; the path stays).</summary>
    public const string ServiceBaseVariable = "COLDLINK_SERVICE_BASE";

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    internal static string Url(string url)
    {
        var target = Environment.GetEnvironmentVariable(ServiceBaseVariable);
        if (string.IsNullOrWhiteSpace(target)) return url;
        var to = new Uri(target);
        return new UriBuilder(url) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri.ToString();
    }

    /// <summary>This network's public address as an IP echo service sees it; null offline.</summary>
    public static async Task<string?> PublicIpAsync(bool ipv6 = false)
    {
        try
        {
            var text = (await Http.GetStringAsync(Url(ipv6 ? "https://api6.ipify.org" : "https://api.ipify.org"))).Trim();
            var family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            return IPAddress.TryParse(text, out var ip) && ip.AddressFamily == family ? ip.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>This PC's global, non-temporary IPv6 address (the one a AAAA record can keep pointing at).</summary>
    public static Task<string?> StableIPv6Async() => Task.Run(() =>
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6
                            && (u.Address.GetAddressBytes()[0] & 0xE0) == 0x20   // 2000::/3, global unicast
                            && u.SuffixOrigin != SuffixOrigin.Random)            // not a temporary (privacy) address
                .Select(u => u.Address.ToString())
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    });

    /// <summary>The name's current A record; null when it doesn't resolve.</summary>
    public static async Task<string?> ResolveAAsync(string host)
    {
        try
        {
            return (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork)).FirstOrDefault()?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A short lower-case reason for a failed update or test.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        AggregateException { InnerException: { } inner } => Describe(inner),
        TaskCanceledException => "the service took too long to answer",
        HttpRequestException { StatusCode: { } code } => $"the service answered {(int)code} {code}",
        HttpRequestException => "couldn't reach the service — check the internet connection",
        _ => ex.Message,
    };
}
