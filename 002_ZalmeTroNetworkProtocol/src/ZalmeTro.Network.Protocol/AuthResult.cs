/*
 * Byte-backed authentication outcome with three fixed values: Pending, Accept, Reject.
 */
namespace ZalmeTro.Network.Protocol
{
    public enum AuthResult : byte
    {
        Pending = 0,
        Accept = 1,
        Reject = 2
    }
}
