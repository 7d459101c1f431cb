namespace ZalmeTro.Network.Protocol;
public sealed class ZalmeTroFrameAssembler { public sealed class FrameAssemblerStats {} }
public static class ZalmeTroPacketHeader { }
