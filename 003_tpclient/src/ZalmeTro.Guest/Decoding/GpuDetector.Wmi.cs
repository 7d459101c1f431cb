using System;
using System.Management;

namespace ZalmeTro.Guest.Decoding
{
    public static partial class GpuDetector
    {
        /// <summary>
        /// Detect primary GPU vendor using WMI (Win32_VideoController), used when DXGI fails.
        /// </summary>
        private static GpuVendor DetectPrimaryGpuVendorWMI()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, AdapterCompatibility, PNPDeviceID FROM Win32_VideoController");
                using var controllers = searcher.Get();

                bool anyController = false;
                foreach (ManagementBaseObject controller in controllers)
                {
                    using (controller)
                    {
                        anyController = true;
                        string name = controller["Name"]?.ToString() ?? string.Empty;
                        string compatibility = controller["AdapterCompatibility"]?.ToString() ?? string.Empty;
                        string pnpDeviceId = controller["PNPDeviceID"]?.ToString() ?? string.Empty;

                        GpuVendor vendor = GetVendorFromWmiController(name, compatibility, pnpDeviceId);
                        if (vendor != GpuVendor.Other)
                        {
                            Console.WriteLine($"Primary GPU detected (WMI): {name}");
                            Console.WriteLine($"   Vendor: {vendor}");
                            return vendor;
                        }
                    }
                }

                return anyController ? GpuVendor.Other : GpuVendor.Unknown;
            }
            catch (Exception ex)
            {
                Logging.Log.Warning($"WMI GPU detection failed: {ex.Message}");
                return GpuVendor.Unknown;
            }
        }

        private static GpuVendor GetVendorFromWmiController(string name, string compatibility, string pnpDeviceId)
        {
            if (pnpDeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.NVIDIA;
            if (pnpDeviceId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.AMD;
            if (pnpDeviceId.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.Intel;

            string text = name + " " + compatibility;
            if (text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.NVIDIA;
            if (text.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("ATI ", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.AMD;
            if (text.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                return GpuVendor.Intel;

            return GpuVendor.Other;
        }
    }
}
