// SKELETON: public surface only, to be replaced by the real window host (issue 4).
using System.Numerics;
using System.Windows.Forms;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Runtime;

namespace ZalmeTro.Guest.App;

public sealed partial class ImGuiApp : IClientImGuiD3DHost, IDisposable
{
    public SceneManager SceneManager { get; } = new();
    public IntPtr WindowHandle => throw new NotImplementedException();
    public ID3D11Device Device => throw new NotImplementedException();
    public ID3D11DeviceContext Context => throw new NotImplementedException();
    public ID3D11RenderTargetView RenderTargetView => throw new NotImplementedException();
    public object RenderDeviceLock { get; } = new();
    public bool CanRenderFrameOutput => throw new NotImplementedException();
    public bool IsFullscreen => throw new NotImplementedException();
    public bool IsWindowFocused => throw new NotImplementedException();

    public event Action? OnClientSizeChanged;
    public event Action? OnFullscreenChanged;
    public event Action<bool>? OnWindowFocusChanged;
    public event Action<bool>? OnWindowMinimizedChanged;
    public event Action<bool>? OnResizeLoopActiveChanged;
    public event Action<int, int>? OnRawMouseDeltaReceived;
    /// <summary>(renderQueueLatencyMs, videoComposeLatencyMs) of each rendered frame.</summary>
    public Action<double, double>? OnRenderLoopMetrics { get; set; }
    public Action? OnPostPresent { get; set; }

    public ID3D11DeviceContext GetDeviceContext() => throw new NotImplementedException();
    public ID3D11RenderTargetView GetRenderTargetView() => throw new NotImplementedException();
    public void Run(Func<ImGuiApp, IScene> createFirstScene) => throw new NotImplementedException();
    public void ExecuteOnMainThread(Action action) => throw new NotImplementedException();
    public void RequestRender() => throw new NotImplementedException();
    public void SignalFrameReady() => throw new NotImplementedException();
    public bool TryRecoverGraphicsDevice(string reason) => throw new NotImplementedException();
    public void ToggleFullscreen() => throw new NotImplementedException();
    public void ResetToWindowedDefault() => throw new NotImplementedException();
    public bool TryGetClientSize(out int width, out int height) => throw new NotImplementedException();
    public void SetWindowTitle(string title) => throw new NotImplementedException();
    public void SetAlwaysOnTopSetting(bool enabled) => throw new NotImplementedException();
    public void SetRemoteTopmost(bool enabled) => throw new NotImplementedException();
    public void HideWindowToTray() => throw new NotImplementedException();
    public void ShowWindowFromTray() => throw new NotImplementedException();
    public void ShowTrayBalloon(string title, string text, ToolTipIcon icon, int timeoutMs) => throw new NotImplementedException();
    public void SetMouseConfine(bool enabled) => throw new NotImplementedException();
    public void SetMouseConfineFromScenePolicy(bool enabled) => throw new NotImplementedException();
    public void ClearMouseConfiningClip() => throw new NotImplementedException();
    public bool SetFpsMouseRawInputEnabled(bool enabled) => throw new NotImplementedException();
    public void SetFpsMouseLocalCursorHidden(bool hidden) => throw new NotImplementedException();
    public void SetFpsMouseExternalClickGuardEnabled(bool enabled) => throw new NotImplementedException();
    public void InstallFpsMouseHotkeyHook() => throw new NotImplementedException();
    public void UninstallFpsMouseHotkeyHook() => throw new NotImplementedException();
    public bool TryGetCursorClientPosition(out Vector2 position) => throw new NotImplementedException();
    public bool TryCenterCursorInClientArea(out Vector2 center) => throw new NotImplementedException();

    // Cursor state shared with the renderer and the remote cursor sync (static: handed in as callbacks).
    public static bool IsRemoteCursorOverlayEnabled => throw new NotImplementedException();
    public static bool HasRemoteCursorOverride => throw new NotImplementedException();
    public static bool IsWindowFrameCursorActive => throw new NotImplementedException();
    public static void SetCurrentCursor(IntPtr hCursor) => throw new NotImplementedException();
    public static void ClearCurrentCursorOverride() => throw new NotImplementedException();
    public static void SetRemoteCursorOverlayEnabled(bool enabled) => throw new NotImplementedException();
    public static bool TryGetRemoteCursorHandle(out nint cursorHandle) => throw new NotImplementedException();
    public static void SetImGuiCursor(IntPtr hCursor) => throw new NotImplementedException();
    public static void ClearTransientImGuiCursor() => throw new NotImplementedException();

    void IClientImGuiD3DHost.SetCurrentCursor(IntPtr hCursor) => SetCurrentCursor(hCursor);
    void IClientImGuiD3DHost.ClearCurrentCursorOverride() => ClearCurrentCursorOverride();
    void IClientImGuiD3DHost.SetRemoteCursorOverlayEnabled(bool enabled) => SetRemoteCursorOverlayEnabled(enabled);

    public void Dispose() => throw new NotImplementedException();
}
