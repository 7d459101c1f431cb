using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;

namespace ZalmeTro.Guest.Network;

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeUpdateStatusData
{
    [JsonProperty("status")]
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonProperty("progress")]
    [JsonPropertyName("progress")]
    public int Progress { get; set; }

    [JsonProperty("timestamp")]
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;
}
