/*
 * Carries the same four values as WebBridgeClientInfoResponse, without its success flag or JSON
 * attributes.
 */
namespace ZalmeTro.Guest.Network;

public sealed class WebBridgeClientInfo
{
    public string Version { get; set; } = string.Empty;
    public string UniqueId { get; set; } = "0";
    public string PublicIp { get; set; } = string.Empty;
    public bool GatewayConnected { get; set; }
}
