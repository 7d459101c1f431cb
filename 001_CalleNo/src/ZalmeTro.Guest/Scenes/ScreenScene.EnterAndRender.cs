/*
 * Runs the remote-screen scene: it holds one connection's session data and view settings, draws
 * each frame and hosts the top toolbar with its settings menu. The constructor stores the session
 * parameters, loads settings and then builds the remote runtime from them. OnEnter starts the
 * connection once. OnRender then runs every frame: session policy, toast queue, viewport sync,
 * video polling, first-frame and timeout checks, and finally the black background, the video, the
 * panels and the overlays. DrawTopPanel and DrawSettingsDropdown change the flags shared with
 * other partial files and call SaveSettings whenever the user changes something.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CalleNo;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Scenes
{
    public partial class ScreenScene : IScene
    {
        private ShutdownNoticeTracker sessionPolicy = new ShutdownNoticeTracker();
        /// <summary>
        /// Starts true and gates DrawTopPanel in OnRender; the top panel is drawn only while it is
        /// true.
        /// </summary>
        private bool hasFirstFrame = true;
        private int qualityIndex = 2;
        private int fpsIndex = 3;
        private bool graphicsAccel = true;
        private bool showCursor = true;
        private bool soundEnabled = true;
        private string notificationTitle = "";
        private string notificationMessage = "";
        private string toastText = "";
        private DateTime toastStartTime = DateTime.MinValue;
        /// <summary>
        /// Lifetime in seconds of the toast on screen; OnRender compares elapsed seconds since
        /// toastStartTime against it.
        /// </summary>
        private float toastDuration = 3f;
        /// <summary>
        /// Toasts waiting as (message, duration in seconds); OnRender dequeues at most one per
        /// frame, and only after the current toast has expired.
        /// </summary>
        private Queue<(string, float)> pendingToasts = new Queue<(string, float)>();
        private List<string> clipboardFileNames = new List<string>();
        private string recoveryStatusText = "Connecting";
        /// <summary>
        /// DateTime.MinValue means no video wait timer is running; OnRender fires the 8-second
        /// video timeout only while this holds another value.
        /// </summary>
        private DateTime recoveryStartTime = DateTime.MinValue;
        /// <summary>
        /// Negative means the top panel is centred; otherwise it is 0 to 100 percent of the
        /// horizontal space left free beside the panel, set by dragging.
        /// </summary>
        private float topPanelPercent = -1f;
        /// <summary>
        /// Last time the top panel was wanted; DrawTopPanel keeps the panel shown for one second
        /// after it.
        /// </summary>
        private DateTime lastMouseTime = DateTime.MinValue;
        private object statsLock = new object();
        private int frameWorkerState = 1;
        private DropdownLabels overlayStats = DropdownLabels.Default;
        /// <summary>
        /// Absolute UTC moment of the scheduled disconnect; FormatShutdownCountdown subtracts the
        /// current time from it.
        /// </summary>
        private DateTime scheduledDisconnectAtUtc = DateTime.MinValue;
        private int scheduledShutdownMinutes = 30;
        private DateTime lastFrameReceivedUtc = DateTime.UtcNow;
        private string errorDetails = "";
        private string decoderName = "Unknown";
        private string pixelFormatName = "";
        private string decodePathName = "unknown";
        private int fecParityPackets = 2;
        private DateTime presentFpsWindowStart = DateTime.UtcNow;
        private DateTime lastHazardTimeUtc = DateTime.MinValue;
        private string hostAddress = "";
        private string errorMessage = "";
        private string domainName = "";
        private List<string> fallbackIps = new List<string>();
        private int lastPointerX = 32767;
        private int lastPointerY = 32767;
        private IntPtr cursorBitmapHandle = IntPtr.Zero;
        private DateTime resizeHazardStart = DateTime.MinValue;
        private TimeSpan resizeHazardDuration = ResizeSettleTime;
        private DateTime lastResolutionSentUtc = DateTime.MinValue;
        private DateTime fullscreenTransitionUntilUtc = DateTime.MinValue;
        private string serverName = "";
        private int lastShutdownNoticeMinutes = int.MaxValue;
        private DateTime connectedTime = DateTime.MinValue;
        private DateTime lastTitleUpdate = DateTime.MinValue;
        private DateTime remainingTimeUpdatedUtc = DateTime.MinValue;
        private string disconnectReason = "user";
        private HashSet<ImGuiKey> pressedKeys = new HashSet<ImGuiKey>();
        /// <summary>
        /// Starts from the direct-test-mode flag and gates DrawStatsPanel in OnRender.
        /// </summary>
        private bool isInfoPanelVisible = CalleNo.Program.IsDirectTestMode;
        private int statsRepaintsLeft = 3;
        private WelcomePopupText welcomeText = new WelcomePopupText(WelcomeTitle, WelcomeMessage);

        private ZalmeTro.Guest.App.SceneManager sceneManager;
        private long connectedUniqueId;
        private string clientLabel;
        private long? scheduledDeadline;
        private int pcNumber;
        private string? loginId;
        private int hostPort;
        private ZalmeTro.Guest.App.ImGuiApp imGuiApp;
        private ZalmeTro.Guest.Network.GatewayManager? gatewayManager;
        private bool isConnected;
        private string? activeSessionToken;
        private int pcSessionId;
        private string? leaseId;
        private string? leaseExpiresAt;
        private int? deviceEpoch;
        private string? guestProducerVersion;
        private bool guestCapabilityDeviceEpoch;
        private bool guestCapabilityStructuredDecision;
        private int remainingMinutes;
        private ZalmeTro.Guest.Runtime.ClientRemoteRuntime? remoteRuntime;

        /// <summary>
        /// Stores the session parameters, resolves the display label from the name inputs and
        /// stamps connectedTime and remainingTimeUpdatedUtc with the current time. It does not
        /// connect; connecting begins in OnEnter.
        /// </summary>
        public ScreenScene(ZalmeTro.Guest.App.SceneManager sceneManager, string serverIp, int serverPort, ZalmeTro.Guest.App.ImGuiApp app, ZalmeTro.Guest.Network.GatewayManager? gatewayManager = null, long connectedUniqueId = 0, string serverName = "", int loginNum = 0, string? sessionToken = null, int initialRemainingMinutes = 0, string? loginId = null, string? fallbackIpsCsv = null, int pcSessionId = 0, string? leaseId = null, string? leaseExpiresAt = null, int? deviceEpoch = null, string? guestProducerVersion = null, bool guestCapabilityDeviceEpoch = false, bool guestCapabilityStructuredDecision = false, string? pcDisplayName = null, long? scheduleDisconnectEpoch = null)
        {
            this.sceneManager = sceneManager;
            hostAddress = serverIp;
            this.connectedUniqueId = connectedUniqueId;
            this.serverName = serverName;
            clientLabel = PcNameResolver.ResolveName(pcDisplayName, serverName, loginNum);
            scheduledDeadline = scheduleDisconnectEpoch;
            pcNumber = loginNum;
            this.loginId = loginId;
            connectedTime = DateTime.UtcNow;
            hostPort = serverPort;
            imGuiApp = app;
            this.gatewayManager = gatewayManager;
            // Stays false here; the flag gates pointer mapping in OnRender until something sets
            // it.
            isConnected = false;

            activeSessionToken = sessionToken;
            this.pcSessionId = pcSessionId;
            this.leaseId = leaseId;
            this.leaseExpiresAt = leaseExpiresAt;
            this.deviceEpoch = deviceEpoch;
            this.guestProducerVersion = guestProducerVersion;
            this.guestCapabilityDeviceEpoch = guestCapabilityDeviceEpoch;
            this.guestCapabilityStructuredDecision = guestCapabilityStructuredDecision;
            remainingMinutes = initialRemainingMinutes;
            remainingTimeUpdatedUtc = DateTime.UtcNow;
            // Null or blank CSV gives an empty list, so fallbacks are optional.
            fallbackIps = ParseFallbackIps(fallbackIpsCsv);
            RefreshWindowTitle(true);

            if (!string.IsNullOrEmpty(activeSessionToken))
            {
                Console.WriteLine("[ScreenScene] Session token received");
                Console.WriteLine($"[ScreenScene] Initial remaining minutes: {initialRemainingMinutes}");
            }

            // Runs before the runtime is created, so any graphicsAccel, showCursor or protocol
            // values it sets are what the lines below pass to the runtime.
            LoadSettings();

            // Create the native remote runtime and initialize cursor synchronization.
            remoteRuntime = new ZalmeTro.Guest.Runtime.ClientRemoteRuntime(imGuiApp, "h264", graphicsAccel);
            // A null app gives IntPtr.Zero as the window handle instead of throwing.
            remoteRuntime.InitializeCursorSync(imGuiApp?.WindowHandle ?? IntPtr.Zero,
                ZalmeTro.Guest.App.ImGuiApp.SetCurrentCursor,
                ZalmeTro.Guest.App.ImGuiApp.ClearCurrentCursorOverride);
            remoteRuntime.SetCursorStreamingEnabled(showCursor);
            remoteRuntime.SetVideoProtocol(protocol);
        }

        /// <summary>
        /// True unless the runtime decodes on the render thread; with no runtime at all it is true.
        /// </summary>
        public bool RequiresContinuousRendering => !(remoteRuntime?.UsesRenderThreadDecode ?? false);

        /// <summary>
        /// The exact opposite of RequiresContinuousRendering when a runtime exists; without one
        /// both fall back, to true and false respectively.
        /// </summary>
        public bool RequiresUnthrottledRemoteRendering => remoteRuntime?.UsesRenderThreadDecode ?? false;

        public bool HasQueuedVideoPackets => remoteRuntime?.HasQueuedVideoPackets ?? false;

        public int RemoteKeepAliveIntervalMs => 42;

        /// <summary>
        /// Frame interval from the target FPS, floored at 8 ms: 60 fps gives 1000/60 = 16.67,
        /// rounded to 17 ms; 144 fps gives 6.94, rounded to 7 and raised to 8; an FPS of 0 is
        /// treated as 1 and gives 1000 ms.
        /// </summary>
        public int RemoteVideoPresentIntervalMs => Math.Max(8, (int)Math.Round(1000d / Math.Max(1, GetTargetFps())));

        public bool RequiresImmediatePresentOnFrameReady => remoteRuntime?.RequiresImmediatePresentOnFrameReady ?? false;

        /// <summary>
        /// Only replaces the stored host and port and logs them; it opens no connection itself.
        /// </summary>
        public void ConnectToServer(string serverIp, int serverPort)
        {
            hostAddress = serverIp;
            hostPort = serverPort;
            Console.WriteLine($"[ScreenScene] ConnectToServer: {serverIp}:{serverPort}");
        }

        private static List<string> ParseFallbackIps(string? csv)
        {
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(csv))
            {
                return results;
            }

            foreach (var item in csv.Split(','))
            {
                var candidate = item.Trim();
                if (string.IsNullOrWhiteSpace(candidate) ||
                    string.Equals(candidate, "0.0.0.0", StringComparison.OrdinalIgnoreCase) ||
                    results.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                results.Add(candidate);
            }

            return results;
        }

        /// <summary>
        /// Orders the addresses to try: the primary host first when it is non-blank, then each
        /// fallback not already present. With a blank host and no fallbacks the list is empty.
        /// </summary>
        private List<string> BuildConnectionCandidates()
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(hostAddress))
            {
                candidates.Add(hostAddress);
            }

            foreach (var candidate in fallbackIps)
            {
                if (!candidates.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    candidates.Add(candidate);
                }
            }

            return candidates;
        }

        // OnEnter - called when scene becomes active
        public void OnEnter()
        {
            // Set on every entry, before the guard, so re-entering the scene shows the connecting
            // overlay again until a frame is displayed.
            isWaitingForVideo = true;

            if (hasEntered)
            {
                return;
            }

            // Marked before dispatching, so a later OnEnter returns early and never starts a
            // second connect.
            hasEntered = true;
            // The connect task runs on the main thread and its result is discarded; with no app
            // instance nothing is started.
            imGuiApp?.ExecuteOnMainThread(() => _ = InitializeAndConnectAsync());
        }

        // OnRender - called every frame for rendering
        public void OnRender(float deltaTime)
        {
            var renderStopwatch = Stopwatch.GetTimestamp();
            // A true result ends the frame at once, with no timing recorded and nothing drawn by
            // this method.
            if (EvaluateSessionPolicy())
            {
                return;
            }
            RefreshWindowTitle(false);
            CheckNetworkTimeout();

            // Advance the toast queue once the current toast has expired
            if (isToastVisible && toastStartTime != DateTime.MinValue)
            {
                var elapsed = (DateTime.UtcNow - toastStartTime).TotalSeconds;
                if (elapsed >= toastDuration)
                {
                    isToastVisible = false;
                    toastStartTime = DateTime.MinValue;

                    // Show queued message if any
                    if (pendingToasts.Count > 0)
                    {
                        var (message, duration) = pendingToasts.Dequeue();
                        ShowToastNow(message, duration);
                    }
                }
            }

            var frameViewport = GetClientSize();
            // A size change goes through ApplyClientSize with a reason tag; otherwise only the
            // cached width and height are refreshed.
            if (clientSize != frameViewport)
            {
                ApplyClientSize(frameViewport, "render_viewport_change");
            }
            else
            {
                clientWidth = (int)frameViewport.X;
                clientHeight = (int)frameViewport.Y;
            }

            UpdateResizeHazardState();
            remoteRuntime?.ServicePendingNvdecZeroCopyRearm();
            // Setup time covers everything before polling; state time after polling is added to it
            // later.
            var renderSetupMs = ElapsedMilliseconds(renderStopwatch);

            // Poll video frames for rendering
            var pollStopwatch = Stopwatch.GetTimestamp();
            RenderRemoteFrame();

            // Hide overlay when first video frame arrived
            if (isWaitingForVideo && HasDisplayedFrame())
            {
                isWaitingForVideo = false;
                recoveryStartTime = DateTime.MinValue; // Reset timeout
                Console.WriteLine("First video frame received - hiding connecting overlay");
            }
            TryShowConnectionWelcome();

            // Check connection timeout (only before first frame received)
            if (isWaitingForVideo && recoveryStartTime != DateTime.MinValue)
            {
                var elapsed = (DateTime.UtcNow - recoveryStartTime).TotalSeconds;
                if (elapsed > 8d)
                {
                    Log.Warning($"Video timeout after {elapsed:F1} seconds");

                    isWaitingForVideo = false;
                    recoveryStartTime = DateTime.MinValue;

                    // Protocol 1 (UDP+FEC per the log text) gets no disconnect reason, because it
                    // retries over TCP; every other protocol is recorded as connect_failed.
                    if (protocol != 1)
                    {
                        SetDisconnectReason("connect_failed");
                    }

                    if (protocol == 1)
                    {
                        Console.WriteLine("[TCP Fallback] UDP+FEC failed, switching to TCP automatically");
                        ShowNotification("UDP 연결 실패", "UDP 연결을 사용할 수 없습니다.\nTCP 방식으로 다시 시도합니다.", SwitchToTcpFallbackAsync, true);
                    }
                    else
                    {
                        ShowNotification("호스트 화면 수신 실패", "호스트 화면을 수신하지 못했습니다.\n네트워크 상태를 확인한 뒤 다시 접속해 주세요.",
                            HandleConnectFailure, true);
                    }
                }
            }

            var videoPollMs = ElapsedMilliseconds(pollStopwatch);

            // Update viewport size after polling (in case remote size changed)
            var stateStopwatch = Stopwatch.GetTimestamp();
            // Read again because polling may have changed the remote size; clientWidth and
            // clientHeight are updated even when ApplyClientSize is skipped.
            var viewport = GetClientSize();
            clientWidth = (int)viewport.X;
            clientHeight = (int)viewport.Y;
            if (clientSize != viewport)
            {
                ApplyClientSize(viewport, "render_viewport_post_video");
            }

            ClearPendingRedraw();
            renderSetupMs += ElapsedMilliseconds(stateStopwatch);

            // One label snapshot per frame, shared by the top panel, its dropdown and the session
            // status panel.
            var currentUI = GetOverlayStats();
            var uiStopwatch = Stopwatch.GetTimestamp();

            // Draw black background
            ImGui.SetNextWindowPos(System.Numerics.Vector2.Zero);
            ImGui.SetNextWindowSize(viewport);
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, System.Numerics.Vector2.Zero);
            ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0.0f);
            ImGui.PushStyleColor(ImGuiCol.WindowBg, new System.Numerics.Vector4(0, 0, 0, 1));

            // NoBringToFrontOnFocus keeps this full-screen window behind the popup and error
            // windows drawn after End.
            ImGui.Begin("##VideoBackground",
    ImGuiWindowFlags.NoTitleBar |
    ImGuiWindowFlags.NoResize |
    ImGuiWindowFlags.NoMove |
    ImGuiWindowFlags.NoScrollbar |
    ImGuiWindowFlags.NoScrollWithMouse |
    ImGuiWindowFlags.NoSavedSettings |
    ImGuiWindowFlags.NoFocusOnAppearing |
    ImGuiWindowFlags.NoBringToFrontOnFocus);

            var drawList = ImGui.GetWindowDrawList();
            drawList.AddRectFilled(System.Numerics.Vector2.Zero, viewport,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0, 0, 0, 1)));

            // Draw video frame if available
            bool isConnecting = isWaitingForVideo;
            bool hasOpenModal = false;

            UpdateFpsMouseState();

            var videoTexture = GetDisplayedFrameHandle();
            // Video is drawn only when not connecting, the texture handle is non-zero, both video
            // dimensions are positive and UpdateViewportLayout returns true; the offsets and
            // render sizes come from that layout.
            if (!isConnecting && videoTexture != IntPtr.Zero && videoWidth > 0 && videoHeight > 0 && UpdateViewportLayout())
            {
                ImGui.SetCursorPos(new System.Numerics.Vector2(videoOffsetX, videoOffsetY));
                ImGui.Image(videoTexture, new System.Numerics.Vector2(videoRenderWidth, videoRenderHeight));

                RefreshRemoteCursorOverlay();
                DrawRemoteCursorOverlay(drawList);
            }

            double remoteCursorMs = 0;
            // Pointer mapping is timed on its own so that its cost can be subtracted from the UI
            // time below.
            if (!isConnecting && isConnected && isInterceptingKeyboard && !inputLocked)
            {
                var remoteCursorStopwatch = Stopwatch.GetTimestamp();
                UpdatePointerMapping();
                remoteCursorMs = ElapsedMilliseconds(remoteCursorStopwatch);
            }

            // Keys go to the host under the same rule as the system keys the keyboard hook takes.
            if (!isConnecting && IsInterceptingKeyboard())
            {
                PollKeyboardState();
            }

            // Both shutdown checks run every frame, including while connecting.
            CheckScheduledShutdown();
            NotifyScheduledShutdownCountdown();

            // Top panel
            if (!isConnecting && !hasOpenModal && hasFirstFrame)
            {
                DrawTopPanel(currentUI);
            }

            if (!isConnecting && !hasOpenModal && showStats)
            {
                DrawSessionStatusPanel(currentUI);
            }

            if (!isConnecting && !hasOpenModal && isInfoPanelVisible)
            {
                DrawStatsPanel(viewport);
            }

            // The overlays are drawn into the background window in this order, so later ones paint
            // over earlier ones.
            DrawCursorReleaseHint(drawList);

            DrawWaitingScreen();
            DrawNotification();
            DrawToast();
            DrawReconnectOverlay();
            DrawConnectFailedOverlay();

            // Hide the system cursor while the mouse is over the video area
            if (!isConnecting && !hasOpenModal)
            {
                // The OS cursor is hidden over the video only when no widget is hovered, neither
                // menu is open and input is not locked.
                bool mouseOverImGui = ImGui.IsAnyItemHovered();

                if (!mouseOverImGui && !isSettingsMenuOpen && !isShutdownMenuOpen && !inputLocked)
                {
                    ImGui.SetMouseCursor(ImGuiMouseCursor.None);
                }
            }

            // Each push is matched here: one colour and two style variables, pushed before Begin.
            ImGui.End();

            ImGui.PopStyleColor(1);
            ImGui.PopStyleVar(2);

            // Drawn after End as separate windows, so they sit above the background window.
            DrawWelcomePopup(viewport);

            if (isErrorWindowOpen)
            {
                DrawErrorWindow();
            }

            // UI time excludes the pointer mapping time measured inside the same span and is
            // clamped at zero.
            var uiRenderMs = Math.Max(0, ElapsedMilliseconds(uiStopwatch) - remoteCursorMs);

            // The four timings are overwritten each frame and so describe only the latest
            // completed render.
            sceneStateMs = renderSetupMs;
            sceneVideoMs = videoPollMs;
            sceneInputMs = remoteCursorMs;
            sceneUiMs = uiRenderMs;
        }

        /// <summary>
        /// Does nothing unless a runtime exists and decodes on the render thread; otherwise it
        /// pumps decoding with the fixed arguments 3 and 5.
        /// </summary>
        public void PumpRenderThreadDecodeOnly()
        {
            if (remoteRuntime?.UsesRenderThreadDecode != true || remoteRuntime is null)
            {
                return;
            }

            remoteRuntime.PumpVideoDecodeOnRenderThread(3, 5d);
        }

        /// <summary>
        /// Width is the text width plus 28 px, at least minWidth, rounded up. Example: text 30.2 px
        /// wide gives 58.2, above the minimum of 50, so 59.
        /// </summary>
        private static float MeasureButtonWidth(string visibleText, float minWidth)
        {
            return MathF.Ceiling(Math.Max(minWidth, ImGui.CalcTextSize(visibleText).X + 28f));
        }

        private void DrawTopPanel(DropdownLabels uiSnapshot)
        {
            var viewportSize = ImGui.GetMainViewport().Size;
            var io = ImGui.GetIO();

            string settingsLabel = "설정";
            string shutdownLabel = isScheduledShutdown ? "예약 종료 " + FormatShutdownCountdown() : "예약 종료";
            string fullscreenLabel = imGuiApp?.IsFullscreen == true ? "창 모드" : "전체화면";
            string exitLabel = "종료";
            
            string settingsId = settingsLabel + "##SettingsBtn";
            string shutdownId = shutdownLabel + "##ShutdownBtn";
            string fullscreenId = fullscreenLabel + "##FullscreenBtn";
            string exitId = exitLabel + "##ExitBtn";

            float buttonGap = 5f, panelPadding = 6f, _panelButtonHeight = 24f;
            float _settingsTextW     = MeasureButtonWidth(settingsLabel, 50f);
            float _shutdownTextW     = MeasureButtonWidth(shutdownLabel, isScheduledShutdown ? 106f : 78f);
            float _fullscreenTextW   = MeasureButtonWidth(fullscreenLabel, 72f);
            float _exitTextW         = MeasureButtonWidth(exitLabel, 50f);
            // Four buttons, three gaps and padding on both sides. Example with minimum widths:
            // 50+78+72+50 + 15 + 12 = 277 px.
            float _panelInnerW = _settingsTextW + _shutdownTextW + _fullscreenTextW + _exitTextW + buttonGap * 3f + panelPadding * 2f;

            // Capped at the viewport width minus 32, but never below 260: a 1920 px viewport caps
            // at 1888, and a 200 px one still allows 260.
            _panelInnerW = Math.Min(_panelInnerW, Math.Max(260f, viewportSize.X - 32f));

            float _panelTotalW = _panelInnerW;
            float _panelTotalH = _panelButtonHeight + panelPadding * 2f;
            // The panel is summoned when the mouse is within 12 px of the top edge.
            bool _mouseAtTop = io.MousePos.Y < 12f;
            float _panelX;
            // Example: viewport 1920, panel 277, so the free space is 1643; 50% places the panel
            // at 821.5, the same as centring.
            if (topPanelPercent >= 0f)
                _panelX = (viewportSize.X - _panelTotalW) * (topPanelPercent / 100f);
            else
                _panelX = (viewportSize.X - _panelTotalW) / 2f;
            // Reveal 0 puts the panel fully above the window at -36 (24 + 2×6); reveal 1 puts it
            // at 0.
            float _panelY = -_panelTotalH + _panelTotalH * topPanelReveal;
            bool _mouseOverPanel = false;
            if (topPanelReveal > 0.01f &&
                io.MousePos.X >= _panelX && io.MousePos.X <= _panelX + _panelTotalW &&
                io.MousePos.Y >= _panelY && io.MousePos.Y <= _panelY + _panelTotalH)
                _mouseOverPanel = true;

            if (_mouseOverPanel || isSettingsMenuOpen || isShutdownMenuOpen)
            { ImGui.SetMouseCursor(ImGuiMouseCursor.Hand); }

            // Hovering the top strip, hovering the panel or having either menu open keeps the
            // panel wanted; after that it lingers one more second.
            bool _panelVisible = _mouseAtTop || _mouseOverPanel || isSettingsMenuOpen || isShutdownMenuOpen;
            if (_panelVisible) lastMouseTime = DateTime.UtcNow;
            float _secSincePanel = (float)(DateTime.UtcNow - lastMouseTime).TotalSeconds;
            bool _wantVisible = _panelVisible || _secSincePanel < 1.0f;
            float _animTarget = _wantVisible ? 1f : 0f;
            // Eases toward the target by deltaTime×10 of the remaining gap; at 16 ms per frame
            // that is 16% per frame.
            topPanelReveal += (_animTarget - topPanelReveal) * io.DeltaTime * 10f;
            // Asks for more frames while the panel is animating, wanted or being dragged, so the
            // slide continues even when rendering is not continuous.
            if (Math.Abs(_animTarget - topPanelReveal) >= 0.01f || _wantVisible || isSettingsMenuOpen || isShutdownMenuOpen || isDraggingTopPanel)
                imGuiApp?.RequestRender();
            // Snaps once within 0.01 so the easing settles exactly on 0 or 1.
            if (Math.Abs(_animTarget - topPanelReveal) < 0.01f)
                topPanelReveal = _animTarget;

            // When fully hidden, only a 3 px amber strip marks the panel's spot, and nothing in
            // the panel can be clicked.
            if (topPanelReveal <= 0.01f && !_wantVisible)
            {
                float _indW = 3f;
                var _indPos = ImGui.GetWindowPos() + new System.Numerics.Vector2(_panelX, 0f);
                var _indEnd = _indPos + new System.Numerics.Vector2(_panelTotalW, _indW);
                ImGui.GetWindowDrawList().AddRectFilled(_indPos, _indEnd,
                    ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.7f)), 0f, ImDrawFlags.None);
                return;
            }

            System.Numerics.Vector2 panelPos = new System.Numerics.Vector2(_panelX, _panelY);
            ImGui.SetCursorPos(panelPos);
            // An invisible button covering the panel acts as the drag handle; SetItemAllowOverlap
            // lets the buttons drawn over it still take clicks.
            ImGui.InvisibleButton("##TopPanelDrag", new System.Numerics.Vector2(_panelTotalW, _panelTotalH));
            ImGui.SetItemAllowOverlap();

            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            {
                // On the first drag frame the grab offset is captured, so the panel does not jump
                // under the cursor.
                if (!isDraggingTopPanel)
                {
                    isDraggingTopPanel = true;
                    var _contentScreenOrigin2 = ImGui.GetWindowPos() + panelPos;
                    topPanelDragOffset = io.MousePos - _contentScreenOrigin2;
                }
                // Clamped to the viewport and stored as a percentage. Example: free space 1643 and
                // new x 410.75 give 25%; with no free space it stays at 50.
                float _newContentX = io.MousePos.X - topPanelDragOffset.X - ImGui.GetWindowPos().X;
                _newContentX = Math.Clamp(_newContentX, 0f, Math.Max(0f, viewportSize.X - _panelTotalW));
                float _maxPanelX = viewportSize.X - _panelTotalW;
                topPanelPercent = _maxPanelX > 0 ? (_newContentX / _maxPanelX) * 100f : 50f;
            }
            else if (isDraggingTopPanel)
            {
                isDraggingTopPanel = false;
                SaveSettings();
            }

            ImDrawListPtr _panelDrawList = ImGui.GetWindowDrawList();
            var _contentScreenOrigin = ImGui.GetWindowPos();
            var _bgTopLeft     = _contentScreenOrigin + panelPos;
            var _bgBottomRight = _bgTopLeft + new System.Numerics.Vector2(_panelTotalW, _panelTotalH);
            // Records the panel's screen-space rectangle as (x, y, width, height).
            topPanelRect = new System.Numerics.Vector4(_bgTopLeft.X, _bgTopLeft.Y, _panelTotalW, _panelTotalH);
            _panelDrawList.AddRectFilled(_bgTopLeft, _bgBottomRight,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.1f, 0.1f, 0.1f, 0.9f)), 10f, ImDrawFlags.RoundCornersBottom);
            float _indicatorH = 3f;
            var _indicatorBottomRight = _bgTopLeft + new System.Numerics.Vector2(_panelTotalW, _indicatorH);
            _panelDrawList.AddRectFilled(_bgTopLeft, _indicatorBottomRight,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 1.0f)), 0, ImDrawFlags.None);
            _panelDrawList.AddRect(_bgTopLeft, _bgBottomRight,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.3f, 0.3f, 0.3f, 0.5f)), 10f, ImDrawFlags.RoundCornersBottom, 1f);

            float w = panelPadding, h = panelPadding;

            ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.BodyMedium, 16f));

            // Settings button - amber
            ImGui.PushStyleColor(ImGuiCol.Button,        new System.Numerics.Vector4(0, 0, 0, 0));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.32f));
            ImGui.PushStyleColor(ImGuiCol.ButtonActive,  new System.Numerics.Vector4(0.75f, 0.52f, 0.13f, 0.8f));
            ImGui.SetCursorPos(panelPos + new System.Numerics.Vector2(w, h));
            if (ImGui.Button(settingsId, new System.Numerics.Vector2(_settingsTextW, _panelButtonHeight)))
            {
                PlayClickSound();
                // Opening one menu closes the other, so at most one dropdown is open at a time.
                isSettingsMenuOpen = !isSettingsMenuOpen; isShutdownMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            w += _settingsTextW + buttonGap;

            // Shutdown button - red while a shutdown is scheduled
            ImGui.SetCursorPos(panelPos + new System.Numerics.Vector2(w, h));
            // While a shutdown is scheduled the button turns red and its label carries the live
            // countdown.
            if (isScheduledShutdown)
            {
                ImGui.PushStyleColor(ImGuiCol.Button,        new System.Numerics.Vector4(0.6f, 0.15f, 0.15f, 0.9f));
                ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new System.Numerics.Vector4(0.7f, 0.25f, 0.25f, 1.0f));
                ImGui.PushStyleColor(ImGuiCol.ButtonActive,  new System.Numerics.Vector4(0.5f, 0.10f, 0.10f, 1.0f));
                if (ImGui.Button(shutdownId, new System.Numerics.Vector2(_shutdownTextW, _panelButtonHeight)))
                {
                    PlayClickSound();
                    isShutdownMenuOpen = !isShutdownMenuOpen; isSettingsMenuOpen = false;
                }
                ImGui.PopStyleColor(3);
            }
            else if (ImGui.Button(shutdownId, new System.Numerics.Vector2(_shutdownTextW, _panelButtonHeight)))
            {
                PlayClickSound();
                isShutdownMenuOpen = !isShutdownMenuOpen; isSettingsMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            w += _shutdownTextW + buttonGap;

            ImGui.SetCursorPos(panelPos + new System.Numerics.Vector2(w, h));
            if (ImGui.Button(fullscreenId, new System.Numerics.Vector2(_fullscreenTextW, _panelButtonHeight)))
            {
                PlayClickSound();
                imGuiApp?.ToggleFullscreen();
                SignalFrameWorker();
                Console.WriteLine("[TopPanel] Fullscreen toggled");
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            w += _fullscreenTextW + buttonGap;

            ImGui.SetCursorPos(panelPos + new System.Numerics.Vector2(w, h));
            if (ImGui.Button(exitId, new System.Numerics.Vector2(_exitTextW, _panelButtonHeight)))
            {
                PlayClickSound();
                Console.WriteLine("[ScreenScene] Exit button clicked");
                DisconnectAndHide("user");
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            ImGui.PopStyleColor(3);
            ImGui.PopFont();

            // Dropdown for settings menu
            if (isSettingsMenuOpen)
            {
                float _dropX = panelPos.X;
                float _dropY = panelPos.Y + _panelTotalH + 5f;
                ImGui.SetCursorPos(new System.Numerics.Vector2(_dropX, _dropY));
                DrawSettingsDropdown(uiSnapshot);
            }

            if (isShutdownMenuOpen)
            {
                // Here h equals panelPadding, so the dropdown lines up under the shutdown button.
                // Example: 6 + 50 + 5 = 61 px from the panel's left edge.
                float _dropX = panelPos.X + h + _settingsTextW + buttonGap;
                float _dropY = panelPos.Y + _panelTotalH + 5f;
                ImGui.SetCursorPos(new System.Numerics.Vector2(_dropX, _dropY));
                DrawShutdownDropdown();
            }
        }

        /// <summary>
        /// Draws a 224 px wide card whose height is computed ahead of time, because the background
        /// must be painted before the controls inside it are laid out.
        /// </summary>
        private void DrawSettingsDropdown(DropdownLabels uiSnapshot)
        {
            var origin = ImGui.GetCursorScreenPos();
            ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, 14f));
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new System.Numerics.Vector2(8f, 3f));
            ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new System.Numerics.Vector2(0f, 4f));
            ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 8f);

            float frameHeight = ImGui.GetFrameHeight();
            float buttonHeight = MathF.Max(24f, frameHeight);
            // Counts five buttons, or six when the paste button shows, plus seven checkbox rows
            // and 88 px of spacing. Example: frame height 22 gives button height 24, so 5×24 +
            // 7×22 + 88 = 362.
            float dropdownHeight = MathF.Ceiling((hasClipboardFiles ? 6f : 5f) * buttonHeight + 7f * frameHeight + 12f + 56f + 20f);
            settingsMenuRect = new System.Numerics.Vector4(origin.X, origin.Y, 224f, dropdownHeight);

            // Swallow clicks on the dropdown background
            ImGui.InvisibleButton("##DropdownBackground", new System.Numerics.Vector2(224f, dropdownHeight));
            ImGui.SetItemAllowOverlap();
            ImGui.SetCursorScreenPos(origin);

            ImDrawListPtr drawList = ImGui.GetWindowDrawList();
            var bottomRight = origin + new System.Numerics.Vector2(224f, dropdownHeight);
            // A translucent rectangle offset downward is drawn first, to act as a shadow beneath
            // the card.
            drawList.AddRectFilled(origin + new System.Numerics.Vector2(0f, 6f), bottomRight + new System.Numerics.Vector2(0f, 10f),
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0f, 0f, 0f, 0.22f)), 12f);
            drawList.AddRectFilled(origin, bottomRight,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.035f, 0.04f, 0.05f, 0.94f)), 12f);
            drawList.AddRect(origin, bottomRight,
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.3f)), 12f, ImDrawFlags.None, 1f);

            ImGui.PushStyleColor(ImGuiCol.Button,         new System.Numerics.Vector4(0.07f, 0.08f, 0.1f, 0.95f));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered,  new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.18f));
            ImGui.PushStyleColor(ImGuiCol.ButtonActive,   new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.28f));
            ImGui.PushStyleColor(ImGuiCol.FrameBg,        new System.Numerics.Vector4(0.02f, 0.025f, 0.03f, 0.96f));
            ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.16f));
            ImGui.PushStyleColor(ImGuiCol.FrameBgActive,  new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.24f));
            ImGui.PushStyleColor(ImGuiCol.CheckMark,      new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 1f));
            ImGui.PushStyleColor(ImGuiCol.Text,           new System.Numerics.Vector4(0.9f, 0.93f, 0.96f, 1f));

            var contentStart = origin + new System.Numerics.Vector2(10f, 10f);
            float itemWidth = 204f;
            ImGui.SetCursorScreenPos(contentStart);
            ImGui.BeginGroup();

            // Quality, frame rate and transport submenus
            qualityButtonPos = ImGui.GetCursorScreenPos();
            // The quality, frame rate and transport submenus are mutually exclusive; opening one
            // closes the other two.
            if (ImGui.Button(uiSnapshot.QualityMenuLabel, new System.Numerics.Vector2(itemWidth, buttonHeight)))
            {
                PlayClickSound();
                isQualityMenuOpen = !isQualityMenuOpen;
                fpsPopupOpen = false;
                isTransportMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            frameRateButtonPos = ImGui.GetCursorScreenPos();
            if (ImGui.Button(uiSnapshot.FrameRateMenuLabel, new System.Numerics.Vector2(itemWidth, buttonHeight)))
            {
                PlayClickSound();
                fpsPopupOpen = !fpsPopupOpen;
                isQualityMenuOpen = false;
                isTransportMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            transportButtonPos = ImGui.GetCursorScreenPos();
            if (ImGui.Button(uiSnapshot.TransportMenuLabel, new System.Numerics.Vector2(itemWidth, buttonHeight)))
            {
                PlayClickSound();
                isTransportMenuOpen = !isTransportMenuOpen;
                isQualityMenuOpen = false;
                fpsPopupOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            ImGui.Dummy(new System.Numerics.Vector2(0f, 4f));
            var separatorPos = ImGui.GetCursorScreenPos();
            drawList.AddLine(separatorPos, separatorPos + new System.Numerics.Vector2(itemWidth, 0f),
                ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(0.965f, 0.718f, 0.235f, 0.2f)), 1f);
            ImGui.Dummy(new System.Numerics.Vector2(0f, 4f));

            if (ImGui.Checkbox("통계 표시", ref showStats))
            {
                SaveSettings();
            }

            // Checkboxes need a ref, so a local copy is used and side effects run only when the
            // box actually changed.
            bool accelValue = graphicsAccel;
            if (ImGui.Checkbox("그래픽 가속", ref accelValue))
            {
                graphicsAccel = accelValue;
                remoteRuntime?.SetHardwareAcceleration(accelValue);
                SaveSettings();
            }

            bool cursorValue = showCursor;
            if (ImGui.Checkbox("커서 표시", ref cursorValue))
            {
                showCursor = cursorValue;
                remoteRuntime?.SetCursorStreamingEnabled(showCursor);
                // The screen is refreshed after the cursor streaming change is applied to the
                // runtime.
                RefreshScreenAsync(true);
                SaveSettings();
            }

            bool audioValue = soundEnabled;
            if (ImGui.Checkbox("소리", ref audioValue))
            {
                soundEnabled = audioValue;
                SetSoundEnabledAsync(soundEnabled);
                SaveSettings();
            }

            bool confineValue = confineMouse;
            if (ImGui.Checkbox("마우스 가두기", ref confineValue))
            {
                confineMouse = confineValue;
                UpdateMouseConfine();
                SaveSettings();
            }

            bool fpsMouseValue = fpsMouseMode;
            if (ImGui.Checkbox("FPS 마우스 사용", ref fpsMouseValue))
            {
                SetFpsMouseMode(fpsMouseValue);
                SaveSettings();
            }
            if (ImGui.IsItemHovered())
            {
                ImGui.SetTooltip("Ctrl+Shift+F10으로 FPS 마우스를 전환합니다. 끄면 설정 메뉴가 열립니다.");
            }

            bool topmostValue = alwaysOnTop;
            // Applied twice, once as the stored setting and once to the remote window's topmost
            // state.
            if (ImGui.Checkbox("항상 위에 표시", ref topmostValue))
            {
                alwaysOnTop = topmostValue;
                imGuiApp?.SetAlwaysOnTopSetting(alwaysOnTop);
                imGuiApp?.SetRemoteTopmost(alwaysOnTop);
                SaveSettings();
            }

            ImGui.Dummy(new System.Numerics.Vector2(0f, 4f));

            // Running it closes every menu level, because the action moves focus to the remote
            // task manager.
            if (ImGui.Button("작업관리자 실행", new System.Numerics.Vector2(itemWidth, buttonHeight)))
            {
                PlayClickSound();
                TriggerRemoteTaskManagerShortcut();
                isSettingsMenuOpen = false;
                isQualityMenuOpen = false;
                fpsPopupOpen = false;
                isTransportMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            // Shown only when clipboard files exist, with the file count in the label; the ##
            // suffix keeps the widget ID stable while the count changes.
            if (hasClipboardFiles)
            {
                if (ImGui.Button($"원격 파일 붙여넣기 ({clipboardFileNames.Count}개)##PasteFiles", new System.Numerics.Vector2(itemWidth, buttonHeight)))
                {
                    PlayClickSound();
                    RequestPaste();
                    isSettingsMenuOpen = false;
                    isQualityMenuOpen = false;
                    fpsPopupOpen = false;
                    isTransportMenuOpen = false;
                }
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
                    ImGui.SetTooltip("원격 PC에서 복사한 파일을 탐색기에 열려 있는 폴더에 저장합니다.");
                }
            }

            if (ImGui.Button("닫기", new System.Numerics.Vector2(itemWidth, buttonHeight)))
            {
                PlayClickSound();
                isSettingsMenuOpen = false;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            ImGui.EndGroup();
            // Pops the eight colours, three style variables and the font pushed above, before any
            // submenu is drawn, so submenus use their own styling.
            ImGui.PopStyleColor(8);
            ImGui.PopStyleVar(3);
            ImGui.PopFont();

            if (isQualityMenuOpen)
            {
                DrawQualityDropdown(qualityButtonPos + new System.Numerics.Vector2(itemWidth, 0f));
            }

            if (fpsPopupOpen)
            {
                DrawFpsDropdown(frameRateButtonPos + new System.Numerics.Vector2(itemWidth, 0f));
            }

            if (isTransportMenuOpen)
            {
                DrawProtocolDropdown(transportButtonPos + new System.Numerics.Vector2(itemWidth, 0f));
            }
        }

        // Format the remaining time until the scheduled shutdown
        private string FormatShutdownCountdown()
        {
            // Returns empty when nothing is scheduled and "0:00" once the deadline has passed.
            // Examples: 1 h 5 min 3 s left gives "1:05:03", and 4 min 7 s gives "4:07".
            if (!isScheduledShutdown)
                return "";

            var timeRemaining = scheduledDisconnectAtUtc - DateTime.UtcNow;
            if (timeRemaining.TotalSeconds <= 0)
                return "0:00";

            if (timeRemaining.TotalHours >= 1)
                return $"{(int)timeRemaining.TotalHours}:{timeRemaining.Minutes:D2}:{timeRemaining.Seconds:D2}";
            else
                return $"{(int)timeRemaining.TotalMinutes}:{timeRemaining.Seconds:D2}";
        }

        // Schedule shutdown after specified minutes
        private void ScheduleShutdown(int minutes)
        {
            // Only forwards the minutes; the call is not awaited, so its outcome is not seen here.
            SendScheduledDisconnectAsync(minutes);
        }
    }
}
