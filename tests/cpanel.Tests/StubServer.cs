/*
 * Hosts the stub endpoints in-process as an xUnit async fixture: InitializeAsync builds the app
 * with the Apollo credentials passed as command-line configuration, binds HTTP and HTTPS on port 0
 * so the OS picks free ports, and after start reads the real addresses back from the server;
 * DisposeAsync stops it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorraVan.Tests;

/// <summary>The stand-ins of stubs/, started in-process on 127.0.0.1 with a free port.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? _app;

    public const string ApolloUser = "admin";
    public const string ApolloPassword = "stand-in-secret";

    public string BaseUrl { get; private set; } = "";
    /// <summary>The HTTPS port (the Apollo host stand-in).</summary>
    public int HttpsPort { get; private set; }

    public async Task InitializeAsync()
    {
        _app = Stubs.StubHost.Build([$"--Apollo:Username={ApolloUser}", $"--Apollo:Password={ApolloPassword}"]);
        _app.Urls.Add("http://127.0.0.1:0");
        _app.Urls.Add("https://127.0.0.1:0");
        await _app.StartAsync();
        // The bound ports are known only after StartAsync, and the addresses feature reports them
        // with the chosen port numbers.
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        BaseUrl = addresses.First(a => a.StartsWith("http:"));
        HttpsPort = new Uri(addresses.First(a => a.StartsWith("https:"))).Port;
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static string ClosedUrl()
    {
        // Binding port 0 and stopping at once yields a port that was free a moment ago and now has
        // no listener.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
