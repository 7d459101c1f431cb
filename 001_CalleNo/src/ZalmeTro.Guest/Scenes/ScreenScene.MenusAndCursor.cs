/*
 * Draws the remote-screen scene's small ImGui menus (shutdown timer, quality, frame rate,
 * transport) and its session status panel, and tracks a scheduled disconnect through a
 * one-toast-per-minute countdown. It also tears the scene down on exit, unsubscribing handlers
 * before the runtime is disposed. Most of the code runs an FPS-style relative mouse mode:
 * SetFpsMouseMode stores the user's choice, and UpdateFpsMouseState decides from many scene flags
 * whether raw input, the click guard and the local cursor hiding are actually on. In that mode a
 * remote cursor overlay is drawn; RefreshRemoteCursorOverlay turns a Windows cursor handle into a
 * bitmap (LoadCursorBitmap), then into a Direct3D texture (UploadCursorTexture), caching it per
 * handle for DrawRemoteCursorOverlay.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using CalleNo;
using ImGuiNET;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Guest.Runtime;
using ZalmeTro.Network.Protocol;
namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene : IScene
{
    /// <summary>
    /// Flags passed to DrawIconEx in LoadCursorBitmap, naming the Win32 DI_NORMAL value so both the
    /// cursor image and its mask are drawn.
    /// </summary>
    private const int DiNormal = 3;

    /// <summary>
    /// Converts utcNow to Unix seconds and subtracts it from a Unix-seconds deadline; a deadline of
    /// 1000 at now 940 gives 60, and a past deadline gives zero or a negative value.
    /// </summary>
    private static long SecondsUntil(long deadline, DateTime utcNow)
    {
        return deadline - new DateTimeOffset(utcNow).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Shows a countdown toast only while connected and not disconnecting, and only in the last
    /// 1500 seconds before the deadline.
    /// </summary>
    private void NotifyScheduledShutdownCountdown()
    {
        if (!isConnected || disconnecting)
        {
            return;
        }

        if (!scheduledDeadline.HasValue)
        {
            return;
        }

        long secondsLeft = SecondsUntil(scheduledDeadline.Value, DateTime.UtcNow);
        if (secondsLeft <= 0 || secondsLeft > 1500)
        {
            return;
        }

        // Rounds up to whole minutes: 1500 s gives 25, 61 s gives 2, 60 s gives 1.
        int minutesLeft = (int)((secondsLeft + 59) / 60);
        // A toast is queued only when the minute count drops below the last one announced, so each
        // minute value is shown at most once as time runs down.
        if (minutesLeft >= lastShutdownNoticeMinutes)
        {
            return;
        }

        lastShutdownNoticeMinutes = minutesLeft;
        // The deadline is shown as HH:mm in a fixed UTC+9 offset, whatever the local time zone.
        DateTimeOffset deadlineKst = DateTimeOffset.FromUnixTimeSeconds(scheduledDeadline.Value).ToOffset(TimeSpan.FromHours(9.0));
        QueueToast($"PC 이용 스케줄에 따라 {deadlineKst:HH:mm}에 접속이 종료됩니다. 약 {minutesLeft}분 남았습니다.", 5f);
    }

    /// <summary>
    /// Disconnects once the scheduled time is due, flipping the scheduled flag off and the pending
    /// flag on first so a later call in the same state cannot disconnect a second time.
    /// </summary>
    private void CheckScheduledShutdown()
    {
        if (isScheduledShutdown && !isScheduledShutdownPending && IsScheduledShutdownDue())
        {
            isScheduledShutdown = false;
            isScheduledShutdownPending = true;
            System.Console.WriteLine("[ScheduledShutdown] Time reached, disconnecting");
            DisconnectAndHide("scheduled");
        }
    }

    /// <summary>
    /// Draws the shutdown panel at the current cursor: 84 px tall with a countdown and cancel
    /// button while a shutdown is scheduled, 58 px with a minute input and set button otherwise;
    /// its screen rectangle is stored in shutdownMenuRect.
    /// </summary>
    private void DrawShutdownDropdown()
    {
        Vector2 start = ImGui.GetCursorScreenPos();
        float w = 278f, h = isScheduledShutdown ? 84 : 58;
        var drawList = ImGui.GetWindowDrawList();
        Vector2 end = start + new Vector2(w, h);
        shutdownMenuRect = new Vector4(start.X, start.Y, w, h);
        
        // The invisible button covers the whole panel so ImGui treats the area as an item, and
        // allowing overlap lets the input and buttons drawn afterwards on top of it still take
        // clicks.
        ImGui.InvisibleButton("##ShutdownDropdownBg", new Vector2(w, h));
        ImGui.SetItemAllowOverlap();
        // Soft shadow drawn first, shifted 5 to 8 px down, then the body and a translucent amber
        // border on top.
        drawList.AddRectFilled(start + new Vector2(0, 5), end + new Vector2(0, 8), ImGui.ColorConvertFloat4ToU32(new Vector4(0f, 0f, 0f, 0.2f)), 10f);
        drawList.AddRectFilled(start, end, ImGui.ColorConvertFloat4ToU32(new Vector4(0.035f, 0.04f, 0.05f, 0.95f)), 10f);
        drawList.AddRect(start, end, ImGui.ColorConvertFloat4ToU32(new Vector4(0.965f, 0.718f, 0.235f, 0.28f)), 10f, ImDrawFlags.None, 1f);
        
        ImGui.SetCursorScreenPos(start + new Vector2(10, 10));
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, 14f));
        // Three style vars, six colors and one font are pushed here; the counts popped after
        // EndGroup must match if any are added or removed.
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(8, 3));
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(7, 0));
        ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 8f);
        ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.07f, 0.08f, 0.1f, 0.95f));
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(0.965f, 0.718f, 0.235f, 0.18f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, new Vector4(0.965f, 0.718f, 0.235f, 0.28f));
        ImGui.PushStyleColor(ImGuiCol.FrameBg, new Vector4(0.02f, 0.025f, 0.03f, 0.96f));
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, new Vector4(0.965f, 0.718f, 0.235f, 0.16f));
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, new Vector4(0.965f, 0.718f, 0.235f, 0.24f));
        ImGui.BeginGroup();
        if (isScheduledShutdown)
        {
            // Uses scheduledDisconnectAtUtc as a DateTime, not the Unix-seconds scheduledDeadline
            // used by the toast countdown.
            TimeSpan timeRemaining = scheduledDisconnectAtUtc - DateTime.UtcNow;
            // Picks the widest unit that applies: 1 h 5 min 3 s shows hours, minutes and seconds;
            // 4 min 10 s shows minutes and seconds; under a minute shows seconds, clamped so an
            // overdue timer shows 0.
            string timeText = timeRemaining.TotalHours >= 1 ? $"{(int)timeRemaining.TotalHours}시간 {timeRemaining.Minutes}분 {timeRemaining.Seconds}초 후 종료" :
                               timeRemaining.TotalMinutes >= 1 ? $"{(int)timeRemaining.TotalMinutes}분 {timeRemaining.Seconds}초 후 종료" :
                               $"{(int)Math.Max(0, timeRemaining.TotalSeconds)}초 후 종료";
            
            ImGui.TextColored(new Vector4(1f, 0.58f, 0.32f, 1f), timeText);
            ImGui.SameLine();
            if (ImGui.Button("취소##CancelShutdown", new Vector2(76f, 26f)))
            {
                PlayClickSound();
                // Passing zero minutes to ScheduleShutdown is how the scheduled shutdown is
                // cancelled.
                ScheduleShutdown(0);
            }
        }
        else
        {
            ImGui.SetNextItemWidth(150f);
            // Steps by 10 minutes, or 30 with the fast step, and the value is then clamped to the
            // range 1 to 600 minutes.
            ImGui.InputInt("##ShutdownMin", ref scheduledShutdownMinutes, 10, 30);
            if (scheduledShutdownMinutes < 1) scheduledShutdownMinutes = 1;
            if (scheduledShutdownMinutes > 600) scheduledShutdownMinutes = 600;
            
            ImGui.SameLine();
            ImGui.Text("min");
            ImGui.SameLine();
            if (ImGui.Button("설정##SetShutdown", new Vector2(62f, 26f)))
            {
                PlayClickSound();
                ScheduleShutdown(scheduledShutdownMinutes);
            }
        }
        ImGui.EndGroup();
        
        ImGui.PopStyleColor(6);
        ImGui.PopStyleVar(3);
        ImGui.PopFont();
    }

    /// <summary>
    /// Lists four quality levels at the given screen position; picking one stores its index,
    /// refreshes the stream, saves settings and closes the menu, with the index written first so
    /// the refresh and save see the new value.
    /// </summary>
    private void DrawQualityDropdown(Vector2 position)
    {
        float width = 85f, height = 90f;
        var drawList = ImGui.GetWindowDrawList();

        Vector2 p = position;
        Vector2 p2 = p + new Vector2(width, height);
        qualityMenuRect = new(p.X, p.Y, width, height);
        drawList.AddRectFilled(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.15f, 0.15f, 0.15f, 0.95f)), 3f);
        drawList.AddRect(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.5f, 0.5f, 0.5f, 1.0f)), 3f, ImDrawFlags.None, 1f);

        ImGui.SetCursorScreenPos(p + new Vector2(8, 8));
        ImGui.BeginGroup();
        string[] options = { "낮음", "보통", "높음", "최고" };
        for (int i = 0; i < options.Length; i++)
        {
            bool isSelected = qualityIndex == i;
            if (ImGui.Selectable(options[i], isSelected, ImGuiSelectableFlags.None, new Vector2(width - 12, 0)))
            {
                PlayClickSound();
                qualityIndex = i;
                Console.WriteLine("[Settings] Quality: " + options[i]);
                RefreshScreenAsync(true);
                SaveSettings();
                isQualityMenuOpen = false;
            }
        }
        ImGui.EndGroup();
    }

    /// <summary>
    /// Works like the quality menu but for four frame-rate choices stored as fpsIndex, whose 0 to 3
    /// position is what gets saved.
    /// </summary>
    private void DrawFpsDropdown(Vector2 position)
    {
        float width = 95f, height = 90f;
        var drawList = ImGui.GetWindowDrawList();

        Vector2 p = position;
        Vector2 p2 = p + new Vector2(width, height);
        frameRateMenuRect = new(p.X, p.Y, width, height);
        drawList.AddRectFilled(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.15f, 0.15f, 0.15f, 0.95f)), 3f);
        drawList.AddRect(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.5f, 0.5f, 0.5f, 1.0f)), 3f, ImDrawFlags.None, 1f);

        ImGui.SetCursorScreenPos(p + new Vector2(8, 8));
        ImGui.BeginGroup();
        string[] options = { "15 FPS", "30 FPS", "45 FPS", "60 FPS" };
        for (int i = 0; i < options.Length; i++)
        {
            bool isSelected = fpsIndex == i;
            if (ImGui.Selectable(options[i], isSelected, ImGuiSelectableFlags.None, new Vector2(width - 12, 0)))
            {
                PlayClickSound();
                fpsIndex = i;
                Console.WriteLine("[Settings] FPS: " + options[i]);
                RefreshScreenAsync(true);
                SaveSettings();
                fpsPopupOpen = false;
            }
        }
        ImGui.EndGroup();
    }

    /// <summary>
    /// Transport menu with a single TCP entry at index 0; a pick stores the index, asks the runtime
    /// to switch protocol, saves and closes the menu.
    /// </summary>
    private void DrawProtocolDropdown(Vector2 position)
    {
        float width = 100f, height = 60f;
        var drawList = ImGui.GetWindowDrawList();

        Vector2 p = position;
        Vector2 p2 = p + new Vector2(width, height);
        transportMenuRect = new(p.X, p.Y, width, height);
        drawList.AddRectFilled(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.15f, 0.15f, 0.15f, 0.95f)), 3f);
        drawList.AddRect(p, p2, ImGui.ColorConvertFloat4ToU32(new Vector4(0.5f, 0.5f, 0.5f, 1.0f)), 3f, ImDrawFlags.None, 1f);

        ImGui.SetCursorScreenPos(p + new Vector2(8, 8));
        ImGui.BeginGroup();
        string[] protocols = { "TCP" };
        for (int i = 0; i < protocols.Length; i++)
        {
            bool isSelected = protocol == i;
            if (ImGui.Selectable(protocols[i], isSelected, ImGuiSelectableFlags.None, new Vector2(width - 12, 0)))
            {
                PlayClickSound();
                protocol = i;
                Console.WriteLine($"[Settings] Protocol: {protocols[i]} ({i})");
                ChangeProtocolAsync(i);
                SaveSettings();
                isTransportMenuOpen = false;
            }
        }
        ImGui.EndGroup();
    }

    /// <summary>
    /// Shows the key combination for leaving FPS mouse mode, only while that mode is active and the
    /// window is fullscreen; the null-conditional compare also covers a missing app.
    /// </summary>
    private void DrawCursorReleaseHint(ImDrawListPtr drawList)
    {
        if (!fpsMouseActive || imGuiApp?.IsFullscreen != true)
        {
            return;
        }

        Vector2 hintMin = new(12f, 38f);
        Vector2 hintPadding = new(7f, 3f);
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, 14f));
        // Text is measured after the font push so the backing box matches the font the text is
        // drawn with.
        Vector2 hintMax = hintMin + ImGui.CalcTextSize("Ctrl+Shift+F10으로 커서 되돌리기") + hintPadding * 2f;
        drawList.AddRectFilled(hintMin, hintMax, ImGui.GetColorU32(new Vector4(0.1f, 0.1f, 0.1f, 0.95f)), 5f);
        drawList.AddText(hintMin + hintPadding, ImGui.GetColorU32(new Vector4(1f, 1f, 1f, 1f)), "Ctrl+Shift+F10으로 커서 되돌리기");
        ImGui.PopFont();
    }

    /// <summary>
    /// Draws the status panel at a fixed window-relative position of 24,84, storing its screen
    /// rectangle in statusPanelRect, and lists the six preformatted lines from the snapshot.
    /// </summary>
    private void DrawSessionStatusPanel(DropdownLabels uiSnapshot)
    {
        ImGui.GetWindowSize();
        float width = 214f, height = 150f;
        float panelX = 24f;
        float panelY = 84f;
        ImGui.SetCursorPos(new Vector2(panelX, panelY));
        ImDrawListPtr windowDrawList = ImGui.GetWindowDrawList();
        Vector2 cursorScreenPos = ImGui.GetCursorScreenPos();
        Vector2 end = cursorScreenPos + new Vector2(width, height);
        statusPanelRect = new(cursorScreenPos.X, cursorScreenPos.Y, width, height);
        windowDrawList.AddRectFilled(cursorScreenPos, end, ImGui.ColorConvertFloat4ToU32(new Vector4(0.03f, 0.035f, 0.045f, 0.86f)), 14f);
        windowDrawList.AddRect(cursorScreenPos, end, ImGui.ColorConvertFloat4ToU32(new Vector4(0.965f, 0.718f, 0.235f, 0.45f)), 14f, ImDrawFlags.None, 1f);

        ImGui.SetCursorScreenPos(cursorScreenPos + new Vector2(14f, 12f));
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, 14f));
        ImGui.BeginGroup();
        // Fonts are nested: Body around the group, MonoBold for the title and Mono for the values,
        // popped in reverse order.
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.MonoBold, 13f));
        ImGui.TextColored(new Vector4(0.965f, 0.718f, 0.235f, 1f), "SESSION STATUS");
        ImGui.PopFont();
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Mono, 14f));
        ImGui.Text(uiSnapshot.FpsText);
        ImGui.Text(uiSnapshot.LatencyText);
        ImGui.Text(uiSnapshot.ConnectionText);
        ImGui.Text(uiSnapshot.ResolutionText);
        ImGui.Text(uiSnapshot.QualityText);
        ImGui.Text(uiSnapshot.BitrateText);
        ImGui.PopFont();
        ImGui.EndGroup();
        ImGui.PopFont();
    }

    private void PlayClickSound()
    {
        SoundManager.PlayClick();
    }

    /// <summary>
    /// Tears the scene down: cancels auto-reconnect, queues the session log, stops the frame
    /// worker, clears session state on the gateway and program, then releases input hooks and the
    /// cursor overlay. Handlers on imGuiApp and remoteRuntime are removed before the runtime is
    /// disposed so no callback reaches a scene that has left.
    /// </summary>
    public void OnExit()
    {
        Console.WriteLine("[ScreenScene] ===== OnExit() CALLED =====");

        InvalidateAutoReconnect("screen_exit:" + disconnectReason);
        QueueSessionLogUpload(disconnectReason);
        StopFrameWorker();
        imGuiApp?.ResetToWindowedDefault();

        // The disconnect itself is left to the host; here only the global last-session token and
        // transition cursor are cleared, and only when they still belong to this session.
        if (!string.IsNullOrEmpty(activeSessionToken))
        {
            System.Console.WriteLine("[ScreenScene] Session ended (reason: " + disconnectReason + "), disconnect notification delegated to Host");
            ClearLastSessionIfMatches(activeSessionToken);
            HttpApiHandler.ClearTransitionCursor(activeSessionToken);
        }

        gatewayManager?.ClearActiveRemoteSession("screen_exit:" + disconnectReason);
        gatewayManager?.ResetTransientConnectState("screen_exit:" + disconnectReason);
        // The active session token is kept and the login id preserved for the web session; every
        // reset call shares the "screen_exit:" plus reason tag.
        CalleNo.Program.ResetRemoteSessionState(clearActiveSessionToken: false, preserveLoginIdForWebSession: true,
            reason: "screen_exit:" + disconnectReason);
        remoteRuntime?.StopSystemKeyboardInterceptor();
        imGuiApp?.SetMouseConfine(false);

        // A failure closing the transfer window is logged and swallowed so the rest of the
        // teardown still runs.
        try
        {
            if (transferProgressForm != null && !transferProgressForm.IsDisposed)
            {
                transferProgressForm.Close();
                transferProgressForm = null;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ScreenScene] TransferProgressForm cleanup error: " + ex.Message);
        }

        if (imGuiApp != null)
        {
            fpsMouseActive = false;
            imGuiApp.SetFpsMouseLocalCursorHidden(false);
            imGuiApp.SetFpsMouseRawInputEnabled(false);
            imGuiApp.SetFpsMouseExternalClickGuardEnabled(false);
            imGuiApp.UninstallFpsMouseHotkeyHook();
            imGuiApp.OnFullscreenChanged -= NotifyFullscreenTransition;
            imGuiApp.OnClientSizeChanged -= NotifyClientSizeChanged;
            imGuiApp.OnWindowMinimizedChanged -= HandleWindowMinimizedChanged;
            imGuiApp.OnWindowFocusChanged -= HandleWindowFocusChanged;
            imGuiApp.OnRawMouseDeltaReceived -= SendRelativeMouseMove;
            imGuiApp.OnResizeLoopActiveChanged -= SetResizeLoopActive;
            imGuiApp.OnRenderLoopMetrics = null;
            imGuiApp.OnPostPresent = null;
        }

        ImGuiApp.SetRemoteCursorOverlayEnabled(false);
        ReleaseCursorResources();

        if (remoteRuntime != null)
        {
            remoteRuntime.OnStatsUpdated -= OnRenderingStats;
            remoteRuntime.OnDetailedStats -= OnDetailedStats;
            remoteRuntime.OnServerInfoReceived -= ApplyServerInfo;
            remoteRuntime.OnSessionRuntimeStatusReceived -= UpdateSessionStatus;
            remoteRuntime.OnPlannedDisconnectStateChanged -= ApplyPlannedDisconnectState;
            remoteRuntime.OnCursorPositionReceived -= OnRemoteCursorMoved;
            remoteRuntime.OnDisconnected -= OnRemoteConnectionClosed;
            remoteRuntime.OnGraphicsDeviceRecoveryRequested -= RequestGraphicsRecovery;
        }

        remoteRuntime?.Dispose();
        gatewayManager = null;
    }

    /// <summary>
    /// Clears the program's last active session token only when it matches expectedToken by ordinal
    /// comparison, so a newer session's token is left in place; a blank expected token does
    /// nothing.
    /// </summary>
    private static void ClearLastSessionIfMatches(string expectedToken)
    {
        if (string.IsNullOrWhiteSpace(expectedToken))
        {
            return;
        }

        var currentToken = CalleNo.Program.LastActiveSessionToken;
        if (string.Equals(currentToken, expectedToken, System.StringComparison.Ordinal))
        {
            CalleNo.Program.SetLastActiveSessionToken(null);
            HttpApiHandler.ClearTransitionCursor(expectedToken);
        }
        else if (!string.IsNullOrEmpty(currentToken))
        {
            Log.Info("[ScreenScene] Skip clearing LastActiveSessionToken because a newer session token is active");
        }
    }

    /// <summary>
    /// Counts presented frames and, once a window of at least 2 s has passed, turns it into a rate
    /// and feeds the moving average and displayed value; 120 frames over 2.0 s gives 60.
    /// </summary>
    private void UpdateFrameRate()
    {
        presentedFrameCount++;
        DateTime now = DateTime.UtcNow;
        double elapsed = (now - presentFpsWindowStart).TotalSeconds;
        if (elapsed < 2.0)
        {
            return;
        }

        float rate = (float)(presentedFrameCount / elapsed);
        presentFpsAverage = BlendMovingAverage(presentFpsAverage, rate);
        displayFps = SmoothFps(displayFps, presentFpsAverage);
        presentedFrameCount = 0;
        presentFpsWindowStart = now;
    }

    /// <summary>
    /// Returns the native pointer of the current video shader resource view, or zero when there is
    /// no runtime or no displayed frame.
    /// </summary>
    private nint GetDisplayedFrameHandle()
    {
        var cv = remoteRuntime?.RenderSurface.CurrentDisplayVideoSrv;
        if (cv == null) return IntPtr.Zero;
        return cv.NativePointer;
    }

    private bool HasDisplayedFrame()
    {
        // Surface stats are synced first so callers see counters consistent with the answer.
        SyncSurfaceStats();
        return remoteRuntime?.RenderSurface.HasCurrentDisplayVideoFrame ?? false;
    }

    private void MarkFramesStale(string reason)
    {
        remoteRuntime?.RenderSurface.MarkPendingFramesStale(reason);
    }

    private void ClearDisplayedFrame(string reason, bool clearPendingFrames)
    {
        remoteRuntime?.RenderSurface.ClearDisplayedVideoFrame(reason, clearPendingFrames);
        SyncSurfaceStats();
    }

    /// <summary>
    /// Only asks for a repaint in FPS mouse mode, where the remote cursor is drawn as an overlay by
    /// this scene.
    /// </summary>
    private void OnRemoteCursorMoved(CursorPositionPacket position)
    {
        if (fpsMouseMode)
        {
            imGuiApp?.RequestRender();
        }
    }

    private bool IsHotkeyBlocked()
    {
        return false;
    }

    /// <summary>
    /// Works out whether FPS mouse mode should really be active from the stored mode, focus,
    /// connection, keyboard capture and every overlay or menu that needs a normal cursor, and
    /// changes the input state only when that answer differs from fpsMouseActive.
    /// </summary>
    private void UpdateFpsMouseState()
    {
        if (imGuiApp == null)
        {
            return;
        }

        bool shouldBeActive = fpsMouseMode && imGuiApp.IsWindowFocused && isConnected && isInterceptingKeyboard
            && !disconnecting && !isSettingsMenuOpen && !isShutdownMenuOpen && !inputLocked && !isWaitingForVideo
            && !act && !isNotificationVisible && !isReconnectOverlayVisible && !isConnectFailedVisible;
        if (fpsMouseActive == shouldBeActive)
        {
            return;
        }

        // If raw input cannot be turned on, the mode is dropped: settings open, the mode is
        // switched off and saved, and a toast explains that the normal mouse is used. The inner
        // SetFpsMouseMode call re-enters this method but finds nothing to change.
        if (shouldBeActive && !imGuiApp.SetFpsMouseRawInputEnabled(true))
        {
            isSettingsMenuOpen = true;
            SetFpsMouseMode(false);
            SaveSettings();
            QueueToast("FPS 마우스를 시작하지 못했습니다. 일반 마우스를 사용합니다.", 4f);
            return;
        }

        // Buttons are released before the switch so no press held under one mode stays stuck on
        // the remote side under the other.
        ReleaseAllMouseButtons();
        fpsMouseActive = shouldBeActive;
        ResetFpsCursorPosition();
        if (!shouldBeActive)
        {
            // Raw input was already enabled by the check above when activating, so it only needs
            // turning off here.
            imGuiApp.SetFpsMouseRawInputEnabled(false);
        }

        imGuiApp.SetFpsMouseExternalClickGuardEnabled(shouldBeActive);
        ImGuiApp.SetRemoteCursorOverlayEnabled(shouldBeActive);
        imGuiApp.SetFpsMouseLocalCursorHidden(shouldBeActive);
        if (shouldBeActive)
        {
            RecenterFpsCursor();
        }

        RefreshWindowTitle(true);
    }

    /// <summary>
    /// Stores the user's FPS mouse choice and recomputes confinement, which is off in FPS mode, and
    /// the active state; turning it off also frees the cursor overlay texture. Repeating the
    /// current value does nothing.
    /// </summary>
    private void SetFpsMouseMode(bool enabled)
    {
        if (fpsMouseMode == enabled)
        {
            return;
        }

        fpsMouseMode = enabled;
        UpdateMouseConfine();
        UpdateFpsMouseState();
        if (!enabled)
        {
            ReleaseCursorResources();
        }
    }

    /// <summary>
    /// Turning the mode off while connected opens the settings menu and closes the shutdown menu;
    /// the new value is saved either way.
    /// </summary>
    public void ToggleFpsMouseModeFromHotkey()
    {
        bool enable = !fpsMouseMode;
        if (!enable && isConnected)
        {
            isSettingsMenuOpen = true;
            isShutdownMenuOpen = false;
        }

        SetFpsMouseMode(enable);
        SaveSettings();
        if (!enable)
        {
            QueueToast("FPS 마우스 모드 OFF", 2f);
        }

        Console.WriteLine($"[Hotkey] FPS Mouse Mode: {fpsMouseMode}");
    }

    /// <summary>
    /// Readies a handoff to another viewer without ending the session. disconnecting is set before
    /// UpdateFpsMouseState so FPS mouse mode is released at once, and the window goes to the tray
    /// unless in dev debug mode.
    /// </summary>
    public void PrepareForViewerHandoff()
    {
        disconnecting = true;
        UpdateFpsMouseState();
        disconnectReason = "viewer_handoff";
        InvalidateAutoReconnect("viewer_handoff");
        isWaitingForVideo = false;
        act = false;
        remoteRuntime?.SetSystemKeyboardInterceptorEnabled(false);
        imGuiApp?.SetMouseConfine(false);
        if (!CalleNo.Program.IsDevDebugMode)
        {
            imGuiApp?.HideWindowToTray();
        }

        Log.Info("[ScreenScene] Viewer handoff armed; waiting for Host transport detach without ending session");
    }

    public void ToggleRemoteStatusPanel()
    {
        isInfoPanelVisible = !isInfoPanelVisible;
        if (isInfoPanelVisible)
        {
            // Showing the panel sets statsRepaintsLeft to three.
            statsRepaintsLeft = 3;
        }

        QueueToast(isInfoPanelVisible ? "Remote Status Panel ON" : "Remote Status Panel OFF", 1.5f);
        Console.WriteLine($"[Hotkey] Remote Status Panel: {isInfoPanelVisible}");
    }

    /// <summary>
    /// Confines the mouse only when the window is focused, the confine option is on and FPS mouse
    /// mode is off.
    /// </summary>
    private void UpdateMouseConfine()
    {
        if (imGuiApp == null)
        {
            return;
        }

        bool confine = imGuiApp.IsWindowFocused && confineMouse && !fpsMouseMode;
        imGuiApp.SetMouseConfineFromScenePolicy(confine);
    }

    /// <summary>
    /// Drops the fractional mouse movement kept between deltas and resets the runtime's FPS cursor
    /// position, so motion restarts from zero.
    /// </summary>
    private void ResetFpsCursorPosition()
    {
        fpsMouseRemainderX = 0f;
        fpsMouseRemainderY = 0f;
        remoteRuntime?.ResetFpsCursorClientPosition();
    }

    /// <summary>
    /// True when the cursor is within 12 px of any client edge in windowed mode; in an 800 px wide
    /// client, x 790 counts since 790 is at least 788. Fullscreen or a failed size or cursor query
    /// gives false.
    /// </summary>
    private bool IsCursorNearEdge()
    {
        if (imGuiApp == null || imGuiApp.IsFullscreen)
        {
            return false;
        }

        if (!imGuiApp.TryGetClientSize(out int clientWidth, out int clientHeight)
            || !imGuiApp.TryGetCursorClientPosition(out Vector2 cursor))
        {
            return false;
        }

        return cursor.X <= 12f || cursor.Y <= 12f || cursor.X >= clientWidth - 12f || cursor.Y >= clientHeight - 12f;
    }

    /// <summary>
    /// Keeps the overlay texture matching the remote cursor handle, doing nothing when a texture
    /// for the same handle already exists. Leaving FPS mode, having no device or no handle frees
    /// it, and a failed rebuild logs a warning and frees any partial resources.
    /// </summary>
    private void RefreshRemoteCursorOverlay()
    {
        if (!fpsMouseMode || imGuiApp?.Device == null)
        {
            ReleaseCursorResources();
            return;
        }

        if (!ImGuiApp.TryGetRemoteCursorHandle(out nint cursorHandle))
        {
            ReleaseCursorResources();
            return;
        }

        if (cursorShaderView != null && cursorBitmapHandle == cursorHandle)
        {
            return;
        }

        ReleaseCursorResources();
        try
        {
            using Bitmap? bitmap = LoadCursorBitmap(cursorHandle, out int hotspotX, out int hotspotY);
            if (bitmap == null)
            {
                return;
            }

            UploadCursorTexture(cursorHandle, bitmap, hotspotX, hotspotY);
        }
        catch (Exception ex)
        {
            Log.Warning("Remote cursor overlay texture update failed: " + ex.Message);
            ReleaseCursorResources();
        }
    }

    /// <summary>
    /// Draws the cached cursor texture at the latest remote cursor position mapped into client
    /// coordinates, skipping the draw when the mode is off, no position has arrived, the cursor is
    /// hidden, no texture exists or the viewport is unavailable.
    /// </summary>
    private void DrawRemoteCursorOverlay(ImDrawListPtr drawList)
    {
        if (!fpsMouseMode)
        {
            return;
        }

        CursorPositionPacket? latest = remoteRuntime?.LatestRemoteCursorPosition;
        if (!latest.HasValue)
        {
            return;
        }

        CursorPositionPacket cursor = latest.Value;
        if (!cursor.Visible || cursorShaderView == null || cursorWidth <= 0 || cursorHeight <= 0)
        {
            return;
        }

        if (!TryGetViewport(out RemoteViewportState viewport))
        {
            return;
        }

        (int clientX, int clientY) = viewport.MapRemotePointToClient(cursor.X, cursor.Y);
        Vector2 topLeft = new Vector2(clientX, clientY);
        Vector2 bottomRight = topLeft + new Vector2(cursorWidth, cursorHeight);
        drawList.AddImage(cursorShaderView.NativePointer, topLeft, bottomRight);
    }

    /// <summary>
    /// Builds a single-mip shader-readable texture from the bitmap's pixels and records its handle,
    /// size and hotspot.
    /// </summary>
    private void UploadCursorTexture(nint hCursor, Bitmap bitmap, int hotspotX, int hotspotY)
    {
        if (imGuiApp?.Device == null)
        {
            return;
        }

        Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Locking as 32bpp ARGB gives bytes in blue, green, red, alpha order in memory, which
        // matches the B8G8R8A8_UNorm texture format.
        BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            Texture2DDescription description = new Texture2DDescription
            {
                Width = (uint)bitmap.Width,
                Height = (uint)bitmap.Height,
                MipLevels = 1u,
                ArraySize = 1u,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1u, 0u),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None
            };
            SubresourceData subresource = new SubresourceData
            {
                DataPointer = data.Scan0,
                RowPitch = (uint)Math.Abs(data.Stride)
            };
            cursorTexture = imGuiApp.Device.CreateTexture2D(in description, new[] { subresource });
            cursorShaderView = imGuiApp.Device.CreateShaderResourceView(cursorTexture, null);
            cursorBitmapHandle = hCursor;
            cursorWidth = bitmap.Width;
            cursorHeight = bitmap.Height;
            // The hotspot is clamped inside the bitmap, so a 32x32 cursor keeps both hotspot
            // values in 0 to 31.
            cursorHotspotX = Math.Clamp(hotspotX, 0, Math.Max(0, bitmap.Width - 1));
            cursorHotspotY = Math.Clamp(hotspotY, 0, Math.Max(0, bitmap.Height - 1));
        }
        finally
        {
            // Unlocking in finally keeps the bitmap usable and disposable even when texture
            // creation throws.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Renders a Windows cursor into a new transparent 32bpp bitmap that the caller owns, returning
    /// null for a zero handle or when GetIconInfo fails. The hotspot comes from the icon info.
    /// </summary>
    private static Bitmap? LoadCursorBitmap(nint hCursor, out int hotspotX, out int hotspotY)
    {
        hotspotX = 0;
        hotspotY = 0;
        if (hCursor == IntPtr.Zero || !GetIconInfo(hCursor, out ICONINFO iconInfo))
        {
            return null;
        }

        try
        {
            hotspotX = iconInfo.xHotspot;
            hotspotY = iconInfo.yHotspot;
            // Starts from the system cursor size and replaces it with the color bitmap size, or
            // for a monochrome cursor with the mask width and half its height, since that mask
            // stacks its two halves vertically.
            int width = GetSystemMetrics(CursorWidthMetric);
            int height = GetSystemMetrics(CursorHeightMetric);
            if (iconInfo.hbmColor != IntPtr.Zero)
            {
                using Bitmap colorBitmap = Image.FromHbitmap(iconInfo.hbmColor);
                width = colorBitmap.Width;
                height = colorBitmap.Height;
            }
            else if (iconInfo.hbmMask != IntPtr.Zero)
            {
                using Bitmap maskBitmap = Image.FromHbitmap(iconInfo.hbmMask);
                width = maskBitmap.Width;
                height = Math.Max(1, maskBitmap.Height / 2);
            }

            // Size is clamped to 1 to 256 pixels in each direction before the bitmap is allocated.
            width = Math.Clamp(width, 1, 256);
            height = Math.Clamp(height, 1, 256);
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                nint hdc = graphics.GetHdc();
                try
                {
                    DrawIconEx(hdc, 0, 0, hCursor, width, height, 0, IntPtr.Zero, DiNormal);
                }
                finally
                {
                    // The device context is released before ApplyCursorMask so GDI+ can use the
                    // bitmap again.
                    graphics.ReleaseHdc(hdc);
                }

                ApplyCursorMask(bitmap, iconInfo.hbmMask);
                return bitmap;
            }
        }
        finally
        {
            // GetIconInfo hands out copies of the color and mask bitmaps that the caller must
            // delete; the finally block deletes both on every path, including the return.
            if (iconInfo.hbmColor != IntPtr.Zero)
            {
                DeleteObject(iconInfo.hbmColor);
            }

            if (iconInfo.hbmMask != IntPtr.Zero)
            {
                DeleteObject(iconInfo.hbmMask);
            }
        }
    }
}
