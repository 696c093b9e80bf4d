// Stand-in for the AlteTix licence server (LicenseConfig.ServerUrl, "?a=<action>"). It always
// refuses: no key or token is made for the licence here. Sunset URLs are not mapped, so they answer 404.
namespace Stubs;

public static class LicenceServer
{
    public static void Map(WebApplication app)
    {
        app.MapMethods("/api/lic.php", ["GET", "POST"], (string? a) => a switch
        {
            "activate" => Results.Json(new { ok = false, error = "bad_key" }),
            "check" => Results.Json(new { ok = false, error = "unknown_app" }),
            _ => Results.Json(new { ok = false }),
        });
    }
}
