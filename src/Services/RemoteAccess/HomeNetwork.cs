using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorraVan.Services.RemoteAccess;

/// <summary>Which network this PC is on, told by the default gateway's MAC address.</summary>
public static class HomeNetwork
{
    [DllImport("iphlpapi.dll")]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref int macLength);

    /// <summary>The default gateway's MAC (AA-BB-CC-DD-EE-FF); null when unknown.</summary>
    public static string? Fingerprint() => Gateway()?.Mac;

    /// <summary>No lock is home everywhere; an unknown gateway is never home. MACs compare without case or separator style.</summary>
    public static bool IsHome(string? home, string? current)
    {
        if (home is null) return true;
        if (current is null) return false;
        return Normalize(home) == Normalize(current);
    }

    /// <summary>Locks <paramref name="config"/> to this network; false when the gateway is unknown.</summary>
    public static bool Remember(DnsConfig config)
    {
        if (Gateway() is not { } g) return false;
        config.HomeGatewayMac = g.Mac;
        config.HomeGatewayIp = g.Ip;
        return true;
    }

    private static string Normalize(string mac) =>
        new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    private static (string Ip, string Mac)? Gateway()
    {
        try
        {
            var gateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is null) return null;

            var mac = new byte[6];
            int length = mac.Length;
            if (SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes(), 0), 0, mac, ref length) != 0 || length < 6) return null;
            return (gateway.ToString(), string.Join("-", mac.Select(b => b.ToString("X2"))));
        }
        catch
        {
            // No ARP outside Windows, or no network at all.
            return null;
        }
    }
}
