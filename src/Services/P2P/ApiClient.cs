/*
 * Wraps each relay-server endpoint as a one-line method that names the verb, the path and an
 * anonymous body, and sends all of them through SendAsync. SendAsync writes the body as JSON and
 * attaches the API token and, when the static LicenceProof callback yields text, the licence
 * proof. It then turns the reply into the typed answer or an exception. Configure must run first,
 * because every URL is BaseUrl plus the path. Endpoints with nothing to return ask for object and
 * drop it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorraVan.Services.P2P;

/// <summary>
/// The relay server's HTTP API: presence, friends, punch signalling and relay sessions. JSON in
/// camelCase both ways; an answer with an <c>error</c> field, or a failed status, throws with the
/// server's own text (the engine looks for "Not registered", the page for "licence_required:").
/// </summary>
public sealed class ApiClient : IDisposable
{
    public const string TokenHeader = "X-API-Token";
    public const string LicenceHeader = "X-Licence-Proof";

    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on read, so the model
    /// classes need no attributes. Null members of the anonymous bodies are written out as null,
    /// not left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Empty until Configure; any call made before then still sends the header with this empty
    /// value.
    /// </summary>
    private string _apiToken = "";

    /// <summary>The add-on's signed licence token, read on every request; null sends none.</summary>
    public static Func<string?>? LicenceProof { get; set; }

    public string BaseUrl { get; private set; } = "";

    public ApiClient(int timeoutSeconds)
    {
        // When a request outlasts this, HttpClient cancels it and the call throws
        // TaskCanceledException instead of a server message.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    public void Configure(string baseUrl, string apiToken)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _apiToken = apiToken;
    }

    public Task<HealthResponse> HealthCheckAsync() => SendAsync<HealthResponse>(HttpMethod.Get, "/health");

    public Task<RegisterResponse> RegisterAsync(string clientId, string publicKey, string publicIp,
        string? stunEndpoint, string deviceName, string natType, string? lanEndpoint) =>
        SendAsync<RegisterResponse>(HttpMethod.Post, "/register",
            new { clientId, publicKey, publicIp, stunEndpoint, deviceName, natType, lanEndpoint });

    public Task<HeartbeatResponse> HeartbeatAsync(string clientId, bool punchReady, string? stunEndpoint, string? targetId) =>
        SendAsync<HeartbeatResponse>(HttpMethod.Post, "/heartbeat", new { clientId, punchReady, stunEndpoint, targetId });

    /// <summary>
    /// The id travels in the query string, so it is escaped; a GET with no body sends no Content.
    /// </summary>
    public Task<PeerListResponse> GetPeersAsync(string clientId) =>
        SendAsync<PeerListResponse>(HttpMethod.Get, "/peers?clientId=" + Uri.EscapeDataString(clientId));

    public Task<PinResponse> GeneratePinAsync(string clientId) =>
        SendAsync<PinResponse>(HttpMethod.Post, "/pin", new { clientId });

    public Task PunchReadyAsync(string clientId, string? stunEndpoint, string? targetId) =>
        SendAsync<object>(HttpMethod.Post, "/punch-ready", new { clientId, stunEndpoint, targetId });

    public Task OfflineAsync(string clientId) => SendAsync<object>(HttpMethod.Post, "/offline", new { clientId });

    public Task ReportStunAsync(string clientId, string stunEndpoint) =>
        SendAsync<object>(HttpMethod.Post, "/report-stun", new { clientId, stunEndpoint });

    public Task ReportUpnpAsync(string clientId, string upnpEndpoint) =>
        SendAsync<object>(HttpMethod.Post, "/report-upnp", new { clientId, upnpEndpoint });

    public Task ReportP2PAsync(string clientId, string targetId, string? endpoint, string publicKey, string assignedIp) =>
        SendAsync<object>(HttpMethod.Post, "/report-p2p", new { clientId, targetId, endpoint, publicKey, assignedIp });

    public Task<PunchAllResponse> PunchAllFriendsAsync(string clientId, string? stunEndpoint, string? upnpEndpoint, string? lanEndpoint) =>
        SendAsync<PunchAllResponse>(HttpMethod.Post, "/punch-all", new { clientId, stunEndpoint, upnpEndpoint, lanEndpoint });

    public Task<RelaySessionResponse> RelaySessionAsync(string clientId, string peerId) =>
        SendAsync<RelaySessionResponse>(HttpMethod.Post, "/relay-session", new { clientId, peerId });

    /// <summary>
    /// Same endpoint as RelaySessionAsync; only the extra ticket field in the body differs.
    /// </summary>
    public Task<RelaySessionResponse> RelaySessionWithTicketAsync(string clientId, string peerId, string ticket) =>
        SendAsync<RelaySessionResponse>(HttpMethod.Post, "/relay-session", new { clientId, peerId, ticket });

    public Task<FriendListResponse> GetFriendsAsync(string clientId) =>
        SendAsync<FriendListResponse>(HttpMethod.Get, "/friends?clientId=" + Uri.EscapeDataString(clientId));

    public Task<AddFriendResponse> AddFriendByPinAsync(string clientId, string pin) =>
        SendAsync<AddFriendResponse>(HttpMethod.Post, "/friends/add", new { clientId, pin });

    public Task RemoveFriendAsync(string clientId, string friendId) =>
        SendAsync<object>(HttpMethod.Post, "/friends/remove", new { clientId, friendId });

    public Task SetFriendAllowAsync(string clientId, string friendId, bool allowed) =>
        SendAsync<object>(HttpMethod.Post, "/friends/allow", new { clientId, friendId, allowed });

    /// <summary>
    /// The new() constraint lets an empty or JSON-null reply still produce a default T rather than
    /// null.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null) where T : new()
    {
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        req.Headers.TryAddWithoutValidation(TokenHeader, _apiToken);
        // The callback is static, so every ApiClient shares it, and it is invoked again for each
        // request; a null callback, a null result or an empty string leaves the header off.
        if (LicenceProof?.Invoke() is { Length: > 0 } proof) req.Headers.TryAddWithoutValidation(LicenceHeader, proof);

        using var resp = await _http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        JsonNode? answer = null;
        // Non-JSON text is tolerated only on a failed status; on a success status the
        // JsonException reaches the caller.
        try { answer = text.Length > 0 ? JsonNode.Parse(text) : null; }
        catch (JsonException) when (!resp.IsSuccessStatusCode) { /* a plain-text failure: its text is the reason */ }

        // The error field is checked before the status, so a reply carrying one throws even with a
        // 2xx code.
        if (answer is JsonObject o && o["error"] is { } error)
            throw new Exception(error.ToString());
        if (!resp.IsSuccessStatusCode)
            throw new Exception(text.Length > 0 ? text : $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        // JsonNode.Parse returns null for the literal null, so that reply also lands on new T().
        return answer is null ? new T() : answer.Deserialize<T>(Json) ?? new T();
    }

    public void Dispose() => _http.Dispose();
}
