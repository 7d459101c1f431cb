/*
 * JSON shapes for the web bridge's replies and pushed events, covering client info, connect
 * results, status, and server and PC lists. Each property carries both a Newtonsoft JsonProperty
 * and a System.Text.Json JsonPropertyName with the same camelCase key, so either serializer maps
 * the same payload. Because of MemberSerialization.OptIn, Newtonsoft only touches properties
 * marked JsonProperty. Initializers set the value a property keeps when its key is missing from
 * the JSON. Identifiers are mostly strings defaulting to "0", while the connected event uses a
 * numeric id.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZalmeTro.Guest.Network;

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeClientInfoResponse
{
    /// <summary>
    /// Defaults to true, unlike the other responses, so a payload without "success" reads as
    /// successful.
    /// </summary>
    [JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; } = true;

    [JsonProperty("version")]
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; set; } = "0";

    [JsonProperty("publicIp")]
    [JsonPropertyName("publicIp")]
    public string PublicIp { get; set; } = string.Empty;

    [JsonProperty("gatewayConnected")]
    [JsonPropertyName("gatewayConnected")]
    public bool GatewayConnected { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeConnectResponse
{
    [JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public string? UniqueId { get; set; }

    [JsonProperty("serverName")]
    [JsonPropertyName("serverName")]
    public string? ServerName { get; set; }

    /// <summary>
    /// In the connect response, numbers and strings are nullable, so a missing pcNumber or port
    /// stays null instead of reading as 0. Callers must check HasValue.
    /// </summary>
    [JsonProperty("pcNumber")]
    [JsonPropertyName("pcNumber")]
    public int? PcNumber { get; set; }

    [JsonProperty("ip")]
    [JsonPropertyName("ip")]
    public string? Ip { get; set; }

    [JsonProperty("publicIp")]
    [JsonPropertyName("publicIp")]
    public string? PublicIp { get; set; }

    [JsonProperty("insideIp")]
    [JsonPropertyName("insideIp")]
    public string? InsideIp { get; set; }

    [JsonProperty("port")]
    [JsonPropertyName("port")]
    public int? Port { get; set; }

    /// <summary>
    /// Message is the only connect field that is never null. It defaults to empty when the key is
    /// absent.
    /// </summary>
    [JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeConnectedEventData
{
    [JsonProperty("loginNum")]
    [JsonPropertyName("loginNum")]
    public int LoginNum { get; set; }

    /// <summary>
    /// Here uniqueId is a long, not a string as in the other types. A JSON string such as "42" will
    /// not bind under default serializer settings.
    /// </summary>
    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public long UniqueId { get; set; }

    [JsonProperty("serverName")]
    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// Parsed into DateTime by whichever serializer reads it, so accepted formats and time-zone
    /// handling follow that serializer's rules.
    /// </summary>
    [JsonProperty("timestamp")]
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeDisconnectedEventData
{
    [JsonProperty("timestamp")]
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeStatusResponse
{
    [JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonProperty("clientRunning")]
    [JsonPropertyName("clientRunning")]
    public bool ClientRunning { get; set; }

    [JsonProperty("connected")]
    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    /// <summary>
    /// Both nested objects stay null when their key is absent, so callers must check them before
    /// reading fields.
    /// </summary>
    [JsonProperty("connectionInfo")]
    [JsonPropertyName("connectionInfo")]
    public WebBridgeConnectionInfo? ConnectionInfo { get; set; }

    [JsonProperty("sessionInfo")]
    [JsonPropertyName("sessionInfo")]
    public WebBridgeSessionInfo? SessionInfo { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeConnectionInfo
{
    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; set; } = "0";

    [JsonProperty("port")]
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonProperty("pcName")]
    [JsonPropertyName("pcName")]
    public string PcName { get; set; } = string.Empty;

    [JsonProperty("ip")]
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = string.Empty;

    /// <summary>
    /// ConnectedAt is kept as the raw string, so no date parsing happens during deserialization and
    /// its format is passed through unchanged.
    /// </summary>
    [JsonProperty("connectedAt")]
    [JsonPropertyName("connectedAt")]
    public string ConnectedAt { get; set; } = string.Empty;
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeSessionInfo
{
    [JsonProperty("sessionToken")]
    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; } = string.Empty;

    /// <summary>
    /// RemainingMinutes is 0 when the key is absent, which looks the same as a session that has run
    /// out.
    /// </summary>
    [JsonProperty("remainingMinutes")]
    [JsonPropertyName("remainingMinutes")]
    public int RemainingMinutes { get; set; }

    [JsonProperty("startTime")]
    [JsonPropertyName("startTime")]
    public string StartTime { get; set; } = string.Empty;
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeServersResponse
{
    /// <summary>
    /// Starts as an empty list, so a reply without "servers" gives Servers.Count == 0 instead of
    /// null.
    /// </summary>
    [JsonProperty("servers")]
    [JsonPropertyName("servers")]
    public List<WebBridgeServerSummary> Servers { get; set; } = new();
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeServerSummary
{
    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; set; } = "0";

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("region")]
    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    [JsonProperty("pcNumber")]
    [JsonPropertyName("pcNumber")]
    public int PcNumber { get; set; }

    [JsonProperty("gpuName")]
    [JsonPropertyName("gpuName")]
    public string GpuName { get; set; } = string.Empty;

    [JsonProperty("online")]
    [JsonPropertyName("online")]
    public bool Online { get; set; }

    /// <summary>
    /// PingMs and PcNumber are plain ints, so a missing value reads as 0 and cannot be told apart
    /// from a real zero.
    /// </summary>
    [JsonProperty("pingMs")]
    [JsonPropertyName("pingMs")]
    public int PingMs { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgePcListResponse
{
    [JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Like Servers, Pcs starts empty, so a reply without "pcs" iterates zero times.
    /// </summary>
    [JsonProperty("pcs")]
    [JsonPropertyName("pcs")]
    public List<WebBridgePcSummary> Pcs { get; set; } = new();
}

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgePcSummary
{
    [JsonProperty("pcNumber")]
    [JsonPropertyName("pcNumber")]
    public int PcNumber { get; set; }

    [JsonProperty("port")]
    [JsonPropertyName("port")]
    public int Port { get; set; }

    /// <summary>
    /// IsInUse and Online are separate flags, so a PC entry can be online and free, online and
    /// busy, or offline in either state.
    /// </summary>
    [JsonProperty("isInUse")]
    [JsonPropertyName("isInUse")]
    public bool IsInUse { get; set; }

    [JsonProperty("uniqueId")]
    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; set; } = "0";

    [JsonProperty("publicIp")]
    [JsonPropertyName("publicIp")]
    public string PublicIp { get; set; } = string.Empty;

    [JsonProperty("online")]
    [JsonPropertyName("online")]
    public bool Online { get; set; }
}
