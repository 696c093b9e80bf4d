/*
 * Checks the peer-to-peer helpers: address, port-prediction and private-range rules, then STUN
 * discovery against a local responder, UDP hole punching between loopback sockets, and the API
 * client's licence refusal against the stub server shared through the class fixture. StunClient's
 * custom server and ApiClient.LicenceProof are static, so whatever one test sets stays set unless
 * it is reset.
 */
using System.Net;
using System.Net.Sockets;
using DorraVan.Services.P2P;
using Stubs;
using Xunit;

namespace DorraVan.Tests;

public class P2PTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;

    public P2PTests(StubServer stub) => _stub = stub;

    [Fact]
    public void Address_and_port_rules()
    {
        // Without a port the default 47800 is appended; surrounding spaces and a trailing slash
        // are dropped, an explicit port is kept even when it is 80, and a URL that already has a
        // scheme comes back unchanged.
        Assert.Equal("http://relay.lan:47800", ServerLocator.ToBaseUrl("relay.lan"));
        Assert.Equal("http://relay.lan:5000", ServerLocator.ToBaseUrl(" relay.lan:5000/ "));
        Assert.Equal("http://relay.lan:80", ServerLocator.ToBaseUrl("relay.lan:80"));
        Assert.Equal("https://relay.example", ServerLocator.ToBaseUrl("https://relay.example"));

        var nat = new NatInfo { IsPortPredictable = true, AverageDelta = 4, Results = [("s1", 50000), ("s2", 65528)] };
        // The last result 65528 plus the average step 4 gives 65532; the next step would be 65536,
        // past the highest port, so asking for three ports yields one.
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

        // On loopback no address translation happens, so the mapped address must be the socket's
        // own port.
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
        // The silent socket is bound but never replies, so punching toward it uses up its 600 ms
        // and returns false.
        Assert.False(await HolePunchService.PunchAsync(c, "127.0.0.1", Port(silent), durationMs: 600, intervalMs: 50));
    }

    [Fact]
    public async Task Api_client_sends_the_licence_proof_and_surfaces_the_relay_refusal()
    {
        using var api = new ApiClient(5);
        api.Configure(_stub.BaseUrl + "/relay/", "api-token");
        try
        {
            ApiClient.LicenceProof = null;
            var missing = await Assert.ThrowsAnyAsync<Exception>(() => api.RegisterAsync("PC-1", "pubkey", "203.0.113.5", null, "PC 1", "cone", null));
            Assert.Equal("licence_required:missing", missing.Message);

            ApiClient.LicenceProof = () => "not-a-licence";
            var invalid = await Assert.ThrowsAnyAsync<Exception>(() => api.GetFriendsAsync("PC-1"));
            Assert.Equal("licence_required:invalid", invalid.Message);
        }
        finally
        {
            // Clears the static provider so later tests start without a proof.
            ApiClient.LicenceProof = null;
        }
    }
}
