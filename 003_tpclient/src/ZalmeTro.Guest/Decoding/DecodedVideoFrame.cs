using System;
using System.Buffers;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// Decoded video frame.
    /// </summary>
    public sealed class DecodedVideoFrame : IDisposable
    {
        private bool _disposed = false;
        private int _rendererAcquireInvoked;

        /// <summary>
        /// Debug-only monotonic frame id for correlating decode/queue/render/present events.
        /// Zero means untagged.
        /// </summary>
        public long DebugSequenceId { get; set; } = 0;

        // ========== GPU Frame (D3D11 Texture) ==========

        /// <summary>
        /// D3D11 texture (D3D11VA path, NVDEC: BGRA/NV12).
        /// </summary>
        public ID3D11Texture2D? Texture { get; set; }

        /// <summary>
        /// Texture ShaderResourceView (D3D11VA NVDEC for rendering).
        /// </summary>
        public ID3D11ShaderResourceView? TextureSRV { get; set; }

        /// <summary>
        /// Keyed mutex for the output texture.
        /// </summary>
        public IDXGIKeyedMutex? TextureKeyedMutex { get; set; }

        public bool TextureKeyedMutexOwnedByRenderer { get; set; }

        public int TextureKeyedAcquireMs { get; set; }

        public int TextureKeyedReleaseMs { get; set; }

        public int GpuCudaWaitMs { get; set; }

        public int GpuCudaSignalMs { get; set; }

        public int PlaneKeyedAcquireMs { get; set; }

        public int PlaneKeyedReleaseMs { get; set; }

        public ID3D11ShaderResourceView? PlaneYSRV { get; set; }

        public ID3D11ShaderResourceView? PlaneUVSRV { get; set; }

        public IDXGIKeyedMutex? PlaneYKeyedMutex { get; set; }

        public IDXGIKeyedMutex? PlaneUVKeyedMutex { get; set; }

        public bool PlaneKeyedMutexOwnedByRenderer { get; set; }

        public ID3D11Texture2D? PlaneYTexture { get; set; }

        public ID3D11Texture2D? PlaneUVTexture { get; set; }

        /// <summary>
        /// GPU texture array index.
        /// </summary>
        public int ArrayIndex { get; set; }

        /// <summary>
        /// GPU frame flag; when set, the texture is released on dispose.
        /// </summary>
        public bool IsGpuFrame { get; set; }

        /// <summary>
        /// GPU shared ring slot index, or -1 when this frame owns an individual texture.
        /// </summary>
        public int GpuSlotIndex { get; set; } = -1;

        /// <summary>
        /// Display-ready snapshot produced after display dequeue has acquired a GPU slot.
        /// </summary>
        public bool IsRenderOwnedSnapshot { get; set; }
        public ulong GpuSlotGeneration { get; set; }
        public string? GpuSlotOwner { get; set; }

        public int GpuQueueAgeMs { get; set; }

        public int GpuDisplayQueueDepth { get; set; }

        public int GpuReadySlotCount { get; set; }

        public int GpuInFlightSlotCount { get; set; }

        public int GpuActiveSlotCount { get; set; }

        /// <summary>
        /// Whether this frame owns and should release its decode/copy texture when render ownership ends.
        /// </summary>
        public bool OwnsTexture { get; set; } = true;

        public Action? OnRendererAcquire { get; set; }
        public Action? OnDisposed { get; set; }

        public void NotifyRendererAcquire()
        {
            if (Interlocked.Exchange(ref _rendererAcquireInvoked, 1) != 0)
            {
                return;
            }

            try
            {
                OnRendererAcquire?.Invoke();
            }
            catch
            {
                // Owner observation callbacks must never break rendering.
            }
            finally
            {
                OnRendererAcquire = null;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                OnRendererAcquire = null;
                try
                {
                    OnDisposed?.Invoke();
                }
                catch
                {
                    // Never let owner observers affect resource release.
                }

                OnDisposed = null;

                if (TextureSRV != null && OwnsTexture)
                {
                    TextureSRV.Dispose();
                    TextureSRV = null;
                }
                if (IsGpuFrame && Texture != null && OwnsTexture)
                {
                    Texture.Dispose();
                    Texture = null;
                }

                if (Data != null)
                    ArrayPool<byte>.Shared.Return(Data);

                _disposed = true;
            }
        }

        // ========== Metadata ==========

        public required int Width { get; init; }
        public required int Height { get; init; }
        public int CodedWidth { get; init; }
        public int CodedHeight { get; init; }
        public int VisibleLeft { get; init; }
        public int VisibleTop { get; init; }
        public int VisibleWidth { get; init; }
        public int VisibleHeight { get; init; }
        public byte[]? Data { get; init; }
        public required int DataLength { get; init; }
        public required long Timestamp { get; init; }
        public long CaptureUnixUs { get; init; }
        public long PacketReceiveClientUnixMs { get; set; }
        public long DecoderDequeueClientUnixMs { get; set; }
        public long DecodeStartClientUnixMs { get; set; }
        public long DecodeEndClientUnixMs { get; set; }
        public long FrameReadyClientUnixMs { get; set; }
        public long RenderPickupClientUnixMs { get; set; }
        public long RenderCompleteClientUnixMs { get; set; }
        public double FrameReadyClientHighPrecisionMs { get; set; }
        public double RenderPickupClientHighPrecisionMs { get; set; }
        public double RenderCompleteClientHighPrecisionMs { get; set; }
        public uint SourceFrameNumber { get; set; }
        public DecodedVideoFrameFormat FrameFormat { get; init; } = DecodedVideoFrameFormat.Bgra32;
        public bool PreferLowLatencyScaling { get; init; }
    }
}
