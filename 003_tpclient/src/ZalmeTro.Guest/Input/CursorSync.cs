using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Input
{
    /// <summary>
    /// Applies the host's cursor shape (standard cursor id, custom cursor image, cached cursor by hash)
    /// to the local window. The cursor handle goes to the window host through setCurrentCursor;
    /// clearCurrentCursor gives the window its own cursor back. Without callbacks the window class cursor is set.
    /// Custom cursors are made here, cached by hash and destroyed on ClearCache/Dispose.
    /// </summary>
    public sealed class CursorSync : IDisposable
    {
        private const int GCLP_HCURSOR = -12;
        private const int IDC_ARROW = 32512;
        private const uint BI_BITFIELDS = 3;
        private const uint DIB_RGB_COLORS = 0;

        private readonly IntPtr _windowHandle;
        private readonly Action<IntPtr>? _setCurrentCursor;
        private readonly Action? _clearCurrentCursor;
        private readonly IntPtr _originalClassCursor;
        private readonly Dictionary<string, IntPtr> _customCursors = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();
        private IntPtr _currentCursor;
        private bool _disposed;

        public CursorSync(IntPtr windowHandle, Action<IntPtr>? setCurrentCursor, Action? clearCurrentCursor)
        {
            _windowHandle = windowHandle;
            _setCurrentCursor = setCurrentCursor;
            _clearCurrentCursor = clearCurrentCursor;

            if (_setCurrentCursor == null && _windowHandle != IntPtr.Zero)
            {
                _originalClassCursor = GetClassLongPtr(_windowHandle, GCLP_HCURSOR);
            }
        }

        public void SetStandardCursor(StandardCursor cursor)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                IntPtr handle = LoadCursor(IntPtr.Zero, (IntPtr)ToSystemCursorId(cursor));
                if (handle == IntPtr.Zero)
                {
                    Log.Warning($"[CURSOR] LoadCursor failed for {cursor} (error {Marshal.GetLastWin32Error()})");
                    return;
                }

                ApplyCursor(handle);
            }
        }

        public void SetCustomCursorFull(string hash, CursorInfo info)
        {
            lock (_lock)
            {
                if (_disposed || info == null)
                    return;

                if (!_customCursors.TryGetValue(hash, out IntPtr handle))
                {
                    handle = CreateCustomCursor(info);
                    if (handle == IntPtr.Zero)
                        return;

                    _customCursors[hash] = handle;
                    Console.WriteLine($"[CURSOR] Custom cursor cached: {info.Width}x{info.Height} hotspot=({info.HotspotX},{info.HotspotY}) cached={_customCursors.Count}");
                }

                ApplyCursor(handle);
            }
        }

        public void SetCustomCursorRef(string hash)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                if (!_customCursors.TryGetValue(hash, out IntPtr handle))
                {
                    Log.Warning($"[CURSOR] Cursor reference to unknown hash {hash}");
                    return;
                }

                ApplyCursor(handle);
            }
        }

        public void ResetToDefaultCursor()
        {
            lock (_lock)
            {
                ResetToDefaultCursorLocked();
            }
        }

        public void ClearCache()
        {
            lock (_lock)
            {
                DestroyCustomCursorsLocked();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                DestroyCustomCursorsLocked();
                _disposed = true;
            }
        }

        private void ApplyCursor(IntPtr handle)
        {
            _currentCursor = handle;
            if (_setCurrentCursor != null)
            {
                _setCurrentCursor(handle);
            }
            else if (_windowHandle != IntPtr.Zero)
            {
                SetClassLongPtr(_windowHandle, GCLP_HCURSOR, handle);
            }
        }

        private void ResetToDefaultCursorLocked()
        {
            _currentCursor = IntPtr.Zero;
            if (_clearCurrentCursor != null)
            {
                _clearCurrentCursor();
            }
            else if (_setCurrentCursor != null)
            {
                _setCurrentCursor(LoadCursor(IntPtr.Zero, (IntPtr)IDC_ARROW));
            }
            else if (_windowHandle != IntPtr.Zero)
            {
                IntPtr original = _originalClassCursor != IntPtr.Zero
                    ? _originalClassCursor
                    : LoadCursor(IntPtr.Zero, (IntPtr)IDC_ARROW);
                SetClassLongPtr(_windowHandle, GCLP_HCURSOR, original);
            }
        }

        private void DestroyCustomCursorsLocked()
        {
            if (_customCursors.Count == 0)
                return;

            // The window must not keep a handle that is about to be destroyed.
            if (_currentCursor != IntPtr.Zero && _customCursors.ContainsValue(_currentCursor))
            {
                ResetToDefaultCursorLocked();
            }

            foreach (IntPtr handle in _customCursors.Values)
            {
                DestroyIcon(handle); // made by CreateIconIndirect
            }

            Console.WriteLine($"[CURSOR] Custom cursor cache cleared ({_customCursors.Count} destroyed)");
            _customCursors.Clear();
        }

        private static int ToSystemCursorId(StandardCursor cursor) => cursor switch
        {
            StandardCursor.IBeam => 32513,       // IDC_IBEAM
            StandardCursor.Wait => 32514,        // IDC_WAIT
            StandardCursor.Cross => 32515,       // IDC_CROSS
            StandardCursor.SizeNWSE => 32642,    // IDC_SIZENWSE
            StandardCursor.SizeNESW => 32643,    // IDC_SIZENESW
            StandardCursor.SizeWE => 32644,      // IDC_SIZEWE
            StandardCursor.SizeNS => 32645,      // IDC_SIZENS
            StandardCursor.SizeAll => 32646,     // IDC_SIZEALL
            StandardCursor.No => 32648,          // IDC_NO
            StandardCursor.Hand => 32649,        // IDC_HAND
            StandardCursor.AppStarting => 32650, // IDC_APPSTARTING
            StandardCursor.Help => 32651,        // IDC_HELP
            _ => IDC_ARROW
        };

        /// <summary>
        /// Builds a cursor from the host's image: a PNG (see IconHelper) or raw 32-bit BGRA rows, top-down.
        /// </summary>
        private static IntPtr CreateCustomCursor(CursorInfo info)
        {
            int width = info.Width;
            int height = info.Height;
            byte[]? pixels = IsPng(info.ImageData)
                ? DecodePng(info.ImageData, ref width, ref height)
                : info.ImageData;

            if (pixels == null || width <= 0 || height <= 0 || pixels.Length < width * height * 4)
            {
                Log.Warning($"[CURSOR] Invalid custom cursor image: {info.Width}x{info.Height}, {info.ImageData?.Length ?? 0} bytes");
                return IntPtr.Zero;
            }

            var header = new BITMAPV5HEADER
            {
                bV5Size = (uint)Marshal.SizeOf<BITMAPV5HEADER>(),
                bV5Width = width,
                bV5Height = -height, // top-down
                bV5Planes = 1,
                bV5BitCount = 32,
                bV5Compression = BI_BITFIELDS,
                bV5RedMask = 0x00FF0000,
                bV5GreenMask = 0x0000FF00,
                bV5BlueMask = 0x000000FF,
                bV5AlphaMask = 0xFF000000
            };

            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr colorBitmap = CreateDIBSection(screenDc, ref header, DIB_RGB_COLORS, out IntPtr bits, IntPtr.Zero, 0);
            ReleaseDC(IntPtr.Zero, screenDc);
            if (colorBitmap == IntPtr.Zero || bits == IntPtr.Zero)
            {
                Log.Warning($"[CURSOR] CreateDIBSection failed (error {Marshal.GetLastWin32Error()})");
                return IntPtr.Zero;
            }

            Marshal.Copy(pixels, 0, bits, width * height * 4);

            // AND mask (1 bpp, rows padded to 16 bits): set where the pixel is transparent.
            int maskStride = ((width + 15) / 16) * 2;
            byte[] maskBits = new byte[maskStride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[(y * width + x) * 4 + 3] == 0)
                        maskBits[y * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }

            IntPtr maskBitmap = CreateBitmap(width, height, 1, 1, maskBits);

            var iconInfo = new ICONINFO
            {
                fIcon = false,
                xHotspot = (uint)Math.Clamp(info.HotspotX, 0, width - 1),
                yHotspot = (uint)Math.Clamp(info.HotspotY, 0, height - 1),
                hbmMask = maskBitmap,
                hbmColor = colorBitmap
            };

            IntPtr cursor = CreateIconIndirect(ref iconInfo);
            if (cursor == IntPtr.Zero)
            {
                Log.Warning($"[CURSOR] CreateIconIndirect failed (error {Marshal.GetLastWin32Error()})");
            }

            // CreateIconIndirect copies the bitmaps.
            DeleteObject(colorBitmap);
            if (maskBitmap != IntPtr.Zero)
                DeleteObject(maskBitmap);

            return cursor;
        }

        private static bool IsPng(byte[]? data) =>
            data != null && data.Length >= 8 &&
            data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;

        private static byte[]? DecodePng(byte[] data, ref int width, ref int height)
        {
            using Bitmap? bitmap = IconHelper.BytesToBitmap(data);
            if (bitmap == null)
                return null;

            width = bitmap.Width;
            height = bitmap.Height;
            var rect = new Rectangle(0, 0, width, height);
            BitmapData locked = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Format32bppArgb is stored as B, G, R, A bytes.
                byte[] pixels = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, pixels, y * width * 4, width * 4);
                }
                return pixels;
            }
            finally
            {
                bitmap.UnlockBits(locked);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIcon;
            public uint xHotspot;
            public uint yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPV5HEADER
        {
            public uint bV5Size;
            public int bV5Width;
            public int bV5Height;
            public ushort bV5Planes;
            public ushort bV5BitCount;
            public uint bV5Compression;
            public uint bV5SizeImage;
            public int bV5XPelsPerMeter;
            public int bV5YPelsPerMeter;
            public uint bV5ClrUsed;
            public uint bV5ClrImportant;
            public uint bV5RedMask;
            public uint bV5GreenMask;
            public uint bV5BlueMask;
            public uint bV5AlphaMask;
            public uint bV5CSType;
            public int bV5EndpointsRedX, bV5EndpointsRedY, bV5EndpointsRedZ;
            public int bV5EndpointsGreenX, bV5EndpointsGreenY, bV5EndpointsGreenZ;
            public int bV5EndpointsBlueX, bV5EndpointsBlueY, bV5EndpointsBlueZ;
            public uint bV5GammaRed;
            public uint bV5GammaGreen;
            public uint bV5GammaBlue;
            public uint bV5Intent;
            public uint bV5ProfileData;
            public uint bV5ProfileSize;
            public uint bV5Reserved;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateIconIndirect(ref ICONINFO piconinfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW", SetLastError = true)]
        private static extern IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW", SetLastError = true)]
        private static extern IntPtr SetClassLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPV5HEADER pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint cPlanes, uint cBitsPerPel, byte[] lpvBits);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
