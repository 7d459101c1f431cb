namespace ZalmeTro.Guest.Decoding;
public sealed partial class SoftwareDecoder { public bool DecodeFrame(byte[] data, long captureUtcTicks) => throw null!; }
public sealed unsafe partial class NvdecDecoder { public bool DecodePacket(byte[] data, int length, long captureUtcTicks) => throw null!; }
public sealed partial class D3d11vaDecoder { public bool DecodePacket(byte[] data, int length, long captureUtcTicks) => throw null!; }
