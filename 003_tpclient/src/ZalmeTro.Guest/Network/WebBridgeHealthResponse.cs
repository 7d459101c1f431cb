using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;

namespace ZalmeTro.Guest.Network;

[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebBridgeHealthResponse
{
    [JsonProperty("status")]
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonProperty("version")]
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("uptime")]
    [JsonPropertyName("uptime")]
    public int Uptime { get; set; }

    [JsonProperty("timestamp")]
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;
}
