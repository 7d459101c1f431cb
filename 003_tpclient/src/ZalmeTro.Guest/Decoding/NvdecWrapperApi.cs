using System;
using System.Runtime.InteropServices;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// P/Invoke wrappers around the NvdecWrapper.dll C ABI (see NvdecWrapper.h).
/// </summary>
internal static class NvdecWrapperApi
{
    /// <summary>
    /// Every import resolves this name on its first call. If the DLL is missing, the call throws
    /// DllNotFoundException instead of returning a result, so only Nvdec_IsAvailable and the string
    /// helpers below guard callers against it.
    /// </summary>
    private const string DllName = "NvdecWrapper.dll";

    // --- Result enums (match NvdecWrapper.h) ---

    internal enum NvdecResult
    {
        Success         =  0,
        /// <summary>
        /// Again and BufferTooSmall are positive, non-failure statuses. Only negative values are
        /// errors, so callers must not treat every nonzero result as a failure.
        /// </summary>
        Again           =  1,
        BufferTooSmall  =  2,
        Error           = -1,
        InvalidParam    = -2,
        NotAvailable    = -3,
        NotInitialized  = -4,
    }

    // --- P/Invoke ---

    /// <summary>
    /// Quick check: does this build of NvdecWrapper.dll successfully load nvcuvid.dll?
    /// Returns nonzero if available, 0 if not. Never throws.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Nvdec_IsAvailable();

    /// <summary>Create a decoder for the given codec (0=H264, 1=H265). Returns result.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_Create(int codec, out nint outHandle);

    /// <summary>Destroy a decoder handle. Safe to call with Zero.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Nvdec_Destroy(nint handle);

    /// <summary>
    /// Feed an encoded packet. data may be Zero if size is 0 (signals EOS).
    /// Returns Success (frame ready now), Again (need more input), or error.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_Decode(nint handle, nint data, uint size, ulong pts);

    /// <summary>
    /// Non-blocking: retrieve last decoded NV12 frame. If Success, fills outBuffer
    /// and outInfo. If Again, no frame ready. Returns BufferTooSmall if outBufferSize
    /// is insufficient (outInfo.dataSize is filled with required size).
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_GetFrame(nint handle, nint outBuffer, uint outBufferSize, out NvdecFrameInfo outInfo);

    /// <summary>
    /// Set the D3D11 device the wrapper should write decoded frames into.
    /// Must be called once after Nvdec_Create and before the first Decode call,
    /// with the same ID3D11Device the decoded frames will be consumed by.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_SetD3D11Device(nint handle, nint d3d11Device);

    /// <summary>
    /// Register a caller-owned NV12 ID3D11Texture2D as decoder output slot
    /// <paramref name="slotIndex"/>. The texture is consumed by the NVDEC hardware
    /// decoder and must not be created with ResourceUsage.Staging or be rendered as
    /// a render target. Caller must call <see cref="Nvdec_UnregisterD3D11Textures"/>
    /// after all slots have completed their CUDA workflows and before disposing the
    /// textures.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_RegisterD3D11Texture(nint handle, int slotIndex, nint d3d11Texture2D);

    /// <summary>
    /// Passed by value as a C int bitmask, so the bit values must stay equal to the native header.
    /// </summary>
    [Flags]
    internal enum NvdecPlaneRegistrationFlags
    {
        None = 0,

        /// <summary>
        /// Require both plane textures to expose IDXGIKeyedMutex. The wrapper acquires
        /// the mutex around CUDA graphics-resource copies for this slot.
        /// </summary>
        RequireKeyedMutex = 1 << 0,
    }

    /// <summary>
    /// Register explicit compact D3D11 plane textures as decoder output slot
    /// <paramref name="slotIndex"/>.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_RegisterD3D11PlaneTextures(
        nint handle,
        int slotIndex,
        nint d3d11Texture2D_Y,
        nint d3d11Texture2D_UV,
        NvdecPlaneRegistrationFlags registrationFlags);

    /// <summary>
    /// Unmap and unregister all previously registered NVDEC output textures.
    /// Call once after all slots have completed their CUDA workflows (input textures
    /// closed and signal f_sync=1 received) and before disposing the textures.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_UnregisterD3D11Textures(nint handle);

    /// <summary>
    /// Non-blocking GPU frame retrieval. The caller reads the returned slot on the
    /// D3D11 device set by <see cref="Nvdec_SetD3D11Device"/>; no host NV12 buffer is
    /// returned in this GPU-only mode.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_GetFrameGpu(nint handle, out int outTextureIndex, out NvdecFrameInfo outInfo);

    /// <summary>
    /// Release reference count on the GPU slot obtained by <see cref="Nvdec_GetFrameGpu"/>.
    /// Call this after the D3D11 renderer has consumed the slot.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Nvdec_ReleaseFrameGpu(nint handle, int textureIndex, ulong generation);

    /// <summary>
    /// Retrieve CUVID_VIDEOFORMAT-derived source geometry. Coded dimensions are the
    /// padded decoder surface size; display dimensions are the visible crop rectangle.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern NvdecResult Nvdec_GetVideoFormatInfo(nint handle, out NvdecVideoFormatInfo outInfo);

    /// <summary>Retrieve the last error string (owned by wrapper, valid until next call).</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Nvdec_GetLastError(nint handle);

    /// <summary>Retrieve the verbose decoder debug state, including GPU slot state.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Nvdec_GetDebugState(nint handle);

    /// <summary>
    /// Convenience: get the last error as a managed string.
    /// </summary>
    internal static string GetLastErrorString(nint handle)
    {
        // Swallows DllNotFoundException and EntryPointNotFoundException too, so an error path that
        // asks for diagnostics never throws.
        try
        {
            nint ptr = Nvdec_GetLastError(handle);
            // The native buffer is only valid until the next wrapper call, so it is copied into a
            // managed string at once. A null pointer yields an empty string.
            return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Convenience: get verbose decoder debug state as a managed string.
    /// Includes GPU output-slot state flags used to diagnose slot-release paths.
    /// </summary>
    internal static string GetDebugStateString(nint handle)
    {
        try
        {
            // The same ownership rule applies here: copy the string before making any other call
            // on this handle.
            nint ptr = Nvdec_GetDebugState(handle);
            return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    // --- Frame info ---

    internal struct NvdecFrameInfo
    {
        public uint    width;
        public uint    height;
        /// <summary>
        /// After BufferTooSmall from Nvdec_GetFrame, this holds the buffer size the call needs.
        /// </summary>
        public uint    dataSize;
        /// <summary>
        /// The marshaller inserts 4 bytes of padding after dataSize, putting pts at offset 16 and
        /// making the struct 80 bytes. The C side gets the same layout under default alignment.
        /// </summary>
        public ulong   pts;
        /// <summary>
        /// Pass this back to Nvdec_ReleaseFrameGpu together with the slot index from
        /// Nvdec_GetFrameGpu.
        /// </summary>
        public ulong   gpuGeneration;
        /// <summary>
        /// These repeat the per-frame geometry from NvdecVideoFormatInfo.
        /// </summary>
        public uint    codedWidth;
        public uint    codedHeight;
        public uint    displayLeft;
        public uint    displayTop;
        public uint    displayWidth;
        public uint    displayHeight;
        public uint    gpuQueueAgeMs;
        public uint    gpuDisplayQueueDepth;
        public uint    gpuReadySlotCount;
        public uint    gpuInFlightSlotCount;
        public uint    gpuActiveSlotCount;
        public uint    gpuCudaWaitMs;
        public uint    gpuCudaSignalMs;
    }

    /// <summary>
    /// Six uints with no padding, 24 bytes. For example, coded 1920x1088 with display 0,0,1920,1080
    /// crops 8 padded rows from the bottom.
    /// </summary>
    internal struct NvdecVideoFormatInfo
    {
        public uint codedWidth;
        public uint codedHeight;
        public uint displayLeft;
        public uint displayTop;
        public uint displayWidth;
        public uint displayHeight;
    }
}
