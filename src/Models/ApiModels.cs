/*
 * Declares the JSON shapes exchanged with the host's client API: the client list, status and
 * one-time password replies, and the body sent to update a client. Every bool and uint property
 * outside the update request carries one of the two lenient converters. As a result, true, 1 and
 * "true" all read as true, and most unexpected tokens fall back to false or 0 instead of failing.
 * The update request has no converters, so its values go out as plain JSON literals and numbers.
 */
namespace DorraVan.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

/// Keeps a JSON bool field forgiving: accepts true/false, a number
/// (non-zero = true) or a string ("true"/"false", or "1" for true).
public sealed class LenientBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// bool.TryParse ignores case, so "TRUE" reads as true, while a string such as "yes" fails it,
    /// differs from "1" and reads as false. A fractional number such as 0.5 makes GetInt64 throw
    /// rather than count as non-zero.
    /// </summary>
    public override bool Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        r.TokenType switch
        {
            JsonTokenType.True            => true,
            JsonTokenType.False           => false,
            JsonTokenType.Number          => r.GetInt64() != 0,
            JsonTokenType.String
                => bool.TryParse((string?)r.GetString(), out var b) ? b
                   : r.GetString() == "1",
            JsonTokenType.Null            => false,
            _                             => false
        };
    /// <summary>
    /// Writing always emits a JSON true or false literal, whatever form was read.
    /// </summary>
    public override void Write(Utf8JsonWriter w, bool v, JsonSerializerOptions o)
        => w.WriteBooleanValue(v);
}

/// Same, for a uint: accepts a number or a numeric string; anything else reads as 0.
public sealed class LenientUIntConverter : JsonConverter<uint>
{
    /// <summary>
    /// The number cast runs unchecked by default, so -1 becomes 4294967295, while the string "-1"
    /// fails uint.TryParse and reads as 0.
    /// </summary>
    public override uint Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        r.TokenType switch
        {
            JsonTokenType.Number => (uint)r.GetInt64(),
            JsonTokenType.String
                => (uint)(uint.TryParse((string?)r.GetString(), out var i) ? i : 0),
            _                             => 0u
        };
    public override void Write(Utf8JsonWriter w, uint v, JsonSerializerOptions o)
        => w.WriteNumberValue(v);
}

// A single "do" / "undo" command entry of a client.
public sealed class HostCommandDto
{
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "";

    [JsonPropertyName("elevated"), JsonConverter(typeof(LenientBoolConverter))]
    public bool Elevated { get; set; }
}

// A paired client as listed by the host.
public sealed class NamedCertDto
{
    [JsonPropertyName("perm"),  JsonConverter(typeof(LenientUIntConverter))]
    public uint Perm { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("connected"), JsonConverter(typeof(LenientBoolConverter))]
    public bool Connected { get; set; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";

    /// <summary>
    /// No converter is attached, so a missing or null display_mode stays null.
    /// </summary>
    [JsonPropertyName("display_mode")]
    public string? DisplayMode { get; set; }

    [JsonPropertyName("allow_client_commands"), JsonConverter(typeof(LenientBoolConverter))]
    public bool AllowClientCommands { get; set; }

    [JsonPropertyName("enable_legacy_ordering"), JsonConverter(typeof(LenientBoolConverter))]
    public bool EnableLegacyOrdering { get; set; }

    [JsonPropertyName("always_use_virtual_display"), JsonConverter(typeof(LenientBoolConverter))]
    public bool AlwaysUseVirtualDisplay { get; set; }

    /// <summary>
    /// Missing do or undo arrays deserialize as null, not as empty lists.
    /// </summary>
    [JsonPropertyName("do")]
    public List<HostCommandDto>? Do { get; set; }

    [JsonPropertyName("undo")]
    public List<HostCommandDto>? Undo { get; set; }
}

// The host's client list reply.
public sealed class ClientListResponse
{
    /// <summary>
    /// A null or absent status reads as false, the same as an explicit failure.
    /// </summary>
    [JsonPropertyName("status"), JsonConverter(typeof(LenientBoolConverter))]
    public bool Status { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("named_certs")]
    public List<NamedCertDto>? NamedCerts { get; set; }

}

// A plain status/message reply.
public sealed class ApiStatusResponse
{
    [JsonPropertyName("status"), JsonConverter(typeof(LenientBoolConverter))]
    public bool Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// Reply to a one-time password request.
public sealed class OtpResponse
{
    [JsonPropertyName("status"), JsonConverter(typeof(LenientBoolConverter))]
    public bool Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("otp")]
    public string? Otp { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("ip")]
    public string? Ip { get; set; }
}

/// Body of a client update request.
public sealed class ClientUpdateRequest
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("display_mode")]
    public string DisplayMode { get; set; } = "";

    /// <summary>
    /// Without a converter, deserialising these bools accepts only JSON true or false literals; a
    /// string or number throws.
    /// </summary>
    [JsonPropertyName("allow_client_commands")]
    public bool AllowClientCommands { get; set; }

    [JsonPropertyName("enable_legacy_ordering")]
    public bool EnableLegacyOrdering { get; set; }

    [JsonPropertyName("always_use_virtual_display")]
    public bool AlwaysUseVirtualDisplay { get; set; }

    [JsonPropertyName("perm")]
    public uint Perm { get; set; }

    /// <summary>
    /// Initialised empty so an update with no commands serialises "do": [] rather than null.
    /// </summary>
    [JsonPropertyName("do")]
    public List<HostCommandDto> Do { get; set; } = new();

    [JsonPropertyName("undo")]
    public List<HostCommandDto> Undo { get; set; } = new();
}
