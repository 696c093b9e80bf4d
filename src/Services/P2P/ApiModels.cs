/*
 * Plain data classes that ApiClient fills from the server's replies. PeerInfo and FriendInfo pin
 * each JSON name with an attribute. The response classes rely on ApiClient's camelCase,
 * case-insensitive options, so P2pEstablishedBy matches "p2pEstablishedBy". Fields the server
 * leaves out keep their initialisers: empty strings, false, zero, or null for the nullable ones.
 */
using System.Text.Json.Serialization;

namespace DorraVan.Services.P2P;

// The relay server's answers, as ApiClient reads them (camelCase JSON).

/// <summary>One PC as the server lists it. The engine forwards these in its events, which the
/// friends page reads by these JSON names.</summary>
public sealed class PeerInfo
{
    /// <summary>
    /// An absent field reads as the empty string, so the id can be compared without a null check.
    /// </summary>
    [JsonPropertyName("clientId")] public string ClientId { get; set; } = "";
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("assignedIp")] public string AssignedIp { get; set; } = "";
    [JsonPropertyName("publicKey")] public string PublicKey { get; set; } = "";
    [JsonPropertyName("isOnline")] public bool IsOnline { get; set; }
    [JsonPropertyName("isFriend")] public bool IsFriend { get; set; }
    [JsonPropertyName("isSelf")] public bool IsSelf { get; set; }
    [JsonPropertyName("allowsMe")] public bool AllowsMe { get; set; }
    /// <summary>
    /// Kept as the server's text; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("lastSeen")] public string? LastSeen { get; set; }
}

/// <summary>A friend, as the server lists it and as the offline cache keeps it.</summary>
public sealed class FriendInfo
{
    /// <summary>
    /// Fewer fields than PeerInfo: no public key and no self, friend or allow flags.
    /// </summary>
    [JsonPropertyName("clientId")] public string ClientId { get; set; } = "";
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("assignedIp")] public string AssignedIp { get; set; } = "";
    [JsonPropertyName("isOnline")] public bool IsOnline { get; set; }
    [JsonPropertyName("lastSeen")] public string? LastSeen { get; set; }
}

public sealed class HealthResponse
{
    public int ConnectedPeers { get; set; }
    public bool HeartbeatPunch { get; set; }
    public bool Cloud { get; set; }
    /// <summary>
    /// Null, not an empty list, when the server sends none.
    /// </summary>
    public List<string>? LanIps { get; set; }
}

public sealed class RegisterResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string AssignedIp { get; set; } = "";
    public string? RelayUrl { get; set; }
}

public sealed class PeerListResponse
{
    /// <summary>
    /// Null when the reply has no peers field, so callers must check before enumerating.
    /// </summary>
    public List<PeerInfo>? Peers { get; set; }
}

public sealed class PinResponse
{
    public string Pin { get; set; } = "";
}

public sealed class HeartbeatResponse
{
    public bool Success { get; set; }
    public List<PeerInfo>? Peers { get; set; }
    /// <summary>
    /// Each of these strings is null unless this heartbeat reply includes it.
    /// </summary>
    public string? P2pEstablishedBy { get; set; }
    public string? P2pEstablishedStun { get; set; }
    public string? P2pEstablishedKey { get; set; }
    public string? P2pEstablishedIp { get; set; }
    public string? PendingPunchFrom { get; set; }
    public string? PendingPunchStun { get; set; }
}

/// <summary>A friend to punch towards, with every address the server knows for it.</summary>
public sealed class PunchTarget
{
    public string ClientId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string AssignedIp { get; set; } = "";
    public string? StunEndpoint { get; set; }
    public string? LocalEndpoint { get; set; }
    public string? UpnpEndpoint { get; set; }
    public string? PublicIp { get; set; }
    public string? NatType { get; set; }
    public bool IsReady { get; set; }
}

public sealed class PunchAllResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Both lists start empty, so a reply that omits them can be enumerated directly.
    /// </summary>
    public List<PunchTarget> Targets { get; set; } = [];
    public List<PunchTarget> TargetingMe { get; set; } = [];
}

public sealed class RelaySessionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Zero when the reply carries no port.
    /// </summary>
    public int Port { get; set; }
    public string? Ticket { get; set; }
    public string? RelayUrl { get; set; }
}

public sealed class FriendListResponse
{
    /// <summary>
    /// Starts empty, so an absent friends field gives an empty list rather than null.
    /// </summary>
    public List<FriendInfo> Friends { get; set; } = [];
}

public sealed class AddFriendResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string FriendId { get; set; } = "";
    public string FriendName { get; set; } = "";
}
