/*
 * Declares the D3D11 window host, exposing device, context, render target, a render-device lock
 * object and render state flags. It also provides render requests, cursor control and graphics
 * device recovery.
 */
using System;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Runtime
{
    public interface IClientImGuiD3DHost
    {
        IntPtr WindowHandle { get; }
        ID3D11Device Device { get; }
        ID3D11DeviceContext Context { get; }
        ID3D11RenderTargetView RenderTargetView { get; }
        object RenderDeviceLock { get; }
        bool CanRenderFrameOutput { get; }
        bool IsFullscreen { get; }

        void RequestRender();
        void SignalFrameReady();
        void SetCurrentCursor(IntPtr hCursor);
        void ClearCurrentCursorOverride();
        void SetRemoteCursorOverlayEnabled(bool enabled);
        bool TryRecoverGraphicsDevice(string reason);
    }
}
