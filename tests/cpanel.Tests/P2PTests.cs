using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DorraVan.Services.P2P;
using Xunit;

namespace DorraVan.Tests;

public class P2PTests
{
    [Fact]
    public void Address_and_port_rules()
    {
        Assert.Equal("http://relay.lan:47800", ServerLocator.ToBaseUrl("relay.lan"));
        Assert.Equal("http://relay.lan:5000", ServerLocator.ToBaseUrl(" relay.lan:5000/ "));
        Assert.Equal("http://relay.lan:80", ServerLocator.ToBaseUrl("relay.lan:80"));
        Assert.Equal("https://relay.example", ServerLocator.ToBaseUrl("https://relay.example"));

        var nat = new NatInfo { IsPortPredictable = true, AverageDelta = 4, Results = [("s1", 50000), ("s2", 65528)] };
        Assert.Equal([65532], nat.PredictNextPorts(3));
        nat.IsPortPredictable = false;
        Assert.Empty(nat.PredictNextPorts(3));

        foreach (var ip in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.1.1", "100.64.0.1", "127.0.0.1", "169.254.1.1", "::1", "nonsense" })
            Assert.True(UPnPService.IsPrivateIp(ip), ip);
        foreach (var ip in new[] { "172.32.0.1", "100.128.0.1", "203.0.113.5" })
            Assert.False(UPnPService.IsPrivateIp(ip), ip);
    }

    [Fact]
    public async Task Stun_reads_the_xor_mapped_address()
    {
        using var stun = new StunResponder();
        StunClient.SetCustomStunServer("127.0.0.1", stun.Port);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        var mapped = await StunClient.DiscoverAsync(udp, 2000);

        Assert.Equal(("127.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint!).Port), mapped);
    }

    [Fact]
    public async Task Punching_opens_a_path_between_two_sockets_and_fails_when_nobody_answers()
    {
        using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint!).Port;

        var both = await Task.WhenAll(
            HolePunchService.PunchAsync(a, "127.0.0.1", Port(b), durationMs: 3000, intervalMs: 20),
            HolePunchService.PunchAsync(b, "127.0.0.1", Port(a), durationMs: 3000, intervalMs: 20));
        Assert.Equal([true, true], both);

        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Assert.False(await HolePunchService.PunchAsync(c, "127.0.0.1", Port(silent), durationMs: 600, intervalMs: 50));
    }

    [Fact]
    public async Task Api_client_speaks_camel_case_with_its_headers_and_surfaces_server_errors()
    {
        using var server = new HttpRecorder();
        using var api = new ApiClient(5);
        api.Configure(server.BaseUrl + "/", "secret-token");
        ApiClient.LicenceProof = () => "signed-proof";
        try
        {
            server.Answer = """{"success":true,"message":"ok","assignedIp":"10.100.0.7","relayUrl":"relay.lan:47801"}""";
            var reg = await api.RegisterAsync("PC-1", "pubkey", "203.0.113.5", "203.0.113.5:40001", "PC 1", "cone", null);
            Assert.True(reg.Success);
            Assert.Equal("10.100.0.7", reg.AssignedIp);
            Assert.Equal("relay.lan:47801", reg.RelayUrl);
            Assert.Equal("secret-token", server.LastRequest!.Headers[ApiClient.TokenHeader]);
            Assert.Equal("signed-proof", server.LastRequest.Headers[ApiClient.LicenceHeader]);
            var sent = JsonNode.Parse(server.LastBody)!;
            Assert.Equal("PC-1", (string?)sent["clientId"]);
            Assert.Equal("203.0.113.5:40001", (string?)sent["stunEndpoint"]);

            server.Answer = """{"success":true,"peers":[{"clientId":"PC-2","deviceName":"Den","assignedIp":"10.100.0.8","isOnline":true,"isFriend":true}]}""";
            var beat = await api.HeartbeatAsync("PC-1", true, null, null);
            Assert.Equal("Den", Assert.Single(beat.Peers!).DeviceName);

            server.Status = 404;
            server.Answer = """{"error":"Not registered"}""";
            var notRegistered = await Assert.ThrowsAnyAsync<Exception>(() => api.HeartbeatAsync("PC-1", false, null, null));
            Assert.Equal("Not registered", notRegistered.Message);

            server.Status = 200;
            server.Answer = """{"error":"licence_required:stale"}""";
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => api.GetFriendsAsync("PC-1"));
            Assert.Equal("licence_required:stale", refused.Message);
        }
        finally
        {
            ApiClient.LicenceProof = null;
        }
    }
}
