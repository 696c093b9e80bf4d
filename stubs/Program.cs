// The stand-ins' host: one small web program serving every stand-in in this folder.
// By hand: dotnet run --project stubs --urls "http://127.0.0.1:5080;https://127.0.0.1:5081"
// [--Apollo:Username=admin --Apollo:Password=admin]. Tests start it in-process.
namespace Stubs;

public static class StubHost
{
    /// <summary>Builds the host with every stand-in mapped; the caller adds URLs and starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        // HTTPS (the Apollo stand-in) with a certificate made at start-up.
        var certificate = ApolloHost.Certificate();
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var app = builder.Build();
        LicenceServer.Map(app);
        DnsServices.Map(app);
        ApolloHost.Map(app);
        RelayServer.Map(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
