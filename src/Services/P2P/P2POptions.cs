namespace DorraVan.Services.P2P;

/// <summary>User options for P2P connections.</summary>
public sealed class P2POptions
{
    public string ServerAddress { get; set; } = "";
    /// <summary>
    /// Requests relay-only connections instead of direct paths.
    /// </summary>
    public bool ForceRelay { get; set; }
}
