/*
 * Identifies the primary GPU's vendor from the PCI vendor ID of the first DXGI adapter, and logs
 * the adapter's name and dedicated memory. It falls back to DetectPrimaryGpuVendorWMI when DXGI
 * throws or yields no adapter. IsNvdecSupported builds on that result to report whether the vendor
 * is NVIDIA.
 */
using System;
using Vortice.DXGI;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// GPU vendor detection for hardware decoder selection.
    /// </summary>
    public static partial class GpuDetector
    {
        public enum GpuVendor
        {
            Unknown,
            NVIDIA,
            AMD,
            Intel,
            Other
        }

        /// <summary>
        /// Detect primary GPU vendor using DXGI.
        /// </summary>
        public static GpuVendor DetectPrimaryGpuVendor()
        {
            // Try DXGI first (more reliable)
            try
            {
                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                // Index 0 is the first adapter DXGI enumerates. Only that one is inspected, so any
                // further GPU is never considered.
                var result = factory.EnumAdapters1(0, out var adapter);

                if (result.Success && adapter != null)
                {
                    using (adapter)
                    {
                        var desc = adapter.Description1;
                        uint vendorId = desc.VendorId;

                        GpuVendor vendor = vendorId switch
                        {
                            0x10DE => GpuVendor.NVIDIA,   // NVIDIA
                            0x1002 => GpuVendor.AMD,       // AMD
                            0x8086 => GpuVendor.Intel,     // Intel
                            _ => GpuVendor.Other
                        };

                        Console.WriteLine($"Primary GPU detected: {desc.Description} (VendorID: 0x{vendorId:X4})");
                        Console.WriteLine($"   Vendor: {vendor}");
                        // Integer division converts bytes to whole MiB, so 8589934592 bytes prints
                        // as 8192 MB and any remainder is dropped.
                        Console.WriteLine($"   Dedicated VRAM: {desc.DedicatedVideoMemory / (1024 * 1024)} MB");

                        return vendor;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Control then falls through to the WMI
                // path, as it also does when enumeration succeeds without returning an adapter.
                Logging.Log.Warning($"DXGI GPU detection failed: {ex.Message}");
            }

            // Fallback to WMI on Windows
            return DetectPrimaryGpuVendorWMI();
        }

        /// <summary>
        /// Check if NVDEC is available.
        /// </summary>
        public static bool IsNvdecSupported()
        {
            // Runs full detection, including DXGI enumeration and its console output, on every
            // call. Nothing is cached.
            var vendor = DetectPrimaryGpuVendor();
            if (vendor != GpuVendor.NVIDIA)
            {
                Console.WriteLine($"NVDEC not available: GPU vendor is {vendor}");
                return false;
            }

            Console.WriteLine("NVDEC supported (NVIDIA GPU detected)");
            return true;
        }
    }
}
