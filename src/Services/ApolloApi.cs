using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorraVan.Models;

namespace DorraVan.Services
{
    /// <summary>
    /// Thin client for Apollo's authenticated HTTPS endpoints.
    /// The web UI runs on the base port + 1 and also serves the small management JSON API:
    /// POST /api/login, /api/pin, /api/otp, /api/clients/update, /api/clients/disconnect,
    /// /api/clients/unpair, /api/clients/unpair-all and GET /api/clients/list.
    /// </summary>
    public sealed class ApolloApi : IDisposable
    {
        private HttpClient? _http;
        private CookieContainer _cookies = new();

        public string Host { get; private set; } = "localhost";
        public int Port { get; private set; } = ApolloLocator.DefaultWebPort;
        // An IPv6 host such as ::1 goes in brackets, or the port would read as part of it.
        public string BaseUrl => $"https://{(Host.Contains(':') && !Host.StartsWith('[') ? $"[{Host}]" : Host)}:{Port}";
        public bool IsAuthenticated { get; private set; }
        public string? Platform { get; private set; }
        public int StreamPort => Port - 1;

        public void Configure(string host, int port, bool ignoreCertificateErrors)
        {
            Host = string.IsNullOrWhiteSpace(host) ? "localhost" : host.Trim();
            Port = port;
            IsAuthenticated = false;
            _http?.Dispose();
            _cookies = new CookieContainer();

            var handler = new HttpClientHandler
            {
                CookieContainer = _cookies,
                UseCookies = true,
                AllowAutoRedirect = false
            };
            if (ignoreCertificateErrors)
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(BaseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(15)
            };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        private HttpClient Client =>
            _http ?? throw new ApolloApiException("Connection is not configured yet.", null);

        public async Task LoginAsync(string username, string password, CancellationToken ct = default)
        {
            var body = JsonSerializer.Serialize(new { username, password });
            HttpResponseMessage response;
            try
            {
                response = await Client.PostAsync("api/login", MakeJson(body), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new ApolloApiException($"Could not reach Apollo at {BaseUrl}. Is it running?", ex);
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new ApolloApiException("Login failed — check the username and password.", null);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Older builds without the JSON login API: the web UI uses HTTP Basic auth.
            }
            else if (!response.IsSuccessStatusCode)
            {
                throw new ApolloApiException($"Login failed — server returned {(int)response.StatusCode}.", null);
            }

            // Send Basic credentials on every request.
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            var list = await ListClientsAsync(ct).ConfigureAwait(false);
            Platform = list.Platform;
            IsAuthenticated = true;
        }

        public async Task<ClientListResponse> ListClientsAsync(CancellationToken ct = default)
        {
            var json = await SendAsync(HttpMethod.Get, "api/clients/list", null, ct).ConfigureAwait(false);
            return Deserialize<ClientListResponse>(json) ?? new ClientListResponse();
        }

        public Task<ApiStatusResponse> PairPinAsync(string pin, string? deviceName, CancellationToken ct = default) =>
            PostJsonAsync<ApiStatusResponse>("api/pin", JsonSerializer.Serialize(new { pin, name = deviceName ?? "" }), ct);

        public Task<OtpResponse> RequestOtpAsync(string passphrase, string? deviceName, CancellationToken ct = default) =>
            PostJsonAsync<OtpResponse>("api/otp", JsonSerializer.Serialize(new { passphrase, name = deviceName ?? "" }), ct);

        public Task<ApiStatusResponse> UpdateClientAsync(ClientUpdateRequest request, CancellationToken ct = default) =>
            PostJsonAsync<ApiStatusResponse>("api/clients/update", JsonSerializer.Serialize(request, Json), ct);

        public Task<ApiStatusResponse> DisconnectAsync(string uuid, CancellationToken ct = default) =>
            PostJsonAsync<ApiStatusResponse>("api/clients/disconnect", JsonSerializer.Serialize(new { uuid }), ct);

        public Task<ApiStatusResponse> UnpairAsync(string uuid, CancellationToken ct = default) =>
            PostJsonAsync<ApiStatusResponse>("api/clients/unpair", JsonSerializer.Serialize(new { uuid }), ct);

        public Task<ApiStatusResponse> UnpairAllAsync(CancellationToken ct = default) =>
            PostJsonAsync<ApiStatusResponse>("api/clients/unpair-all", "{}", ct);

        // ---------------------------------------------------------------- plumbing

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        private static StringContent MakeJson(string body) =>
            new(body, Encoding.UTF8, "application/json");

        private async Task<T> PostJsonAsync<T>(string path, string body, CancellationToken ct)
            where T : new()
        {
            var json = await SendAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
            return Deserialize<T>(json) ?? new T();
        }

        private async Task<string> SendAsync(HttpMethod method, string path, string? body, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = MakeJson(body);

            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ApolloApiException($"Timed out talking to {BaseUrl}.", null);
            }
            catch (Exception ex)
            {
                throw new ApolloApiException($"Could not reach Apollo at {BaseUrl}. Is it running?", ex);
            }

            using (response)
            {
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden)
                {
                    IsAuthenticated = false;
                    throw new ApolloApiException("Session expired or credentials rejected. Please sign in again.", null);
                }
                if (!response.IsSuccessStatusCode)
                    throw new ApolloApiException($"{path} returned {(int)response.StatusCode} {response.ReasonPhrase}.", null);

                return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
        }

        private static T? Deserialize<T>(string? payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return default;
            try
            {
                return JsonSerializer.Deserialize<T>(payload, Json);
            }
            catch (JsonException ex)
            {
                throw new ApolloApiException("Apollo returned an unexpected response.", ex);
            }
        }

        public void Dispose() => _http?.Dispose();
    }
}
