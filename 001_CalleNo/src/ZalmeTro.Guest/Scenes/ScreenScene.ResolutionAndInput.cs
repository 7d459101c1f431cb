/*
 * Screen-scene logic that fits the remote video into the window, picks the resolution requested
 * from the host, and forwards mouse and keyboard input to the remote runtime. The window size
 * flows through GetClientSize and ComputeTargetResolution into BuildScreenInfo, which compares the
 * result with lastWidth/lastHeight and, when committing, stores it and tells the runtime. Mouse
 * methods call TryGetViewport, which refreshes the layout, before building pointer input, and they
 * record the last host coordinates and pressed buttons so later button releases can reuse them.
 * The rest loads and saves settings, stops the session, retries after a frame stall, and draws the
 * error and reconnect overlays with manual hit testing.
 */
using System;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Runtime;

namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene : IScene
{
    /// <summary>
    /// Returns true when the point should be treated as UI rather than passed to the remote screen.
    /// Checks run in order and the first hit wins. A visible notification makes every point count,
    /// whatever its position.
    /// </summary>
    public bool IsMouseOverAnyUI(int mouseX, int mouseY)
    {
        // While FPS mouse mode is on but capture is not active, every point counts as UI
        // regardless of its coordinates, so no clicks reach the host.
        if (fpsMouseMode && !fpsMouseActive)
        {
            return true;
        }

        // The top panel only blocks input after the first frame has arrived and while it is more
        // than 0.01 revealed, so a panel that has almost slid away does not swallow clicks.
        if (hasFirstFrame && topPanelReveal > 0.01f && IsPointInRect(mouseX, mouseY, topPanelRect))
        {
            return true;
        }

        if (isSettingsMenuOpen && IsPointInRect(mouseX, mouseY, settingsMenuRect)) return true;
        if (isQualityMenuOpen && IsPointInRect(mouseX, mouseY, qualityMenuRect)) return true;
        if (fpsPopupOpen && IsPointInRect(mouseX, mouseY, frameRateMenuRect)) return true;
        if (isTransportMenuOpen && IsPointInRect(mouseX, mouseY, transportMenuRect)) return true;
        if (isShutdownMenuOpen && IsPointInRect(mouseX, mouseY, shutdownMenuRect)) return true;

        if (showStats && IsPointInRect(mouseX, mouseY, statusPanelRect)) return true;
        if (isInfoPanelVisible && IsPointInRect(mouseX, mouseY, infoPanelRect)) return true;

        if (isNotificationVisible) return true;

        return false;
    }

    /// <summary>
    /// Recomputes the rendered video size and the offset that centres it in the client area.
    /// Returns false and leaves the previous layout untouched until both video dimensions are
    /// known. For example, if the fit for a 1920x1080 client comes back as 1440x1080, the offsets
    /// are (1920-1440)/2 = 240 and 0.
    /// </summary>
    private bool UpdateViewportLayout()
    {
        if (videoWidth <= 0 || videoHeight <= 0) return false;

        var availableSize = GetClientSize();
        // Each container dimension is floored at 1 so ComputeFittedSize never receives a zero
        // size.
        int containerW = Math.Max(1, (int)availableSize.X);
        int containerH = Math.Max(1, (int)availableSize.Y);

        (int dw, int dh) = ComputeFittedSize(
            videoWidth,
            videoHeight,
            containerW,
            containerH,
            true);

        videoRenderWidth = dw;
        videoRenderHeight = dh;
        // The offsets use the float client size, not the clamped integers, so the video is centred
        // exactly on the real client area.
        videoOffsetX = (availableSize.X - videoRenderWidth) / 2f;
        videoOffsetY = (availableSize.Y - videoRenderHeight) / 2f;

        return true;
    }

    /// <summary>
    /// Even-adjusts all four sizes, then reports whether current is at least MinWidthRatio of
    /// target in width and MinHeightRatio of target in height. Any size that is zero or negative
    /// after the adjustment gives false.
    /// </summary>
    private static bool IsAspectCompatible(int currentWidth, int currentHeight, int targetWidth, int targetHeight)
    {
        currentWidth = EnsureEvenDimension(currentWidth);
        currentHeight = EnsureEvenDimension(currentHeight);
        targetWidth = EnsureEvenDimension(targetWidth);
        targetHeight = EnsureEvenDimension(targetHeight);

        if (currentWidth <= 0 || currentHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
        {
            return false;
        }

        // Each ratio is current divided by target, so a window larger than the target gives a
        // ratio above 1 on that axis.
        double widthRatio = (double)currentWidth / targetWidth;
        double heightRatio = (double)currentHeight / targetHeight;
        return widthRatio >= MinWidthRatio && heightRatio >= MinHeightRatio;
    }

    /// <summary>
    /// Picks the resolution to request from the host. The window size is even-adjusted and clamped
    /// to 320..4096 by 240..2160. With no server info the result is that clamped window size. With
    /// a host maximum it returns the host maximum when the window passes the aspect check.
    /// Otherwise it returns the window size when it fits inside the host maximum, or a size scaled
    /// down to fit.
    /// </summary>
    private (int width, int height) ComputeTargetResolution(int clientWidth, int clientHeight)
    {
        clientWidth = Math.Clamp(EnsureEvenDimension(clientWidth), 320, 4096);
        clientHeight = Math.Clamp(EnsureEvenDimension(clientHeight), 240, 2160);

        int hostMaxWidth = 0;
        int hostMaxHeight = 0;

        if (serverInfo.HasValue)
        {
            // The host maximum comes from ActualScreenWidth/Height when they are positive, and
            // falls back to Width/Height otherwise.
            hostMaxWidth = serverInfo.Value.ActualScreenWidth > 0 ? serverInfo.Value.ActualScreenWidth : serverInfo.Value.Width;
            hostMaxHeight = serverInfo.Value.ActualScreenHeight > 0 ? serverInfo.Value.ActualScreenHeight : serverInfo.Value.Height;
            hostMaxWidth = EnsureEvenDimension(hostMaxWidth);
            hostMaxHeight = EnsureEvenDimension(hostMaxHeight);
        }

        if (hostMaxWidth > 0 &&
            hostMaxHeight > 0 &&
            IsAspectCompatible(clientWidth, clientHeight, hostMaxWidth, hostMaxHeight))
        {
            return (hostMaxWidth, hostMaxHeight);
        }

        // 호스트가 보낸 최대 해상도를 받은 경우에도 "창을 채우는 visible 해상도"가 아니라
        // 그 최대치 안에서 창비율을 유지한 해상도를 선택합니다.
        if (hostMaxWidth > 0 && hostMaxHeight > 0)
        {
            // A window that already fits inside the host maximum on both axes is requested as is,
            // with no scaling.
            if (clientWidth <= hostMaxWidth && clientHeight <= hostMaxHeight)
            {
                return (clientWidth, clientHeight);
            }

            // The smaller axis ratio decides the scale so both axes fit. For example, with a
            // 1920x1080 host and a 2560x600 window that failed the ratio check, hostScale is
            // min(0.75, 1.8) = 0.75, giving floors of 1920 and 450 before the even step and the
            // clamps.
            double hostScale = Math.Min(
                (double)hostMaxWidth / clientWidth,
                (double)hostMaxHeight / clientHeight);

            // The lower clamps keep the result at least 320x240, and the upper clamps keep it
            // inside the host maximum after flooring.
            int fitHostWidth = Math.Clamp(EnsureEvenDimension((int)Math.Floor(clientWidth * hostScale)), 320, hostMaxWidth);
            int fitHostHeight = Math.Clamp(EnsureEvenDimension((int)Math.Floor(clientHeight * hostScale)), 240, hostMaxHeight);

            // 반올림 때문에 비율이 기준을 넘을 수 있어 마지막 관문에서 한 번 더 확인합니다.
            if (IsAspectCompatible(fitHostWidth, fitHostHeight, hostMaxWidth, hostMaxHeight))
            {
                return (hostMaxWidth, hostMaxHeight);
            }

            return (fitHostWidth, fitHostHeight);
        }

        // 호스트 정보를 받기 전까지는 현재 창 크기를 사용합니다.
        return (clientWidth, clientHeight);
    }

    private void ScheduleRedraw(bool immediate = false)
    {
    }

    private void ClearPendingRedraw()
    {
    }

    /// <summary>
    /// Refreshes the title and client-size state, tells the runtime about a fullscreen_transition
    /// interaction with a 3-second span, and records a deadline 450 ms from now in
    /// fullscreenTransitionUntilUtc.
    /// </summary>
    private void NotifyFullscreenTransition()
    {
        RefreshWindowTitle(true);
        NotifyClientSizeChanged();
        remoteRuntime?.NotifyWindowInteractionStateChanged("fullscreen_transition", null, null, TimeSpan.FromSeconds(3));
        fullscreenTransitionUntilUtc = DateTime.UtcNow.AddMilliseconds(450);
    }

    /// <summary>
    /// Reads the client size from the app when one exists. If either dimension is still zero, for
    /// example when imGuiApp is null, it falls back to the ImGui main viewport size.
    /// </summary>
    private void GetClientSize(out int clientWidth, out int clientHeight)
    {
        clientWidth = 0;
        clientHeight = 0;

        imGuiApp?.TryGetClientSize(out clientWidth, out clientHeight);

        if (clientWidth == 0 || clientHeight == 0)
        {
            System.Numerics.Vector2 viewportSize = ImGui.GetMainViewport().Size;
            clientWidth = (int)viewportSize.X;
            clientHeight = (int)viewportSize.Y;
        }
    }

    /// <summary>
    /// Builds the ScreenInfo sent to the host from the current window, settings and gateway id.
    /// With commitSentResolution false it only previews: lastWidth, lastHeight and
    /// lastResolutionSentUtc stay unchanged, so a later committed call still sees the change.
    /// resolutionChanged is always reported against the previously committed size.
    /// </summary>
    private ScreenInfo BuildScreenInfo(
        bool commitSentResolution,
        bool notifyPipelineOnResolutionChange,
        bool logDetails,
        out bool resolutionChanged)
    {
        GetClientSize(out int clientWidth, out int clientHeight);
        (int width, int height) = ComputeTargetResolution(clientWidth, clientHeight);

        resolutionChanged = lastWidth != width || lastHeight != height;

        // The change is logged, and the runtime notified, only when a real earlier size exists
        // (lastWidth > 0). The first committed resolution is therefore stored silently.
        if (resolutionChanged && commitSentResolution && lastWidth > 0)
        {
            Console.WriteLine($"[ScreenScene] Resolution change detected: {lastWidth}x{lastHeight} -> {width}x{height}");
            if (notifyPipelineOnResolutionChange)
            {
                remoteRuntime?.OnClientResolutionChanged(width, height);
            }
        }

        if (commitSentResolution)
        {
            lastWidth = width;
            lastHeight = height;
            lastResolutionSentUtc = DateTime.UtcNow;
        }

        // The guest unique id is 0 when there is no gateway manager.
        long gid = gatewayManager?.UniqueId ?? 0;

        if (logDetails)
        {
            Console.WriteLine($"   Client window={clientWidth}x{clientHeight}");
            if (serverInfo.HasValue)
            {
                int hostMaxWidth = serverInfo.Value.ActualScreenWidth > 0 ? serverInfo.Value.ActualScreenWidth : serverInfo.Value.Width;
                int hostMaxHeight = serverInfo.Value.ActualScreenHeight > 0 ? serverInfo.Value.ActualScreenHeight : serverInfo.Value.Height;
                Console.WriteLine($"   Host max screen={hostMaxWidth}x{hostMaxHeight}");
            }
            Console.WriteLine($"[ScreenScene] Sending ScreenInfo: {width}x{height}");
            Console.WriteLine($"   Quality={qualityIndex} (0=낮음 1=보통 2=높음 3=최고)");
            Console.WriteLine($"   FPS={fpsIndex} (0=15, 1=30, 2=45, 3=60)");
            Console.WriteLine($"   GuestUniqueId={gid} (GatewayManager: {(gatewayManager == null ? "null" : "exists")})");
        }

        // The requested resolution travels in _pic_width/_pic_height, while the _client fields are
        // sent as 0. The boolean settings are encoded as 1 or 0.
        return new ScreenInfo
        {
            Quality = qualityIndex,
            frameSpeed = fpsIndex,
            ViewMode = 2,
            _client_width = 0,
            _client_height = 0,
            _rate = 100,
            _pic_width = width,
            _pic_height = height,
            _videoProtocol = protocol,
            _accel = graphicsAccel ? 1 : 0,
            _cursor = showCursor ? 1 : 0,
            _sound = soundEnabled ? 1 : 0,
            _index = 0,
            encoderInfo = ObneFen.Client.Runtime.CodecNegotiator.GetEncoderOptions(),
            guestUniqueId = gid
        };
    }

    /// <summary>
    /// Starts the remote session with fixed run options and a preview ScreenInfo that is logged but
    /// not committed. As an async void method, callers cannot await it and do not receive its
    /// exceptions. The parameter hides the serverInfo field inside this method, but BuildScreenInfo
    /// still reads the field.
    /// </summary>
    private async void ApplyServerInfo(ZalmeTro.Network.Protocol.ServerInfo serverInfo)
    {
        RemoteSessionRunOptions options = new()
        {
            ConnectedLogPrefix = "동작",
            PreserveCursorLock = false,
            ResumeReceiveReadyNotificationsAfterStart = false,
            StartRemoteAudioAfterClientReady = true,
            StartCalibrationAfterTransportReady = false,
            StartClipboardInitialDownloadFromGuestThread = true,
            InitialScreenInfoPreview = BuildScreenInfo(
                commitSentResolution: false,
                notifyPipelineOnResolutionChange: false,
                logDetails: true,
                out bool _)
        };

        await RunRemoteSessionAsync(serverInfo, options);
    }

    private bool IsLimitedColorRange()
    {
        // Without server info the range is treated as not limited.
        return serverInfo.HasValue && serverInfo.Value.VideoColorRange == 1;
    }

    /// <summary>
    /// Maps a colour-range code to a name; any code other than 1 or 2 gives "unknown".
    /// </summary>
    private static string ColorRangeName(int value) => value switch
    {
        1 => "limited",
        2 => "full",
        _ => "unknown"
    };

    /// <summary>
    /// Maps a colour-matrix code to a name; any code other than 0 or 1 gives "unknown".
    /// </summary>
    private static string ColorMatrixName(int value) => value switch
    {
        0 => "BT.601",
        1 => "BT.709",
        _ => "unknown"
    };

    /// <summary>
    /// Maps a pipeline-mode code to a name; any code other than 1 or 2 gives "unknown".
    /// </summary>
    private static string PipelineModeName(int value) => value switch
    {
        1 => "bgra_direct",
        2 => "prepared_nv12",
        _ => "unknown"
    };

    /// <summary>
    /// Commits the current window resolution through BuildScreenInfo, which stores it and notifies
    /// the runtime on a change. The ScreenInfo it returns is discarded. The work runs
    /// synchronously, and exceptions are written to the console rather than thrown.
    /// </summary>
    private async Task CommitClientResolutionAsync()
        {
            try
            {
                // Calls arriving within 120 ms of the last committed resolution are dropped, which
                // limits how often a window drag can notify the runtime. lastResolutionSentUtc
                // only moves on committed calls.
                if ((DateTime.UtcNow - lastResolutionSentUtc).TotalMilliseconds < 120)
                    return;

                // 창 크기 확인
                if (imGuiApp == null) return;
                BuildScreenInfo(
                    commitSentResolution: true,
                    notifyPipelineOnResolutionChange: true,
                    logDetails: false,
                    out bool _);

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] RunSessionAsync: " + ex.Message);
            }
        }

    /// <summary>
    /// Turning confinement off clears the app's clip region. Turning it on only writes a log line;
    /// this method applies no clip.
    /// </summary>
    private async Task SetConfineMouseAsync(bool enabled)
    {
        if (!enabled)
        {
            Console.WriteLine("[ScreenScene] Confine mouse OFF requested, sending zero RECT...");
            imGuiApp?.ClearMouseConfiningClip();

            await Task.CompletedTask;
        }
        else
        {
            Console.WriteLine("[ScreenScene] Confine mouse ON requested, waiting for drag start...");
        }
    }

    /// <summary>
    /// Only logs non-zero protocol requests; the protocol field is not changed in any case.
    /// </summary>
    private async Task ChangeProtocolAsync(int protocol)
    {
        if (protocol != 0)
        {
            Console.WriteLine("[ScreenScene] Non-H264 protocol requested, ignoring: " + protocol);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Creates the config manager and reads every setting, using the given default for any missing
    /// key. Protocol is forced back to 0 whatever was stored. The always-on-top value is pushed to
    /// the app at once. A TopPanelPercent of -1 marks the panel position as unset.
    /// </summary>
    private void LoadSettings()
    {
        _config = ObneFen.Client.Runtime.ProductConfiguration.CreateConfigManager();
        qualityIndex = _config.GetInt("Settings", "Quality", 2);
        fpsIndex = _config.GetInt("Settings", "FrameSpeed", 3);
        protocol = _config.GetInt("Settings", "Protocol", 0);
        if (protocol != 0)
            protocol = 0;  // Always use H264
        graphicsAccel = _config.GetBool("Settings", "GraphicsAccel", true);
        soundEnabled = _config.GetBool("Settings", "Sound", true);
        showCursor = _config.GetBool("Settings", "ShowCursor", true);
        confineMouse = _config.GetBool("Settings", "ConfineMouse", false);
        fpsMouseMode = _config.GetBool("Settings", "FpsMouseMode", false);
        alwaysOnTop = _config.GetBool("Settings", "AlwaysOnTop", false);
        imGuiApp?.SetAlwaysOnTopSetting(alwaysOnTop);
        showStats = _config.GetBool("UI", "ShowStats", false);

        topPanelPercent = _config.GetFloat("UI", "TopPanelPercent", -1);
        Console.WriteLine($"[Config] Loaded: Quality={qualityIndex}, FPS={fpsIndex}, Protocol={protocol}, " +
                         $"GraphicsAccel={graphicsAccel}, Sound={soundEnabled}, ShowCursor={showCursor}, " +
                         $"ConfineMouse={confineMouse}, FpsMouseMode={fpsMouseMode}, " +
                         $"ShowStats={showStats}, PanelPos={topPanelPercent}%");
        }

        /// <summary>
        /// Does nothing until LoadSettings has created _config. It writes all settings and then
        /// saves once.
        /// </summary>
        private void SaveSettings()
        {
            if (_config == null)
                return;

            _config.SetInt("Settings", "Quality", qualityIndex);
            _config.SetInt("Settings", "FrameSpeed", fpsIndex);
        _config.SetInt("Settings", "Protocol", protocol);
        _config.SetBool("Settings", "GraphicsAccel", graphicsAccel);
        _config.SetBool("Settings", "Sound", soundEnabled);
        _config.SetBool("Settings", "ShowCursor", showCursor);
        _config.SetBool("Settings", "ConfineMouse", confineMouse);
        _config.SetBool("Settings", "FpsMouseMode", fpsMouseMode);
        _config.SetBool("Settings", "AlwaysOnTop", alwaysOnTop);
        _config.SetBool("UI", "ShowStats", showStats);
        // The panel position is written only when it is set, so the -1 default never overwrites a
        // stored value.
        if (topPanelPercent >= 0)
            _config.SetFloat("UI", "TopPanelPercent", topPanelPercent);
        _config.Save();
    }

    /// <summary>
    /// The Vector4 holds x, y, width and height, and both edges are inclusive. For example, the
    /// rect (10, 20, 100, 50) accepts x from 10 to 110 and y from 20 to 70.
    /// </summary>
    private bool IsPointInRect(int x, int y, System.Numerics.Vector4 rect)
    {
        return x >= rect.X && x <= rect.X + rect.Z && y >= rect.Y && y <= rect.Y + rect.W;
    }

    /// <summary>
    /// Refreshes the layout on every call, then wraps offsets, rendered size and source size in a
    /// RemoteViewportState. It fails when the layout cannot be computed or the state is not ready,
    /// and viewport is null only in the first case.
    /// </summary>
    private bool TryGetViewport(out RemoteViewportState viewport)
    {
        viewport = null;

        if (!UpdateViewportLayout())
        {
            return false;
        }

        viewport = new RemoteViewportState(videoOffsetX, videoOffsetY, videoRenderWidth, videoRenderHeight, videoWidth, videoHeight);
        return viewport.IsReady;
    }
    /// <summary>
    /// Sends an absolute mouse move mapped through the viewport. It is dropped while disconnected,
    /// before video size is known, or in FPS mouse mode; the layout is still refreshed in FPS mode
    /// because TryGetViewport runs first.
    /// </summary>
    public void SendMouseMoveImmediate(int x, int y)
    {
        if (remoteRuntime == null || !isConnected || videoWidth == 0 || videoHeight == 0)
        {
            return;
        }

        if (!TryGetViewport(out var viewport))
        {
            return;
        }

        // FPS 모드에서는 절대 좌표 마우스 이동 패킷을 보내지 않습니다.
        if (fpsMouseMode)
        {
            return;
        }

        RemotePointerInput input = remoteRuntime.CreateAbsolutePointerInput(viewport, x, y, MouseEventFlags.Move);
        // The stored coordinates are the ones the runtime put into the input, not the window
        // coordinates. SendButtonUp reuses them later.
        lastPointerX = input.X;
        lastPointerY = input.Y;
        remoteRuntime.HandleMouseInput(input);
    }



    /// <summary>
    /// Re-centres the OS cursor in the client area and tells the runtime the new position. This
    /// only happens while the window has focus and FPS capture is active.
    /// </summary>
    private void RecenterFpsCursor()
    {
        if (remoteRuntime == null || imGuiApp == null || !imGuiApp.IsWindowFocused || !fpsMouseActive) return;
        if (imGuiApp.TryCenterCursorInClientArea(out var center))
        {
            remoteRuntime.SetFpsCursorClientPosition((int)center.X, (int)center.Y);
        }
    }
    /// <summary>
    /// Scales a delta by 1.5 and carries the fractional part in the caller-owned remainder, so slow
    /// movement is not lost. For example, two deltas of 1 from a remainder of 0 give 1 (raw 1.5,
    /// remainder 0.5) and then 2 (raw 2.0, remainder 0). Truncation rounds toward zero, so -1 gives
    /// -1 with remainder -0.5. A zero delta returns 0 and keeps the remainder.
    /// </summary>
    private static int ScaleMouseDelta(int delta, ref float remainder)
    {
        if (delta == 0)
        {
            return 0;
        }

        float raw = delta * 1.5f + remainder;
        int step = (int)float.Truncate(raw);
        remainder = raw - step;
        return step;
    }

    public void SendMouseWheelImmediate(int x, int y, int delta)
    {
        if (remoteRuntime == null || !isConnected || videoWidth == 0 || videoHeight == 0)
        {
            return;
        }

        if (!TryGetViewport(out var viewport))
        {
            return;
        }

        // In FPS mode the wheel is sent as a button-style input carrying only the delta. Otherwise
        // it carries absolute coordinates, and only then are the last pointer coordinates updated.
        RemotePointerInput input = fpsMouseMode
            ? remoteRuntime.CreateFpsButtonPointerInput(MouseEventFlags.Wheel, delta)
            : remoteRuntime.CreateAbsolutePointerInput(viewport, x, y, MouseEventFlags.Wheel, delta);

        if (!fpsMouseMode)
        {
            lastPointerX = input.X;
            lastPointerY = input.Y;
        }

        remoteRuntime.HandleMouseInput(input);
    }

    /// <summary>
    /// Updates the recorded button states and sends one pointer input with all requested down/up
    /// flags combined. A call with no flags sends nothing.
    /// </summary>
    public void SendMouseInputImmediate(
        int x,
        int y,
        bool leftDown = false,
        bool leftUp = false,
        bool rightDown = false,
        bool rightUp = false,
        bool middleDown = false,
        bool middleUp = false)
    {
        if (remoteRuntime == null || !isConnected || videoWidth == 0 || videoHeight == 0)
        {
            return;
        }

        if (!TryGetViewport(out var viewport))
        {
            return;
        }

        // Releases are applied after presses, so a call that both presses and releases a button
        // leaves it recorded as up while both flags are still sent.
        if (leftDown) isLeftButtonDown = true;
        if (leftUp) isLeftButtonDown = false;
        if (rightDown) isRightButtonDown = true;
        if (rightUp) isRightButtonDown = false;
        if (middleDown) isMiddleButtonDown = true;
        if (middleUp) isMiddleButtonDown = false;

        MouseEventFlags flags = 0;
        if (leftDown) flags |= MouseEventFlags.LeftDown;
        if (leftUp) flags |= MouseEventFlags.LeftUp;
        if (rightDown) flags |= MouseEventFlags.RightDown;
        if (rightUp) flags |= MouseEventFlags.RightUp;
        if (middleDown) flags |= MouseEventFlags.MiddleDown;
        if (middleUp) flags |= MouseEventFlags.MiddleUp;

        if (flags == 0)
        {
            return;
        }

        RemotePointerInput input = fpsMouseMode
            ? remoteRuntime.CreateFpsButtonPointerInput(flags)
            : remoteRuntime.CreateAbsolutePointerInput(viewport, x, y, flags);

        if (!fpsMouseMode)
        {
            lastPointerX = input.X;
            lastPointerY = input.Y;
        }

        remoteRuntime.HandleMouseInput(input);
    }

    /// <summary>
    /// 눌려 있는 것으로 기록된 원격 마우스 버튼을 모두 뗌 처리하고 상태를 초기화합니다.
    /// </summary>
    public void ReleaseAllMouseButtons()
    {
        // Without a runtime or while disconnected, nothing is sent and the recorded button states
        // are left as they are.
        if (remoteRuntime == null || !isConnected)
        {
            return;
        }

        // Each pressed button gets its own release input and its flag is cleared right after, so a
        // second call sends nothing.
        if (isLeftButtonDown)
        {
            SendButtonUp(MouseEventFlags.LeftUp);
            isLeftButtonDown = false;
            Console.WriteLine("[AUTO-RELEASE] Left button released");
        }

        if (isRightButtonDown)
        {
            SendButtonUp(MouseEventFlags.RightUp);
            isRightButtonDown = false;
            Console.WriteLine("[AUTO-RELEASE] Right button released");
        }

        if (isMiddleButtonDown)
        {
            SendButtonUp(MouseEventFlags.MiddleUp);
            isMiddleButtonDown = false;
            Console.WriteLine("[AUTO-RELEASE] Middle button released");
        }
    }

    /// <summary>
    /// 마지막으로 전송한 좌표를 그대로 사용하는 버튼 해제 전용 경로입니다.
    /// </summary>
    private void SendButtonUp(MouseEventFlags buttonUpFlag)
    {
        if (remoteRuntime == null)
        {
            return;
        }

        // While FPS capture is active, the release is sent as a button-only input with no
        // coordinates. Otherwise it reuses the last sent host coordinates, with
        // PreserveCoordinates set.
        if (fpsMouseActive)
        {
            remoteRuntime.HandleMouseInput(remoteRuntime.CreateFpsButtonPointerInput(buttonUpFlag));
            return;
        }

        // 마지막으로 실제 전송한 호스트 좌표를 그대로 사용합니다.
        remoteRuntime.HandleMouseInput(new RemotePointerInput(
            lastPointerX,
            lastPointerY,
            buttonUpFlag | MouseEventFlags.PreserveCoordinates));
    }

    /// <summary>
    /// Forwards a virtual-key press or release to the runtime and drops it while disconnected.
    /// </summary>
    public void SendKeyboardInputImmediate(int vk, bool isKeyUp)
    {
        if (remoteRuntime == null || !isConnected)
        {
            return;
        }

        remoteRuntime.SendKeyboardInput(vk, isKeyUp);
    }

    public void TriggerRemoteTaskManagerShortcut()
    {
        if (remoteRuntime == null || !isConnected)
        {
            return;
        }

        // The modifiers go down before Esc and come up after it, in reverse order, so the host
        // sees the Ctrl+Shift+Esc chord that opens Task Manager on Windows. A failure is logged as
        // a warning instead of being thrown.
        try
        {
            SendKeyboardInputImmediate(0x11, false); // Ctrl down
            SendKeyboardInputImmediate(0x10, false); // Shift down
            SendKeyboardInputImmediate(0x1B, false); // Esc down
            SendKeyboardInputImmediate(0x1B, true);  // Esc up
            SendKeyboardInputImmediate(0x10, true);  // Shift up
            SendKeyboardInputImmediate(0x11, true);  // Ctrl up
            QueueToast("작업관리자 실행 요청", 2.0f);
        }
        catch (Exception ex)
        {
            ZalmeTro.Guest.Logging.Log.Warning("Remote Task Manager shortcut failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Resets frame ordering on the render surface. With clearDisplayedFrame the scene's own
    /// ClearDisplayedFrame runs; otherwise only the surface's displayed-frame state is cleared.
    /// </summary>
    private void ResetFrameOrdering(string reason, bool clearDisplayedFrame = false)
    {
        remoteRuntime?.RenderSurface.ResetOrdering(reason, clearDisplayedFrame);

        if (clearDisplayedFrame)
        {
            ClearDisplayedFrame(reason, false);
        }
        else
        {
            remoteRuntime?.RenderSurface.ClearDisplayedFrameState();
        }

        Console.WriteLine($"[ScreenScene] Reset pending frame ordering reason={reason}");
    }

    /// <summary>
    /// Stops a connected session: it marks the scene disconnected, releases buttons, waits one
    /// second, disconnects without a further delay, resets frame ordering, and returns to the home
    /// scene. On an exception it still resets ordering and goes home.
    /// </summary>
    private async Task StopRemoteSessionAsync()
    {
        if (!isConnected) return;

        try
        {
            Console.WriteLine("[SESSION] *** Stopping remote screen viewing ***");
            // Clearing isConnected first makes repeat calls return at the guard above, and the
            // Send* input methods return early from here on.
            isConnected = false;
            ReleaseAllMouseButtons();

            await Task.Delay(1000);
            Console.WriteLine("[SESSION] 1s delay completed, disconnecting at CKernel timing");

            await DisconnectAsync(delayBefore: false);
            Console.WriteLine("[SESSION] Network disconnected, remaining frames will be drained");
            ResetFrameOrdering("user_stop");

            Console.WriteLine("[SESSION] *** Remote session stopped, returning to main ***");
            SafeCall("return to main", () => sceneManager?.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to close remote session: {ex.Message}");
            ResetFrameOrdering("user_stop_exception");
            SafeCall("return to main after stop failure", () => sceneManager?.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null)));
        }
    }

    /// <summary>
    /// Draws a fixed 400x180 modal-style window centred by subtracting half its size from the
    /// viewport centre. Its close box is bound to isErrorWindowOpen, and the confirm button returns
    /// to the home scene.
    /// </summary>
    private void DrawErrorWindow()
    {
        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(viewport.Size.X / 2 - 200, viewport.Size.Y / 2 - 100), ImGuiCond.Always);
        ImGui.SetNextWindowSize(new System.Numerics.Vector2(400, 180), ImGuiCond.Always);

        ImGui.Begin("연결 오류", ref isErrorWindowOpen, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings);
        ImGui.Spacing();
        ImGui.Spacing();
        ImGui.TextColored(new System.Numerics.Vector4(1.0f, 0.3f, 0.3f, 1.0f), "연결 실패");
        ImGui.Spacing();
        ImGui.TextWrapped(errorMessage);
        ImGui.Spacing();
        ImGui.Spacing();
        ImGui.Spacing();

        // Center button (전체 너비로 확장)
        float buttonWidth = 360;
        // The 360-wide button is centred inside the 400-wide window: (400 - 360) / 2 = 20.
        ImGui.SetCursorPosX((400 - buttonWidth) / 2);
        if (ImGui.Button("확인##ErrorConfirm", new System.Numerics.Vector2(buttonWidth, 40)))
        {
            PlayClickSound();
            isErrorWindowOpen = false;
            Console.WriteLine("[ScreenScene] Returning to MainScene due to error");
            sceneManager.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null));
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
        }
        ImGui.End();
    }


        /// <summary>
        /// Starts recovery once more than 60 seconds have passed since the last frame. It is
        /// skipped while recovery is already running or the scene is disconnected.
        /// </summary>
        private void CheckNetworkTimeout()
        {
            if (isFrameStallRecoveryActive || !isConnected) return;
            double elapsedSeconds = (DateTime.UtcNow - lastFrameReceivedUtc).TotalSeconds;
            if (elapsedSeconds > 60)
            {
                Console.WriteLine($"[SESSION] Network timeout: {elapsedSeconds:F1}s since last frame");
                OnNetworkTimeout();
            }
        }

        /// <summary>
        /// Retries the connection up to 5 times, 5 seconds apart, as long as the scene stays
        /// connected. Success clears the recovery and overlay flags. After the last failure the
        /// scene is marked disconnected and returns home. As async void, no caller waits for it.
        /// </summary>
        private async void OnNetworkTimeout()
        {
            // The flag is set before the first await, so a second timeout check arriving during
            // recovery returns immediately.
            if (isFrameStallRecoveryActive) return;

            isFrameStallRecoveryActive = true;
            reconnectAttempt = 0;

            while (reconnectAttempt < 5 && isConnected)
            {
                reconnectAttempt++;
                Console.WriteLine($"[SESSION] Reconnection attempt {reconnectAttempt}/5...");

                bool success = await TryReconnectAsync(autoReconnectGeneration, ClampAttemptTimeout(AutoReconnectWindow));
                
                if (success)
                {
                    Console.WriteLine("[SESSION] Reconnection successful!");
                    isFrameStallRecoveryActive = false;
                    isReconnectOverlayVisible = false;
                    return;
                }

                // Breaking here skips the 5-second wait after the final attempt.
                if (reconnectAttempt >= 5) break;

                await Task.Delay(5000);
            }

            Console.WriteLine("[SESSION] Reconnection failed after 5 attempts");
            isConnected = false;
            isFrameStallRecoveryActive = false;
            isReconnectOverlayVisible = false;
            SafeCall("return to main after reconnect failure", () => sceneManager.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null)));
        }

        /// <summary>
        /// Draws the reconnect overlay straight into the current window's draw list, so it must run
        /// between that window's Begin and End. It paints a black backdrop, a centred 400x250
        /// panel, the attempt count, a progress bar and a cancel button.
        /// </summary>
        private void DrawReconnectOverlay()
        {
            if (!isReconnectOverlayVisible) return;

            ImDrawListPtr drawList = ImGui.GetWindowDrawList();
            System.Numerics.Vector2 displaySize = ImGui.GetMainViewport().Size;

            drawList.AddRectFilled(new System.Numerics.Vector2(0, 0), displaySize,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0, 0, 0, 1)));

            float overlayWidth = 400;
            float overlayHeight = 250;
            float overlayX = (displaySize.X - overlayWidth) / 2;
            float overlayY = (displaySize.Y - overlayHeight) / 2;

            System.Numerics.Vector2 min = new System.Numerics.Vector2(overlayX, overlayY);
            System.Numerics.Vector2 max = new System.Numerics.Vector2(overlayX + overlayWidth, overlayY + overlayHeight);

            drawList.AddRectFilled(min, max, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.15f, 0.15f, 0.15f, 1)), 8);
            drawList.AddRect(min, max, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.4f, 0.4f, 0.4f, 1)), 8, ImDrawFlags.None, 2);

            float textY = overlayY + 30;

            string titleText = "연결이 끊어졌습니다";
            System.Numerics.Vector2 titleSize = ImGui.CalcTextSize(titleText);
            System.Numerics.Vector2 titlePos = new System.Numerics.Vector2((displaySize.X - titleSize.X) / 2, textY);
            drawList.AddText(titlePos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(1.0f, 0.8f, 0.2f, 1)), titleText);
            textY += titleSize.Y + 20;

            string statusText = $"다시 연결 시도 중... ({reconnectAttempt}/5)";
            System.Numerics.Vector2 statusSize = ImGui.CalcTextSize(statusText);
            System.Numerics.Vector2 statusPos = new System.Numerics.Vector2((displaySize.X - statusSize.X) / 2, textY);
            drawList.AddText(statusPos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.9f, 0.9f, 0.9f, 1)), statusText);
            textY += statusSize.Y + 20;

            float progressWidth = 300;
            float progressHeight = 25;
            float progressX = (displaySize.X - progressWidth) / 2;
            // Progress is the attempt count out of 5. For example, attempt 2 gives 0.4, which
            // fills 120 of the 300 pixels.
            float progress = reconnectAttempt / 5.0f;

            System.Numerics.Vector2 progressMin = new System.Numerics.Vector2(progressX, textY);
            System.Numerics.Vector2 progressMax = new System.Numerics.Vector2(progressX + progressWidth, textY + progressHeight);

            drawList.AddRectFilled(progressMin, progressMax, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.2f, 0.2f, 0.2f, 1)), 4);

            // The fill is skipped at zero progress so no empty rectangle is drawn.
            if (progress > 0)
            {
                System.Numerics.Vector2 progressFillMax = new System.Numerics.Vector2(progressX + (progressWidth * progress), textY + progressHeight);
                drawList.AddRectFilled(progressMin, progressFillMax, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 1)), 4);
            }

            textY += progressHeight + 30;

            float cancelWidth = 300;
            float cancelHeight = 40;
            float cancelX = (displaySize.X - cancelWidth) / 2;

            System.Numerics.Vector2 cancelMin = new System.Numerics.Vector2(cancelX, textY);
            System.Numerics.Vector2 cancelMax = new System.Numerics.Vector2(cancelX + cancelWidth, textY + cancelHeight);

            ImGuiIOPtr io = ImGui.GetIO();
            // The button is hit-tested by hand against the mouse position with inclusive edges,
            // because it is drawn shapes rather than an ImGui widget.
            bool cancelHovered = io.MousePos.X >= cancelMin.X && io.MousePos.X <= cancelMax.X &&
                                io.MousePos.Y >= cancelMin.Y && io.MousePos.Y <= cancelMax.Y;

            System.Numerics.Vector4 cancelColor = cancelHovered
                ? new System.Numerics.Vector4(0.8f, 0.3f, 0.3f, 1)
                : new System.Numerics.Vector4(0.6f, 0.2f, 0.2f, 1);

            drawList.AddRectFilled(cancelMin, cancelMax, ImGui.ColorConvertFloat4ToU32(cancelColor), 6);

            string cancelText = "취소";
            System.Numerics.Vector2 cancelTextSize = ImGui.CalcTextSize(cancelText);
            System.Numerics.Vector2 cancelTextPos = new System.Numerics.Vector2(
                cancelX + (cancelWidth - cancelTextSize.X) / 2,
                textY + (cancelHeight - cancelTextSize.Y) / 2
            );
            drawList.AddText(cancelTextPos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(1, 1, 1, 1)), cancelText);
            if (cancelHovered)
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }

            // Cancel clears the recovery and overlay flags and switches to the home scene.
            if (cancelHovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            {
                PlayClickSound();
                isFrameStallRecoveryActive = false;
                isReconnectOverlayVisible = false;
                sceneManager?.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null));
            }
        }

        /// <summary>
        /// Draws the connect-failed overlay: a black backdrop, a centred 400x200 panel with a
        /// 40-pixel red title bar, the error details one line per newline, and a button that hides
        /// the overlay and returns to the home scene.
        /// </summary>
        private void DrawConnectFailedOverlay()
        {
            if (!isConnectFailedVisible) return;

            ImDrawListPtr drawList = ImGui.GetWindowDrawList();
            System.Numerics.Vector2 displaySize = ImGui.GetMainViewport().Size;

            drawList.AddRectFilled(new System.Numerics.Vector2(0, 0), displaySize,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0, 0, 0, 1)));

            float overlayWidth = 400;
            float overlayHeight = 200;
            float overlayX = (displaySize.X - overlayWidth) / 2;
            float overlayY = (displaySize.Y - overlayHeight) / 2;

            System.Numerics.Vector2 min = new System.Numerics.Vector2(overlayX, overlayY);
            System.Numerics.Vector2 max = new System.Numerics.Vector2(overlayX + overlayWidth, overlayY + overlayHeight);

            drawList.AddRectFilled(min, max, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.15f, 0.15f, 0.15f, 1)), 8);

            // 오류 창은 일반 에러를 의미하므로 빨간색 바를 유지
            System.Numerics.Vector2 titleMin = min;
            System.Numerics.Vector2 titleMax = new System.Numerics.Vector2(max.X, overlayY + 40);
            drawList.AddRectFilled(titleMin, titleMax, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.8f, 0.2f, 0.2f, 1)), 8, ImDrawFlags.RoundCornersTop);

            string titleText = "연결 실패";
            System.Numerics.Vector2 titleSize = ImGui.CalcTextSize(titleText);
            System.Numerics.Vector2 titlePos = new System.Numerics.Vector2(
                overlayX + (overlayWidth - titleSize.X) / 2,
                overlayY + (40 - titleSize.Y) / 2
            );
            drawList.AddText(titlePos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(1, 1, 1, 1)), titleText);

            // The border is drawn after the title bar so it stays on top of the bar's rounded
            // corners.
            drawList.AddRect(min, max, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.4f, 0.4f, 0.4f, 1)), 8, ImDrawFlags.None, 2);

            float textY = overlayY + 60;
            // Each detail line is centred on its own and followed by a 5-pixel gap, starting 60
            // pixels below the panel top.
            string[] lines = errorDetails.Split('\n');
            foreach (string line in lines)
            {
                System.Numerics.Vector2 textSize = ImGui.CalcTextSize(line);
                System.Numerics.Vector2 textPos = new System.Numerics.Vector2((displaySize.X - textSize.X) / 2, textY);
                drawList.AddText(textPos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.9f, 0.9f, 0.9f, 1)), line);
                textY += textSize.Y + 5;
            }

            // The button sits 60 pixels above the panel bottom and is 40 high, which leaves a
            // 20-pixel bottom margin.
            float reconnectY = overlayY + overlayHeight - 60;
            float reconnectWidth = 300;
            float reconnectHeight = 40;
            float reconnectX = (displaySize.X - reconnectWidth) / 2;

            System.Numerics.Vector2 reconnectMin = new System.Numerics.Vector2(reconnectX, reconnectY);
            System.Numerics.Vector2 reconnectMax = new System.Numerics.Vector2(reconnectX + reconnectWidth, reconnectY + reconnectHeight);

            ImGuiIOPtr io = ImGui.GetIO();
            bool reconnectHovered = io.MousePos.X >= reconnectMin.X && io.MousePos.X <= reconnectMax.X &&
                                   io.MousePos.Y >= reconnectMin.Y && io.MousePos.Y <= reconnectMax.Y;

            System.Numerics.Vector4 reconnectColor = reconnectHovered
                ? new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 1)
                : new System.Numerics.Vector4(0.75f, 0.52f, 0.13f, 1);

            drawList.AddRectFilled(reconnectMin, reconnectMax, ImGui.ColorConvertFloat4ToU32(reconnectColor), 6);

            string reconnectText = "다시 연결";
            System.Numerics.Vector2 reconnectTextSize = ImGui.CalcTextSize(reconnectText);
            System.Numerics.Vector2 reconnectTextPos = new System.Numerics.Vector2(
                reconnectX + (reconnectWidth - reconnectTextSize.X) / 2,
                reconnectY + (reconnectHeight - reconnectTextSize.Y) / 2
            );
            drawList.AddText(reconnectTextPos, ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(1, 1, 1, 1)), reconnectText);
            if (reconnectHovered)
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }

            if (reconnectHovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            {
                PlayClickSound();
                isConnectFailedVisible = false;
                sceneManager?.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null));
            }
        }
}
