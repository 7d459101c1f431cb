/*
 * Command kinds a client protocol request can carry, with None as zero.
 */
namespace ZalmeTro.Guest.Protocol
{
    public enum ClientProtocolCommandKind
    {
        None = 0,
        Launch,
        Connect
    }
}
