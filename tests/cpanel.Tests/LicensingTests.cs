/*
 * Runs the add-on's licence and update checks against the stub server's licence route, which
 * answers ok:false to every action. xUnit builds a new instance for each test, so each test
 * configures AlteTixLicense with the stub's URL and gets its own temporary store folder, which is
 * deleted in Dispose.
 */
using AlteTix.Licensing;
using Xunit;

namespace DorraVan.Tests;

/// <summary>The add-on's licence, configured as P2PAddon does, against the always-refusing stand-in.</summary>
public class LicensingTests : IClassFixture<StubServer>, IDisposable
{
    private readonly string _store = Directory.CreateTempSubdirectory("lic").FullName;

    public LicensingTests(StubServer stub) => Configure(stub.BaseUrl);

    private void Configure(string baseUrl)
    {
        // The sunset URL points at a path the stub does not map, so it answers 404.
        AlteTixLicense.Configure(new LicenseConfig
        {
            AppId = "YOUR_APP_ID", AppName = "ColdStream Play with Friends", AppVersion = "1.1.0", Language = "en",
            ServerUrl = baseUrl + "/api/lic.php",
            SunsetUrls = [baseUrl + "/continuity/sunset.token"],
        });
        AlteTixLicense.StoreDirectoryOverride = _store;
    }

    public void Dispose() => Directory.Delete(_store, true);

    [Fact]
    public async Task Start_without_a_saved_licence_is_refused_by_the_server()
    {
        var state = await AlteTixLicense.StartAsync();
        Assert.False(state.IsAllowed);
        // The server's refusal gives LicenseStatus.Error, not NeedsInternet, which the next test
        // shows is kept for an unreachable server.
        Assert.Equal(LicenseStatus.Error, state.Status);
        Assert.Equal("ColdStream Play with Friends is not available for activation right now. Please contact support.", state.Message);
    }

    [Fact]
    public async Task Start_with_the_server_unreachable_needs_internet()
    {
        Configure(StubServer.ClosedUrl());
        var state = await AlteTixLicense.StartAsync();
        Assert.Equal(LicenseStatus.NeedsInternet, state.Status);
        Assert.False(state.IsAllowed);
    }

    [Fact]
    public async Task Activation_with_a_short_or_refused_key_saves_nothing()
    {
        var shortKey = await AlteTixLicense.ActivateAsync("CB-1234");
        Assert.False(shortKey.Success);
        Assert.Equal("Please enter the full licence key (it starts with CB-).", shortKey.Message);

        var refused = await AlteTixLicense.ActivateAsync("CB-AAAA-BBBB-CCCC-DDDD-EEEE");
        Assert.False(refused.Success);
        Assert.Equal("That key isn't valid for ColdStream Play with Friends. Check it and try again.", refused.Message);

        // Neither failed activation leaves a saved licence or a current token.
        Assert.False(LicenseStore.Exists());
        Assert.Null(AlteTixLicense.CurrentToken);
    }

    [Fact]
    public void Forged_and_malformed_tokens_are_rejected()
    {
        // The payload is shaped like licence claims for this app and device, then
        // base64url-encoded (no padding, '+' to '-', '/' to '_') and joined by a dot to 64 random
        // bytes as the signature part.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            kind = "licence", app = "YOUR_APP_ID", dev = DeviceId.Get(), status = "active", iat = 1_700_000_000,
        });
        string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var forged = B64(System.Text.Encoding.UTF8.GetBytes(payload)) + "." + B64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));

        foreach (var token in new[] { forged, "not-a-token", "a.b.c", "", null })
        {
            Assert.Null(SignedToken.VerifyFor(token, "YOUR_APP_ID", DeviceId.Get()));
            Assert.Null(SignedToken.VerifySunset(token, "YOUR_APP_ID"));
        }

        // Even with the forged token in the store, CurrentToken stays null.
        LicenseStore.Save(new SavedLicence { Token = forged, LastCheck = 1 });
        Assert.Null(AlteTixLicense.CurrentToken);
    }

    [Fact]
    public async Task Update_check_against_the_refusing_server_could_not_check()
    {
        // The update check hits the same refusing server and reports that it could not check,
        // rather than that no update exists.
        var info = await UpdateService.CheckAsync();
        Assert.False(info.UpdateAvailable);
        Assert.Equal("Couldn't check for updates right now.", info.Message);
    }
}
