/*
 * Picks a video decoder by trying tiers in order and returning the first one whose Initialize
 * succeeds. The NVDEC SDK decoder is tried only for NVIDIA with the environment opt-in, the GPU
 * pipe on and no skip request. D3D11VA is tried whenever the GPU pipe is on and a device is
 * supplied, and the software decoder comes last. Exceptions from the two GPU tiers are caught and
 * logged so the next tier still runs. The returned flag tells the caller whether the NVDEC SDK
 * tier was entered, even if it failed.
 */
using System;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// Decoder selection factory with GPU-optimized priority:
    /// NVIDIA (opt-in): NVDEC SDK -> D3D11VA -> Software
    /// Other GPUs: D3D11VA -> Software
    /// </summary>
    public static class HardwareDecoderFactory
    {
        private const string EnableNvdecSdkEnvName = "ZALMETRO_CLIENT_ENABLE_NVDEC_SDK";

        public static (IVideoDecoder decoder, bool nvdecSdkAttempted) CreateDecoder(
            string codecName,
            bool useGpuPipe,
            ID3D11Device? device = null,
            object? deviceLock = null,
            bool skipNvdecAttempt = false,
            int targetWidth = 0,
            int targetHeight = 0)
        {
            var vendor = GpuDetector.DetectPrimaryGpuVendor();
            bool nvdecSdkAttempted = false;
            // The variable must equal exactly "1" under ordinal comparison. Values such as "true"
            // or " 1" leave the SDK tier off.
            bool nvdecSdkExplicitlyEnabled = IsNvdecSdkExplicitlyEnabled();

            Console.WriteLine();
            Console.WriteLine("=== DECODER FACTORY START ===");
            Console.WriteLine($"Detected GPU: {vendor}");
            Console.WriteLine($"[FACTORY] codecName={codecName}");
            Console.WriteLine($"[FACTORY] useGpuPipe={useGpuPipe}");
            Console.WriteLine($"[FACTORY] nvdecSdkExplicitlyEnabled={nvdecSdkExplicitlyEnabled}");
            // This value reflects only the opt-in and skipNvdecAttempt. Vendor and useGpuPipe are
            // checked separately in the condition below.
            Console.WriteLine($"[FACTORY] autoNvdecEnabled={(nvdecSdkExplicitlyEnabled && !skipNvdecAttempt)}");

            // Priority 0: NVDEC SDK (NVIDIA only, explicit opt-in)
            if (nvdecSdkExplicitlyEnabled && useGpuPipe && !skipNvdecAttempt && vendor == GpuDetector.GpuVendor.NVIDIA)
            {
                // Set before construction, so the caller learns of the attempt even when the
                // constructor throws or Initialize returns false. For example, on NVIDIA with the
                // opt-in, a failed SDK init followed by a working D3D11VA returns (D3D11VA
                // decoder, true).
                nvdecSdkAttempted = true;
                Console.WriteLine("[FACTORY] Attempting NVDEC SDK decoder (Priority 0, NVIDIA fast path)...");
                try
                {
                    var nvdecSdk = new NvdecSdkDecoder(codecName);
                    if (nvdecSdk.Initialize())
                    {
                        Console.WriteLine("[FACTORY] NVDEC SDK decoder initialized (dedicated, NVIDIA)");
                        return (nvdecSdk, true);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.Warning($"[FACTORY] NVDEC SDK failed: {ex.Message}");
                }
            }
            else if (useGpuPipe && vendor == GpuDetector.GpuVendor.NVIDIA)
            {
                Console.WriteLine($"[FACTORY] NVIDIA detected, but NVDEC SDK is disabled by default. Using D3D11VA. Set {EnableNvdecSdkEnvName}=1 to opt in.");
            }

            // Priority 1: D3D11VA (All GPUs - universal standard)
            if (useGpuPipe && device != null)
            {
                Console.WriteLine("[FACTORY] Attempting D3D11VA decoder (Priority 1)...");
                try
                {
                    var d3d11va = new D3d11vaDecoder(codecName, device, true, deviceLock, targetWidth, targetHeight);

                    // Handlers are attached before Initialize so messages raised during
                    // initialization reach the log.
                    d3d11va.OnError += msg => Logging.Log.Warning($"[FACTORY] D3D11VA init error: {msg}");
                    d3d11va.OnLog += msg => Logging.Log.Info($"[FACTORY] D3D11VA: {msg}");

                    if (d3d11va.Initialize())
                    {
                        Console.WriteLine($"[FACTORY] D3D11VA decoder initialized (generic, {vendor})");
                        return (d3d11va, nvdecSdkAttempted);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.Warning($"[FACTORY] D3D11VA failed: {ex.Message}");
                }
            }

            // Priority 2: Software decoder (fallback only)
            Console.WriteLine("[FACTORY] Falling back to Software decoder (Priority 2)...");
            // Reached when both GPU tiers are skipped or fail. Unlike those tiers, an exception
            // thrown here is not caught and propagates to the caller.
            var software = new SoftwareDecoder(codecName);
            software.OnError += msg => Logging.Log.Warning($"[FACTORY] Software decoder init error: {msg}");
            software.OnLog += msg => Logging.Log.Info($"[FACTORY] Software decoder: {msg}");

            if (software.Initialize())
            {
                Console.WriteLine("[FACTORY] Software decoder initialized (fallback)");
                return (software, nvdecSdkAttempted);
            }

            // Thrown only when the software decoder's Initialize returns false.
            throw new Exception("Failed to initialize any decoder (all tiers failed)");
        }

        private static bool IsNvdecSdkExplicitlyEnabled()
        {
            // Read on every CreateDecoder call, so a change to the process environment affects the
            // next decoder creation.
            return string.Equals(Environment.GetEnvironmentVariable(EnableNvdecSdkEnvName), "1", StringComparison.Ordinal);
        }
    }
}
