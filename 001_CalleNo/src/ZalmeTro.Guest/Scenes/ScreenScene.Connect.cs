/*
 * Fetches admin session actions for a session token, runs a time-boxed auto-reconnect loop, and
 * performs first-time setup and connection for the remote screen scene.
 * RequestAdminSessionActionsAsync posts the token and turns the JSON reply into an
 * AdminSessionActionSnapshot, returning null on any handled failure. TryAutoReconnectLoopAsync and
 * InitializeAndConnectAsync share the scene's connection flags (isConnected, disconnecting,
 * isAutoReconnecting, isWaitingForVideo) and recoveryStatusText. A generation number lets a newer
 * reconnect loop supersede an older one. InitializeAndConnectAsync wires event handlers and
 * initializes the runtime before any connect attempt, then either finishes the connected setup or
 * tears the session down and sends the user home.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using ImGuiNET;
using Vortice.Direct3D11;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;
using ZalmeTro.FileTransfer;
using ZalmeTro.Guest.Network;
using CalleNo;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene : IScene
{
    /// <summary>
    /// Returns null instead of throwing when the HTTP status is not a success, the body is not a
    /// JSON object, or no serverEpoch is found; only the four exception types in the filter are
    /// absorbed, and any other exception reaches the caller.
    /// </summary>
    private static async Task<AdminSessionActionSnapshot?> RequestAdminSessionActionsAsync(string sessionToken)
    {
        try
        {
            // The anonymous object keeps its member name, so the body is a JSON object with a
            // single sessionToken field.
            var payload = new
            {
                sessionToken = sessionToken
            };

            var json = JsonSerializer.Serialize(payload);

            using var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );

            // ConfigureAwait(false) lets the continuation resume off the caller's context, so
            // nothing after this point may touch UI-affine state.
            using var response = await statusHttpClient.PostAsync(
                ZalmeTro.Guest.Config.AppConstants.SessionAdminActionsUrl,
                content
            ).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return null;

            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The document is disposed at the end of this scope, so every value is read out into
            // the snapshot before the method returns.
            using var doc = JsonDocument.Parse(body);

            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // serverEpoch is the only required field; the notice, timer and deadline values may
            // each be null in the snapshot.
            long? serverEpoch = GetPositiveInt64Property(root, "serverEpoch");
            if (!serverEpoch.HasValue)
                return null;

            // shouldDisconnect counts only when the property exists and is the JSON literal true;
            // a string "true", a number or a missing field all give false.
            return new AdminSessionActionSnapshot(
                serverEpoch.Value,
                GetStringProperty(root, "noticeId"),
                GetStringProperty(root, "noticeMessage"),
                GetStringProperty(root, "timerId"),
                GetStringProperty(root, "timerMessage"),
                GetPositiveInt64Property(root, "deadlineEpoch"),
                root.TryGetProperty("shouldDisconnect", out var shouldDisconnectElement)
                    && shouldDisconnectElement.ValueKind == JsonValueKind.True
            );
        }
        catch (Exception ex) when (
            ex is HttpRequestException ||
            ex is OperationCanceledException ||
            ex is JsonException ||
            ex is InvalidOperationException)
        {
            // JsonDocument.Parse throws JsonException on a malformed body, which lands here and
            // becomes null like the other failures.
            return null;
        }
    }

    // 自動再接続トリガー
    // Trigger auto reconnect
    private async Task TryAutoReconnectLoopAsync(int generation)
    {
        // Runs only on a live connection that is not already being torn down or reconnected.
        if (!isConnected || disconnecting || isAutoReconnecting)
            return;

        // A non-blank terminal reason means the remote side ended the session, so the scene
        // disconnects with that reason instead of retrying.
        string? terminalDisconnectReason = remoteRuntime?.TerminalDisconnectReason;
        if (!string.IsNullOrWhiteSpace(terminalDisconnectReason))
        {
            Log.Info($"[ScreenScene] Auto-reconnect suppressed because terminal disconnect was signaled ({terminalDisconnectReason})");
            isWaitingForVideo = false;
            isStatusTransient = false;
            DisconnectAndHide(terminalDisconnectReason);
            return;
        }

        // When the scheduled shutdown is already due or pending, reconnecting is pointless, so the
        // session ends with the "scheduled" reason.
        if (isScheduledShutdownPending || IsScheduledShutdownDue())
        {
            Log.Info("[ScreenScene] Auto-reconnect skipped because scheduled shutdown is due");
            DisconnectAndHide("scheduled");
            return;
        }

        // When shutdown is imminent, no reconnect is attempted; the loop polls every 200 ms until
        // shutdown is due or something else disconnects.
        if (IsScheduledShutdownImminent())
        {
            Log.Info("[ScreenScene] Auto-reconnect suppressed because scheduled shutdown is imminent");
            isWaitingForVideo = false;
            isStatusTransient = false;

            while (!disconnecting &&
                   isConnected &&
                   !IsScheduledShutdownDue())
            {
                await Task.Delay(200);
            }

            // Disconnect only if no other path has already begun teardown while this method was
            // polling.
            if (!disconnecting && isConnected)
                DisconnectAndHide("scheduled");
            return;
        }

        // isAutoReconnecting stays set for the whole retry loop and is cleared in the finally
        // block, including on a successful reconnect.
        isAutoReconnecting = true;
        isWaitingForVideo = true;
        recoveryStatusText = "Reconnecting";
        isStatusTransient = false;

        var startedAt = DateTime.UtcNow;
        // The deadline is fixed once, so all attempts share one window; for example, with a 30 s
        // window, an attempt starting at 28 s gets at most 2 s.
        var deadline = startedAt.Add(AutoReconnectWindow);
        int attempts = 0;

        Log.Info($"[ScreenScene] Attempting TCP auto-reconnect ({AutoReconnectWindow.TotalSeconds:0}s window)...");

        try
        {
            // A bump of autoReconnectGeneration makes this loop exit, so an older loop stops once
            // a newer one starts.
            while (!disconnecting && isConnected && generation == autoReconnectGeneration)
            {
                // The terminal reason and shutdown state are checked again on every iteration
                // because either can change while retries are in progress.
                terminalDisconnectReason = remoteRuntime?.TerminalDisconnectReason;
                if (!string.IsNullOrWhiteSpace(terminalDisconnectReason))
                {
                    Log.Info($"[ScreenScene] Auto-reconnect suppressed during retry loop because terminal disconnect was signaled ({terminalDisconnectReason})");
                    isWaitingForVideo = false;
                    isStatusTransient = false;
                    DisconnectAndHide(terminalDisconnectReason);
                    return;
                }

                if (isScheduledShutdownPending || IsScheduledShutdownDue())
                {
                    Log.Info("[ScreenScene] Auto-reconnect aborted because scheduled shutdown became due");
                    DisconnectAndHide("scheduled");
                    return;
                }

                if (IsScheduledShutdownImminent())
                {
                    Log.Info("[ScreenScene] Auto-reconnect suppressed because scheduled shutdown is imminent");
                    isWaitingForVideo = false;
                    isStatusTransient = false;

                    while (!disconnecting &&
                           isConnected &&
                           !IsScheduledShutdownDue())
                    {
                        await Task.Delay(200);
                    }

                    if (!disconnecting && isConnected)
                        DisconnectAndHide("scheduled");
                    return;
                }

                // The remaining time is checked before the delay so that no wait starts after the
                // window has closed.
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    Log.Warning("[ScreenScene] Auto-reconnect window exhausted before next attempt");
                    break;
                }

                // attempts is 1 on the first call, so RetryDelayFor receives 1-based attempt
                // numbers.
                attempts++;
                int delayMs = RetryDelayFor(attempts);
                if (delayMs > 0)
                {
                    // The wait is capped at the remaining window and is at least 1 ms; a 2000 ms
                    // delay with 750.4 ms left waits 750 ms, and 0.3 ms left casts to 0 and
                    // becomes 1.
                    int waitMs = Math.Min(delayMs, Math.Max(1, (int)remaining.TotalMilliseconds));
                    await Task.Delay(waitMs);
                }

                // State may change during the delay; this path returns without calling
                // DisconnectAndHide, leaving teardown to whoever changed it.
                if (disconnecting || !isConnected || generation != autoReconnectGeneration)
                {
                    Log.Info("[ScreenScene] Auto-reconnect skipped because disconnect already started");
                    return;
                }

                // The remaining time is recomputed because the delay used up part of the window.
                remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    Log.Warning("[ScreenScene] Auto-reconnect window exhausted after retry delay");
                    break;
                }

                // The per-attempt timeout comes from ClampAttemptTimeout over what is left of the
                // window; a non-positive result ends the loop.
                var attemptTimeout = ClampAttemptTimeout(remaining);
                if (attemptTimeout <= TimeSpan.Zero)
                {
                    Log.Warning("[ScreenScene] Auto-reconnect window exhausted before connect attempt");
                    break;
                }

                Log.Info($"[ScreenScene] Auto-reconnect attempt {attempts} (timeout={attemptTimeout.TotalSeconds:0.0}s, remaining={remaining.TotalSeconds:0.0}s)");

                try
                {
                    // True returns at once; false or a thrown exception falls through to the next
                    // iteration.
                    bool connected = await TryReconnectAsync(
                        generation,
                        attemptTimeout);
                    if (connected)
                    {
                        Log.Info("[ScreenScene] Auto-reconnect successful, resuming stream");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from a single attempt are logged and retried; only exceptions
                    // from outside the attempt reach the outer catch.
                    Log.Warning($"[ScreenScene] Auto-reconnect attempt {attempts} failed: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"[ScreenScene] Auto-reconnect failed: {ex.Message}");
        }
        finally
        {
            isAutoReconnecting = false;
        }

        // A superseded loop leaves teardown to the newer generation.
        if (generation != autoReconnectGeneration)
            return;

        isWaitingForVideo = false;
        isStatusTransient = false;
        // This is reached after the window runs out or the loop ends; a terminal reason from the
        // runtime is preferred over the generic "remote_closed".
        DisconnectAndHide(remoteRuntime?.TerminalDisconnectReason ?? "remote_closed");
    }
    
    private async Task InitializeAndConnectAsync() {
        // The frame worker, keyboard interceptor and mouse hook start before the null check below,
        // so they are set up even when remoteRuntime is null.
        StartFrameWorker();
        SignalFrameWorker();
        remoteRuntime?.StartSystemKeyboardInterceptor(IsInterceptingKeyboard);
        imGuiApp?.InstallFpsMouseHotkeyHook();
        Console.WriteLine("[ScreenScene] System keyboard interceptor registered");
        UpdateMouseConfine();
        UpdateFpsMouseState();

        try
        {
            // A null runtime only logs and returns; no cleanup, notification or navigation happens
            // on this path.
            if (remoteRuntime == null)
            {
                Log.Error("[ScreenScene] Pipeline is null!");
                return;
            }

            // Handlers are attached before Initialize and ConnectAsync so that events raised
            // during connection are not missed.
            remoteRuntime.OnStatsUpdated += OnRenderingStats;
            remoteRuntime.OnDetailedStats += OnDetailedStats;
            remoteRuntime.OnServerInfoReceived += ApplyServerInfo;
            remoteRuntime.OnSessionRuntimeStatusReceived += UpdateSessionStatus;
            remoteRuntime.OnPlannedDisconnectStateChanged += ApplyPlannedDisconnectState;
            remoteRuntime.OnCursorPositionReceived += OnRemoteCursorMoved;
            remoteRuntime.OnClipboardFileNotification += SetClipboardFiles;
            remoteRuntime.OnClipboardPasteComplete += OnPasteCompleted;
            remoteRuntime.OnDisconnected += OnRemoteConnectionClosed;
            remoteRuntime.OnGraphicsDeviceRecoveryRequested += RequestGraphicsRecovery;
            remoteRuntime.OnError += RecordPipelineError;

            // The file-transfer session comes from the runtime, and its progress, completion and
            // error handlers are attached right after it is created.
            fileTransferSession = remoteRuntime.CreateFileTransferSession();
            remoteRuntime.OnControlConnectionChanged += SetControlConnection;
            fileTransferSession.OnProgressUpdate += OnFileTransferProgress;
            fileTransferSession.OnTransferComplete += OnFileTransferComplete;
            fileTransferSession.OnTransferError += OnFileTransferError;

            if (imGuiApp != null)
            {
                imGuiApp.OnFullscreenChanged += NotifyFullscreenTransition;
                imGuiApp.OnClientSizeChanged += NotifyClientSizeChanged;
                imGuiApp.OnWindowMinimizedChanged += HandleWindowMinimizedChanged;
                imGuiApp.OnWindowFocusChanged += HandleWindowFocusChanged;
                imGuiApp.OnRawMouseDeltaReceived += SendRelativeMouseMove;
                imGuiApp.OnResizeLoopActiveChanged += SetResizeLoopActive;
                // These two are plain assignments, so they replace any earlier delegate rather
                // than adding to it.
                imGuiApp.OnRenderLoopMetrics = ReportRenderMetrics;
                imGuiApp.OnPostPresent = OnFramePresented;
            }

            // With a device, the render lock is handed to the runtime before Initialize, and video
            // resources are rebuilt afterwards; without one, Initialize receives null and no video
            // resources are created.
            if (imGuiApp?.Device != null)
            {
                remoteRuntime.InitializeCursorSync(
                    imGuiApp.WindowHandle,
                    ImGuiApp.SetCurrentCursor,
                    ImGuiApp.ClearCurrentCursorOverride);
                remoteRuntime.SetCursorStreamingEnabled(showCursor);
                remoteRuntime.GraphicsSynchronizationRoot = imGuiApp.RenderDeviceLock;

                // A false result is turned into an exception so that the outer catch resets
                // session state and shows the failure.
                if (!remoteRuntime.Initialize(imGuiApp.Device))
                    throw new Exception("Pipeline initialization failed");

                RecreateVideoResources();
            }
            else
            {
                remoteRuntime.InitializeCursorSync(
                    imGuiApp?.WindowHandle ?? IntPtr.Zero,
                    ImGuiApp.SetCurrentCursor,
                    ImGuiApp.ClearCurrentCursorOverride);
                remoteRuntime.SetCursorStreamingEnabled(showCursor);
                if (!remoteRuntime.Initialize((ID3D11Device)null))
                    throw new Exception("Pipeline initialization failed");
            }

            // Input capture falls back to a zero handle when there is no window, matching the
            // cursor-sync fallback above.
            remoteRuntime.SetupInputCapture(imGuiApp?.WindowHandle ?? IntPtr.Zero);
            
            // 初期プロトコル設定
            // Set initial video protocol
            remoteRuntime.SetVideoProtocol(protocol);
            Console.WriteLine($"[ScreenScene] Initial protocol set to: {protocol}");

            // 自動接続開始
            // Start auto connect
            if (!string.IsNullOrEmpty(hostAddress) && hostPort > 0)
            {
                // Candidates are tried in order and the first success wins; for example, with
                // three candidates where the first throws and the second returns true, the status
                // shows 2/3 and the third is never tried.
                var connectCandidates = BuildConnectionCandidates();
                // The screen info is built once and reused for every candidate.
                var screenSizeForConnect = BuildScreenInfo(true, false, false, out _);
                var resolvedTargetIp = (string?)null;
                for (int connectAttempt = 0; connectAttempt < connectCandidates.Count; connectAttempt++)
                {
                    var candidateIp = connectCandidates[connectAttempt];
                    try
                    {
                        recoveryStatusText = connectCandidates.Count > 1
                            ? $"게이트웨이 연결 시도 중 ({connectAttempt + 1}/{connectCandidates.Count})"
                            : "게이트웨이 연결 중";
                        Console.WriteLine($"[ScreenScene] Attempting connect to {candidateIp}:{hostPort} (candidate {connectAttempt + 1}/{connectCandidates.Count})");

                        if (await remoteRuntime.ConnectAsync(
                                candidateIp,
                                hostPort,
                                activeSessionToken,
                                pcSessionId,
                                leaseId,
                                leaseExpiresAt,
                                deviceEpoch,
                                guestProducerVersion,
                                guestCapabilityDeviceEpoch,
                                guestCapabilityStructuredDecision,
                                true,
                                gatewayManager?.UniqueId ?? 0,
                                0,
                                "connect",
                                screenSizeForConnect)) {
                                resolvedTargetIp = candidateIp;
                                break;
                            }
                    }
                    catch (Exception attemptEx)
                    {
                        Console.WriteLine($"[ScreenScene] Connect attempt failed ({candidateIp}:{hostPort}): {attemptEx.Message}");
                    }
                }

                // A null or empty resolvedTargetIp means every candidate failed or threw.
                if (!string.IsNullOrEmpty(resolvedTargetIp))
                {
                    // hostAddress is updated to the candidate that actually connected when it
                    // differs, ignoring case.
                    if (!string.Equals(hostAddress, resolvedTargetIp, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"[ScreenScene] Fallback IP connected: {hostAddress} -> {resolvedTargetIp}");
                        hostAddress = resolvedTargetIp;
                    }
                    Console.WriteLine($"Connection success {hostAddress}:{hostPort}");
                    // isConnected becomes true only after a successful ConnectAsync; the outer
                    // catch reads it to decide whether startup cleanup is still needed.
                    isConnected = true;
                    isInterceptingKeyboard = true;
                    remoteRuntime?.SetSystemKeyboardInterceptorEnabled(true);
                    imGuiApp?.SetRemoteTopmost(true);

                    // These per-session flags are reset so that state left from an earlier session
                    // does not affect this one.
                    isTimeExpiryHandled = false;
                    isScheduledShutdownPending = false;
                    Program.SetLastActiveSessionToken(activeSessionToken);
                    gatewayManager?.SetActiveRemoteSession(connectedUniqueId,
                                                           activeSessionToken,
                                                           pcSessionId,
                                                           leaseId,
                                                           leaseExpiresAt);
                    MarkSessionLogReady();

                    Program.NotifyRemoteConnected(
                        loginId,
                        serverName,
                        pcNumber,
                        remainingMinutes);
                    
                    // connectedTime and remainingTimeUpdatedUtc share one timestamp, and
                    // lastTitleUpdate is set to DateTime.MinValue so any elapsed-time check
                    // against it is immediately large.
                    connectedTime = DateTime.UtcNow;
                    remainingTimeUpdatedUtc = connectedTime;
                    lastTitleUpdate = DateTime.MinValue;
                    // Window changes are queued through ExecuteOnMainThread rather than run on
                    // this async continuation.
                    imGuiApp?.ExecuteOnMainThread(ShowSessionWindow);

                    SoundManager.PlayConnected();

                    BroadcastConnectedEvent();
                    recoveryStatusText = "호스트 화면을 기다리는 중";
                    recoveryStartTime = DateTime.UtcNow;
                    // The remaining-time display is scheduled only when a session token exists.
                    if (!string.IsNullOrEmpty(activeSessionToken))
                    {
                        imGuiApp?.ExecuteOnMainThread(ShowRemainingTime);
                    }

                    await RefreshScreenAsync();
                }
                else
                {
                    // On failure, startup resources are cleaned up first, then the session state
                    // is cleared while the web-session login id is kept.
                    await CleanupStartupFailureAsync();

                    Log.Warning("연결 실패");

                    isConnected = false;
                    isWaitingForVideo = false;
                    Program.NotifyRemoteDisconnected("connect_failed", remainingMinutes);
                    Program.ResetRemoteSessionState(
                        clearActiveSessionToken: true,
                        preserveLoginIdForWebSession: true,
                        reason: "screen_connect_failed");
                    // Dev debug mode stays on this screen, but the notification below is shown in
                    // both modes.
                    if (!Program.IsDevDebugMode)
                    {
                        imGuiApp?.ExecuteOnMainThread(ReturnToHome);
                    }
                    ShowNotification(
                        "연결 실패",
                        "선택한 PC에 연결하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                        ReturnToHomeFromPopup,
                        false);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception after isConnected was set, for example from RefreshScreenAsync, skips
            // CleanupStartupFailureAsync but still resets the scene to disconnected.
            if (!isConnected)
            {
                await CleanupStartupFailureAsync();
            }

            Log.Error($"Initialization error: {ex.Message}");

            isConnected = false;
            isWaitingForVideo = false;
            Program.NotifyRemoteDisconnected("init_failed", remainingMinutes);
            Program.ResetRemoteSessionState(
                clearActiveSessionToken: true,
                preserveLoginIdForWebSession: true,
                reason: "screen_init_failed");
            if (!Program.IsDevDebugMode)
            {
                imGuiApp?.ExecuteOnMainThread(ReturnToHomeFromError);
            }
            // The raw exception message is shown to the user as the notification body.
            ShowNotification(
                "초기화 실패",
                ex.Message,
                ReturnToHomeFromInitFailureNotice,
                false);
        }
    }
}
