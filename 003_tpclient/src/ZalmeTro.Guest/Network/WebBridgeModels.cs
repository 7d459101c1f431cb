/*
 * Holds the data shapes passed between the bridge and its host, plus the JSON reply and event
 * shapes that the server sends to the browser. WebBridgeJson serializes all outgoing values with
 * Newtonsoft's default settings. The wire classes opt in member by member and carry matching
 * Newtonsoft and System.Text.Json names, so both serializers produce the same lowercase keys.
 * Classes without those attributes would serialize with their C# property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace ZalmeTro.Guest.Network;

public sealed class WebBridgeSceneState
{
    public WebBridgeSceneKind Kind { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool ScreenConnected { get; init; }
    public bool ScreenDisconnecting { get; init; }
    public bool ScreenTransportConnected { get; init; }
}

public sealed class WebBridgeLobbyConnectResult
{
    public bool Success { get; init; }
    public string ServerName { get; init; } = "Unknown";
    public int PcNumber { get; init; }
}

public sealed class WebBridgeConnectedStatusSnapshot
{
    public int RemainingMinutes { get; init; }
    public string StartTime { get; init; } = string.Empty;
    public int Port { get; init; }
    public string SessionToken { get; init; } = string.Empty;
    public string PcName { get; init; } = "Unknown";
    /// <summary>
    /// Defaults to the string "0", not an empty string, so an unset snapshot still has a value.
    /// </summary>
    public string UniqueId { get; init; } = "0";
    public string Ip { get; init; } = "Unknown";
    public string ConnectedAt { get; init; } = string.Empty;
}

public sealed class WebBridgeServerSnapshot
{
    public string UniqueId { get; init; } = "0";
    public string Name { get; init; } = "Unknown";
    public string Region { get; init; } = string.Empty;
    public int PingMs { get; init; }
    public string GpuName { get; init; } = "Unknown GPU";
    public int PcNumber { get; init; }
    /// <summary>
    /// Servers count as online unless told otherwise.
    /// </summary>
    public bool Online { get; init; } = true;
}

public sealed class WebBridgeScreenStartRequest
{
    /// <summary>
    /// Members marked required must be set in every object initializer, or the code does not
    /// compile.
    /// </summary>
    public required string SelectedIp { get; init; }
    public required WebBridgeGatewayConnectInfo ConnectInfo { get; init; }
    public string? EffectiveSessionToken { get; init; }
    public string? LoginId { get; init; }
    public string? FallbackIpsCsv { get; init; }
    public required string ProductVersion { get; init; }
}

public sealed class WebBridgeGatewayDecisionError
{
    public string? Error { get; init; }
    public string? Message { get; init; }
    public string? FinalDecisionSource { get; init; }
    public string? CanonicalBlockReason { get; init; }
    public string? DeviceEpochAuthoritySource { get; init; }
    public bool Retriable { get; init; }
}

public static class WebBridgeJson
{
    public static string Serialize(object value)
    {
        // Newtonsoft defaults keep null members, so a null Data is written as "data":null.
        return Newtonsoft.Json.JsonConvert.SerializeObject(value);
    }
}

/// <summary>
/// Only members marked JsonProperty are serialized, which gives exactly the "event" and "data"
/// keys.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
public sealed class WebBridgeEventEnvelope
{
    [Newtonsoft.Json.JsonProperty("event")]
    [JsonPropertyName("event")]
    public string Event { get; set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor lets serializers create an empty envelope.
    /// </summary>
    public WebBridgeEventEnvelope()
    {
    }

    public WebBridgeEventEnvelope(string eventName, object? data)
    {
        Event = eventName;
        Data = data;
    }

    [Newtonsoft.Json.JsonProperty("data")]
    [JsonPropertyName("data")]
    public object? Data { get; set; }
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
public sealed class WebBridgeSuccessResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; } = true;
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
public sealed class WebBridgeErrorResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    public WebBridgeErrorResponse()
    {
    }

    public WebBridgeErrorResponse(string error, string message)
    {
        // The error holds a machine-readable code such as "INVALID_REQUEST", and the message holds
        // the human-readable text.
        Error = error;
        Message = message;
    }
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
public sealed class WebBridgeMessageResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    public WebBridgeMessageResponse()
    {
    }

    public WebBridgeMessageResponse(bool success, string message)
    {
        // Used by focus_request with success true and a fixed message.
        Success = success;
        Message = message;
    }
}

public sealed class WebBridgeGatewayConnectInfo
{
    public string Ip { get; init; } = string.Empty;
    public string InsideIp { get; init; } = string.Empty;
    public long TargetUniqueId { get; init; }
    public int Port { get; init; }
    public int LoginNum { get; init; }
    public string? Name { get; init; }
    public string? Token { get; init; }
    public int AllowedMinutes { get; init; }
    public int SessionId { get; init; }
    public string? LeaseId { get; init; }
    /// <summary>
    /// Kept as text, not a parsed timestamp.
    /// </summary>
    public string? LeaseExpiresAt { get; init; }
    /// <summary>
    /// Null means no epoch was supplied, as distinct from zero.
    /// </summary>
    public int? DeviceEpoch { get; init; }
    public string? FinalDecisionSource { get; init; }
    public string? CanonicalBlockReason { get; init; }
}

public sealed class WebBridgeGatewayPcInfo
{
    public long UniqueId { get; init; }
    public string PublicIp { get; init; } = string.Empty;
    public int Port { get; init; }
    public int LoginNum { get; init; }
    /// <summary>
    /// Marks whether the PC is currently taken.
    /// </summary>
    public bool IsInUse { get; init; }
}
