/*
 * Checks ApolloApi sign-in, pairing, editing, kicking and unpairing against the stub server's
 * Apollo endpoints over HTTPS, while a plain HttpClient plays the phone through the
 * /stub/apollo/phone routes. Each phone call sets up what the panel then acts on: pair yields a
 * PIN for PairPinAsync, RequestOtpAsync yields a code the phone redeems, and connect marks a
 * client for DisconnectAsync. Tests that count devices call UnpairAllAsync first, since other
 * tests sharing the fixture may have left clients paired.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DorraVan.Models;
using DorraVan.Services;
using Xunit;

namespace DorraVan.Tests;

/// <summary>ApolloApi as ShellViewModel drives it (Configure, then LoginAsync) against the Apollo host stand-in.</summary>
public class ApolloApiTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;
    /// <summary>
    /// The phone routes lie outside the stub's authorized /api group, so this client sends no
    /// credentials and reaches them at BaseUrl.
    /// </summary>
    private readonly HttpClient _phone = new();

    public ApolloApiTests(StubServer stub) => _stub = stub;

    private async Task<ApolloApi> SignedInAsync()
    {
        var api = new ApolloApi();
        // Certificate errors are ignored because the stub's HTTPS certificate is self-signed and
        // made anew each start.
        api.Configure("127.0.0.1", _stub.HttpsPort, ignoreCertificateErrors: true);
        await api.LoginAsync(StubServer.ApolloUser, StubServer.ApolloPassword);
        return api;
    }

    private async Task<JsonObject> PhoneAsync(string path) =>
        (await (await _phone.PostAsync(_stub.BaseUrl + "/stub/apollo/phone/" + path, null)).Content.ReadFromJsonAsync<JsonObject>())!;

    private static async Task<List<NamedCertDto>> ListAsync(ApolloApi api) => (await api.ListClientsAsync()).NamedCerts!;

    [Fact]
    public async Task Sign_in_with_the_right_and_wrong_password_and_to_a_closed_port()
    {
        using var api = await SignedInAsync();
        Assert.True(api.IsAuthenticated);
        Assert.Equal("windows", api.Platform);

        using var wrong = new ApolloApi();
        wrong.Configure("127.0.0.1", _stub.HttpsPort, ignoreCertificateErrors: true);
        var refused = await Assert.ThrowsAsync<ApolloApiException>(() => wrong.LoginAsync(StubServer.ApolloUser, "guess"));
        Assert.Equal("Login failed — check the username and password.", refused.Message);
        Assert.False(wrong.IsAuthenticated);

        using var nowhere = new ApolloApi();
        var port = new Uri(StubServer.ClosedUrl()).Port;
        nowhere.Configure("127.0.0.1", port, ignoreCertificateErrors: true);
        var unreachable = await Assert.ThrowsAsync<ApolloApiException>(() => nowhere.LoginAsync("admin", "admin"));
        Assert.Equal($"Could not reach Apollo at https://127.0.0.1:{port}. Is it running?", unreachable.Message);
    }

    [Fact]
    public async Task Pairing_by_pin_and_by_one_time_code()
    {
        using var api = await SignedInAsync();
        await api.UnpairAllAsync();

        var pin = (string)(await PhoneAsync("pair?name=Pixel"))["pin"]!;
        // Picks a PIN that cannot be the pending one: a PIN of 4821 gives "0000", and a PIN of
        // "0000" gives "1111"; the stub finds no waiting phone, answers status false and adds no
        // client.
        var other = pin == "0000" ? "1111" : "0000";
        Assert.False((await api.PairPinAsync(other, "Living room")).Status);
        Assert.Empty(await ListAsync(api));
        Assert.True((await api.PairPinAsync(pin, "Living room")).Status);
        // The non-blank name sent with the PIN, "Living room", replaces the phone's own name
        // "Pixel".
        Assert.Equal("Living room", Assert.Single(await ListAsync(api)).Name);

        var otp = await api.RequestOtpAsync("tea-time", "Tablet");
        Assert.True(otp.Status);
        // A wrong passphrase fails without using up the code, so the next call with the right one
        // still succeeds.
        Assert.False((bool)(await PhoneAsync($"otp?name=Tab&otp={otp.Otp}&passphrase=wrong"))["status"]!);
        Assert.True((bool)(await PhoneAsync($"otp?name=Tab&otp={otp.Otp}&passphrase=tea-time"))["status"]!);
        // The stored name is "Tablet" from the request, not the phone's "Tab"; Contains allows for
        // "Living room" still being paired.
        Assert.Contains(await ListAsync(api), c => c.Name == "Tablet");
    }

    [Fact]
    public async Task Edit_kick_and_unpair_devices()
    {
        using var api = await SignedInAsync();
        await api.UnpairAllAsync();
        foreach (var name in new[] { "Phone A", "Phone B" })
            await api.PairPinAsync((string)(await PhoneAsync($"pair?name={Uri.EscapeDataString(name)}"))["pin"]!, name);
        var a = (await ListAsync(api)).Single(c => c.Name == "Phone A");

        // Fields the request leaves null keep their stored values in the stub, so only the name
        // and the permissions change here.
        var update = new ClientUpdateRequest { Uuid = a.Uuid, Name = "Guest phone", Perm = (uint)(Perm.ViewStreams | Perm.InputController) };
        Assert.True((await api.UpdateClientAsync(update)).Status);
        var edited = (await ListAsync(api)).Single(c => c.Uuid == a.Uuid);
        Assert.Equal("Guest phone", edited.Name);
        Assert.Equal((uint)(Perm.ViewStreams | Perm.InputController), edited.Perm);

        // Connecting first makes DisconnectAsync observable as Connected going from true to false.
        await PhoneAsync($"connect?uuid={a.Uuid}");
        Assert.True((await ListAsync(api)).Single(c => c.Uuid == a.Uuid).Connected);
        Assert.True((await api.DisconnectAsync(a.Uuid)).Status);
        Assert.False((await ListAsync(api)).Single(c => c.Uuid == a.Uuid).Connected);

        Assert.True((await api.UnpairAsync(a.Uuid)).Status);
        Assert.Equal("Phone B", Assert.Single(await ListAsync(api)).Name);
        Assert.True((await api.UnpairAllAsync()).Status);
        Assert.Empty(await ListAsync(api));
    }
}
