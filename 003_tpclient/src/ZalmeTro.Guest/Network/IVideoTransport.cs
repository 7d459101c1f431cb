/*
 * Declares a disposable video transport that is started with StartAsync and sends numbered frames
 * with a keyframe flag. Received frames arrive through OnFrameReceived, alongside Update and
 * GetStats.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network
{
    public interface IVideoTransport : IDisposable
    {
        event Action<byte[], uint, bool> OnFrameReceived;
        event Action<string> OnError;

        Task<bool> StartAsync(CancellationToken ct = default);
        void Stop();
        Task SendFrameAsync(byte[] frameData, uint frameNumber, bool isKeyframe);
        void Update();
        TransportStats GetStats();
    }
}
