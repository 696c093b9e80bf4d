/*
 * Runs the DNS helper's classes against the stub server's DuckDNS, dynv6, Cloudflare and IP-echo
 * routes, reached because the constructor puts the stub's base URL in the
 * DnsNet.ServiceBaseVariable environment variable. The theory registers an account, pushes an IPv4
 * and an IPv6 address, reads them back from /stub/dns/records, then expects a wrong token to fail
 * with a readable reason. As the variable is process-wide, the unreachable-service test swaps it
 * and restores it in finally.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DorraVan.Services.RemoteAccess;
using Xunit;

namespace DorraVan.Tests;

/// <summary>The DNS helper against the provider and IP-echo stand-in, reached through COLDLINK_SERVICE_BASE.</summary>
public class ColdLinkTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;
    private readonly HttpClient _http = new();

    public ColdLinkTests(StubServer stub)
    {
        _stub = stub;
        Environment.SetEnvironmentVariable(DnsNet.ServiceBaseVariable, stub.BaseUrl);
    }

    private async Task<JsonArray> RecordsAsync() =>
        (await _http.GetFromJsonAsync<JsonArray>(_stub.BaseUrl + "/stub/dns/records"))!;

    /// <summary>
    /// DuckDNS owns the label "gamerhome" of gamerhome.duckdns.org, dynv6 owns the whole host
    /// nas.dynv6.net, and Cloudflare owns the zone home.example, which holds play.home.example.
    /// </summary>
    [Theory]
    [InlineData("duckdns", "gamerhome", "gamerhome.duckdns.org", "gamerhome", null)]
    [InlineData("dynv6", "nas.dynv6.net", "nas.dynv6.net", null, null)]
    [InlineData("cloudflare", "home.example", "play.home.example", null, null)]
    public async Task A_good_token_sets_the_record_and_a_wrong_one_throws(string provider, string owned, string host, string? name, string? zone)
    {
        // A random token per row keeps it apart from accounts registered earlier, since the stub's
        // account list is static and only grows.
        var token = provider + "-token-" + Guid.NewGuid().ToString("N");
        await _http.PostAsync($"{_stub.BaseUrl}/stub/dns/accounts?provider={provider}&token={token}&name={owned}", null);
        var config = new DnsConfig { Provider = provider, Hostname = host, Name = name, Zone = zone, UseIPv6 = true };

        var ipv4 = await DnsNet.PublicIpAsync();
        // The stub's echo answers with the caller's address, which over loopback is 127.0.0.1.
        Assert.Equal("127.0.0.1", ipv4);
        await DnsProviders.UpdateAsync(config, token, ipv4!, "2001:db8::7");

        // DuckDNS records are held under the bare label and the others under the full host, so the
        // duckdns row looks up "gamerhome" and the cloudflare row "play.home.example"; the matches
        // are then keyed by record type.
        var held = (await RecordsAsync()).Where(r => (string?)r!["provider"] == provider && (string?)r["name"] == (provider == "duckdns" ? owned : host))
            .ToDictionary(r => (string)r!["type"]!, r => (string?)r!["content"]);
        Assert.Equal("127.0.0.1", held["A"]);
        Assert.Equal("2001:db8::7", held["AAAA"]);

        // "wrong" matches no account, and the reason text must name the provider and say the
        // request was refused.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => DnsProviders.UpdateAsync(config, "wrong", "203.0.113.9", null));
        var reason = DnsNet.Describe(ex);
        Assert.Contains(DnsProviders.DisplayName(provider), reason);
        Assert.Contains("refused", reason);
    }

    [Fact]
    public async Task Unreachable_service_is_described_readably()
    {
        Environment.SetEnvironmentVariable(DnsNet.ServiceBaseVariable, StubServer.ClosedUrl());
        try
        {
            // With nothing listening, PublicIpAsync gives null rather than throwing.
            Assert.Null(await DnsNet.PublicIpAsync());
            var config = new DnsConfig { Provider = "dynv6", Hostname = "nas.dynv6.net" };
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => DnsProviders.UpdateAsync(config, "t", "203.0.113.9", null));
            Assert.Equal("couldn't reach the service — check the internet connection", DnsNet.Describe(ex));
        }
        finally
        {
            Environment.SetEnvironmentVariable(DnsNet.ServiceBaseVariable, _stub.BaseUrl);
        }
    }

    [Fact]
    public async Task Config_round_trip_and_runs_that_push_nothing()
    {
        var before = (await RecordsAsync()).Count;
        if (File.Exists(ColdLink.ConfigPath)) File.Delete(ColdLink.ConfigPath);
        // With the config deleted, the forced run reports not set up and not skipped, and the
        // unchanged record count shows that nothing was pushed.
        var result = await DnsUpdater.RunAsync(force: true);
        Assert.False(result.Ok);
        Assert.False(result.Skipped);
        Assert.Equal("Not set up yet — save your name first.", result.Message);
        Assert.Equal(before, (await RecordsAsync()).Count);

        Directory.CreateDirectory(ColdLink.HomeDir);
        File.WriteAllText(ColdLink.ConfigPath, """{"provider":"","hostname":"nas.dynv6.net","name":"","zone":"","token":"","homeGatewayMac":""}""");
        try
        {
            // Blank fields load as null, and the blank provider becomes "duckdns".
            var c = DnsConfig.Load()!;
            Assert.Equal("duckdns", c.Provider);
            Assert.Equal("nas.dynv6.net", c.Hostname);
            Assert.Null(c.Name);
            Assert.Null(c.Zone);
            Assert.Null(c.Token);
            Assert.Null(c.HomeGatewayMac);

            // The background run (enforceHome) sits out on a network whose gateway is not the saved home.
            File.WriteAllText(ColdLink.ConfigPath, """{"provider":"dynv6","hostname":"nas.dynv6.net","token":"x","homeGatewayMac":"AA-BB-CC-DD-EE-FF"}""");
            // The run is skipped quietly, and the unchanged record count shows that it pushed
            // nothing.
            var away = await DnsUpdater.RunAsync(force: true, enforceHome: true);
            Assert.True(away.Skipped);
            Assert.True(away.Quiet);
            Assert.Equal(before, (await RecordsAsync()).Count);
        }
        finally
        {
            File.Delete(ColdLink.ConfigPath);
        }
    }

    [Fact]
    public void Home_network_rules()
    {
        // With no first MAC every case counts as home; with one, a null second MAC is not home,
        // and MACs match regardless of case and of dash or colon separators, so
        // "AA-BB-CC-DD-EE-FF" matches "aa:bb:cc:dd:ee:ff" but not "AA-BB-CC-DD-EE-00".
        Assert.True(HomeNetwork.IsHome(null, null));
        Assert.True(HomeNetwork.IsHome(null, "AA-BB-CC-DD-EE-FF"));
        Assert.False(HomeNetwork.IsHome("AA-BB-CC-DD-EE-FF", null));
        Assert.True(HomeNetwork.IsHome("AA-BB-CC-DD-EE-FF", "aa:bb:cc:dd:ee:ff"));
        Assert.False(HomeNetwork.IsHome("AA-BB-CC-DD-EE-FF", "AA-BB-CC-DD-EE-00"));
    }
}
