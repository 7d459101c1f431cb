/*
 * Declares the frame formats a decoder can output and the contract a video decoder meets. Set it
 * up with Initialize, optionally bind a D3D11 device and frame size, then feed encoded data
 * through DecodeFrame or DecodePacket with a captureUnixUs timestamp. Results arrive through
 * OnFrameDecoded, and counters report attempts, successes, errors and success rate.
 */
using System;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Decoding
{
    public enum DecodedVideoFrameFormat
    {
        Bgra32 = 0,
        Nv12Cpu = 1,
        Nv12D3D11Texture = 2
    }

    public interface IVideoDecoder : IDisposable
    {
        bool Initialize();
        bool DecodeFrame(byte[] data, long captureUnixUs);

        void Flush();

        void SetD3D11Device(ID3D11Device device, int width, int height);

        bool DecodePacket(byte[] data, int length, long captureUnixUs);

        event Action<DecodedVideoFrame> OnFrameDecoded;
        event Action<string> OnError;
        event Action<string> OnLog;

        int Width { get; }
        int Height { get; }
        string CodecName { get; }
        string HardwareAccel { get; }
        string PixelFormat { get; }
        string DecodePath { get; }
        int DecodeAttempts { get; }
        int DecodeSuccess { get; }
        int DecodeErrors { get; }
        double DecodeSuccessRate { get; }
    }
}
