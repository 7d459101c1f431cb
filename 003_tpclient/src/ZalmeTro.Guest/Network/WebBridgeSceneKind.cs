/*
 * Scene kinds, where Session and Unknown are aliases sharing the values of Screen and Other.
 */
namespace ZalmeTro.Guest.Network
{
    public enum WebBridgeSceneKind
    {
        None = 0,
        Lobby = 1,
        Screen = 2,
        Other = 3,
        Session = Screen,
        Unknown = Other
    }
}
