/*
 * Copies one slice of a decoder's NV12 array texture into a single NV12 texture it owns. It
 * exposes R8 and R8G8 shader resource views over that texture so shaders can sample the luma and
 * chroma planes separately. Initialize must succeed before CopyDecoderTexture does anything; it
 * creates the texture and both views, and sets the initialized flag only when all three exist.
 * Every copy overwrites the same texture and returns that same instance, so a caller holding an
 * earlier result sees the newest frame. The views stay fixed after Initialize, and Dispose
 * releases them and the texture but not the device or context.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;
using Vortice.Mathematics;
using ZalmeTro.Guest.Logging;


namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// NV12 Texture Converter
    /// Converts NV12 array texture slices to independent NV12 textures
    /// </summary>
    public sealed class NV12TextureConverter : IDisposable
    {
        /// <summary>
        /// The device and context are borrowed: Dispose releases neither, so their owner must keep
        /// them alive while this converter is used.
        /// </summary>
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        
        // NV12 copy texture cache (single-frame buffer, continuously overwritten)
        private ID3D11Texture2D? _nv12CopyTexture;
        private int _width;
        private int _height;
        
        // Pre-allocated Y/UV SRVs (persistent, avoid per-frame allocation)
        private ID3D11ShaderResourceView? _ySRV;
        private ID3D11ShaderResourceView? _uvSRV;
        
        /// <summary>
        /// Becomes true only at the end of a fully successful Initialize and is not reset anywhere
        /// in this class.
        /// </summary>
        private bool _isInitialized;
        
        public NV12TextureConverter(ID3D11Device device, ID3D11DeviceContext context)
        {
            _device = device;
            _context = context;
        }
        
        /// <summary>
        /// Initialize NV12 texture
        /// </summary>
        public bool Initialize(int width, int height)
        {
            try
            {
                _width = width;
                _height = height;

                Console.WriteLine($"[NV12TextureConverter] Initializing for {width}x{height}...");

                // Create NV12 copy texture (single-frame buffer)
                var nv12Desc = new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.NV12,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource | BindFlags.Decoder,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };

                // Decoder and ShaderResource bind flags let the same texture hold decoder-format
                // data and be read through the plane views. With one mip and one slice, its only
                // subresource is index 0. NV12 needs an even width and height; otherwise creation
                // throws and the catch returns false.
                _nv12CopyTexture = _device.CreateTexture2D(nv12Desc);

                // Pre-create Y/UV SRVs
                _ySRV = CreateYPlaneSRV(_nv12CopyTexture);
                _uvSRV = CreateUVPlaneSRV(_nv12CopyTexture);
                // Both views are attempted even if the first fails, and the helpers turn
                // exceptions into null, so this check is where a view failure is reported. On this
                // path the texture and any created view stay assigned until Dispose.
                if (_ySRV == null || _uvSRV == null)
                {
                    Log.Error("[NV12TextureConverter] Failed to create Y/UV SRVs");
                    return false;
                }

                Console.WriteLine("[NV12TextureConverter] Created NV12 texture + cached SRVs");

                _isInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[NV12TextureConverter] Initialization failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Copy decoder texture slice to independent NV12 texture
        /// arraySlice: array texture slice index (0-15 or more)
        /// </summary>
        public ID3D11Texture2D? CopyDecoderTexture(ID3D11Texture2D decoderTexture, int arraySlice = 0)
        {
            // Returns null until Initialize has fully succeeded, so callers must handle a null
            // frame.
            if (!_isInitialized || _nv12CopyTexture == null)
            {
                Log.Warning("[NV12TextureConverter] Not initialized");
                return null;
            }

            try
            {
                // CopySubresourceRegion uses subresource index (= arraySlice for array texture, mip level 0)
                uint srcSubresource = (uint)D3D11CalcSubresource(0, arraySlice, 1);
                // With mipLevels 1 the source index equals arraySlice: slice 3 gives 0 + 3 × 1 =
                // 3. The destination index is always 0 for the single-slice copy target.
                uint dstSubresource = (uint)D3D11CalcSubresource(0, 0, 1);

                // A null source box copies the whole subresource to offset 0,0,0. The decoder
                // slice must therefore match this texture's size and format for the copy to take
                // effect.
                _context.CopySubresourceRegion(
                    _nv12CopyTexture, dstSubresource,
                    0, 0, 0,
                    decoderTexture, srcSubresource,
                    null);

                // Flush submits the queued copy to the GPU before the texture is handed back; it
                // does not wait for the copy to finish.
                _context.Flush();

                // The same texture object is returned on every call, so the next copy overwrites
                // what an earlier caller received.
                return _nv12CopyTexture;
            }
            catch (Exception ex)
            {
                Log.Warning($"[NV12TextureConverter] Copy failed: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Get Y plane SRV (pre-created, reused every frame)
        /// </summary>
        public ID3D11ShaderResourceView? GetYPlaneSRV()
        {
            return _ySRV;
        }

        /// <summary>
        /// Get UV plane SRV (pre-created, reused every frame)
        /// </summary>
        public ID3D11ShaderResourceView? GetUVPlaneSRV()
        {
            return _uvSRV;
        }
        
        private ID3D11ShaderResourceView? CreateYPlaneSRV(ID3D11Texture2D nv12Texture)
        {
            try
            {
                var srvDesc = new ShaderResourceViewDescription
                {
                    Format = Format.R8_UNorm,
                    ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                    Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
                };
                
                // An R8_UNorm view over an NV12 texture selects the full-size luma plane, one byte
                // per pixel. Any exception becomes null for Initialize to check.
                return _device.CreateShaderResourceView(nv12Texture, srvDesc);
            }
            catch
            {
                return null;
            }
        }
        
        private ID3D11ShaderResourceView? CreateUVPlaneSRV(ID3D11Texture2D nv12Texture)
        {
            try
            {
                var srvDesc = new ShaderResourceViewDescription
                {
                    Format = Format.R8G8_UNorm,
                    ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                    Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
                };
                
                // An R8G8_UNorm view selects the half-width, half-height chroma plane, with U in
                // red and V in green.
                return _device.CreateShaderResourceView(nv12Texture, srvDesc);
            }
            catch
            {
                return null;
            }
        }
        
        private int D3D11CalcSubresource(int mipSlice, int arraySlice, int mipLevels)
        {
            // Standard D3D11 subresource formula mip + slice × mipLevels; for example, mip 0,
            // slice 2 with 1 level gives 2.
            return mipSlice + arraySlice * mipLevels;
        }
        
        public void Dispose()
        {
            // Release pre-allocated SRVs
            _ySRV?.Dispose();
            // The views are released first, then the texture they read from.
            _uvSRV?.Dispose();

            // Release NV12 copy texture (single-frame buffer)
            _nv12CopyTexture?.Dispose();
        }
    }
}
