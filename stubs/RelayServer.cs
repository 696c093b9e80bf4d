// Stand-in for the friends add-on's relay server (ApiClient's base URL), mapped under /relay.
// The real server takes the licence proof that every request carries (header X-Licence-Proof)
// and answers {"error":"licence_required:<code>"} when it does not hold. No licence can be had
// here (the licence stand-in always refuses and no token is made), so this one refuses every
// request: licence_required:missing without the header, licence_required:invalid with one.
namespace Stubs;

public static class RelayServer
{
    private const string LicenceHeader = "X-Licence-Proof";

    public static void Map(WebApplication app)
    {
        app.MapMethods("/relay/{**path}", ["GET", "POST"], (HttpRequest request) =>
        {
            var code = request.Headers.ContainsKey(LicenceHeader) ? "invalid" : "missing";
            return Results.Json(new { error = "licence_required:" + code }, statusCode: StatusCodes.Status403Forbidden);
        });
    }
}
