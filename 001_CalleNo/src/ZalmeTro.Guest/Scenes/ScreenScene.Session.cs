using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.FileTransfer;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.UI;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Session lifecycle of ScreenScene: start/end, auto-reconnect, session time and admin actions,
/// resize and graphics-device recovery, file transfer progress, window title and the status panel rows.
/// </summary>
public partial class ScreenScene
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon, int cxWidth, int cyWidth, int istepIfAniCur, nint hbrFlickerFreeDraw, int diFlags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    // ---- Session end ----

    private void SetDisconnectReason(string reason)
    {
        disconnectReason = reason;
        remoteRuntime?.SetDisconnectReason(reason);
    }

    private void InvalidateAutoReconnect(string reason)
    {
        int generation = Interlocked.Increment(ref autoReconnectGeneration);
        Log.Info($"[ScreenScene] Auto-reconnect invalidated (reason={reason}, generation={generation})");
    }

    /// <summary>
    /// Ends the session: records the reason, stops auto-reconnect and input capture, tells Program and
    /// the web bridge, hides the window to the tray (outside dev mode) and stops the remote screen.
    /// </summary>
    private void DisconnectAndHide(string reason)
    {
        if (disconnecting)
        {
            return;
        }

        disconnecting = true;
        Log.Info($"[ScreenScene] Ending remote session (reason={reason})");
        SetDisconnectReason(reason);
        InvalidateAutoReconnect("disconnect:" + reason);
        CalleNo.Program.NotifyRemoteDisconnected(reason, remainingMinutes);
        BroadcastDisconnectedEvent();
        SoundManager.PlayDisconnected();

        imGuiApp?.ExecuteOnMainThread(() =>
        {
            isWaitingForVideo = false;
            act = false;
            UpdateFpsMouseState();
            ReleaseAllMouseButtons();
            remoteRuntime?.SetSystemKeyboardInterceptorEnabled(false);
            imGuiApp.SetMouseConfine(false);
            if (!CalleNo.Program.IsDevDebugMode)
            {
                imGuiApp.HideWindowToTray();
            }

            if (isConnected)
            {
                _ = StopRemoteSessionAsync();
            }
            else
            {
                ReturnToHome();
            }
        });
    }

    private async Task DisconnectAsync(bool delayBefore = true)
    {
        if (delayBefore)
        {
            await Task.Delay(1000);
        }

        var runtime = remoteRuntime;
        if (runtime == null)
        {
            return;
        }

        runtime.SetDisconnectReason(disconnectReason);
        await Task.Run(runtime.Disconnect);
    }

    private void HandleConnectFailure()
    {
        DisconnectAndHide("connect_failed");
    }

    private void ReturnToHome()
    {
        Console.WriteLine("[ScreenScene] Returning to home scene");
        SafeCall("return to home", () => sceneManager?.SwitchTo(SceneFactory.CreateHome(sceneManager, imGuiApp, null)));
    }

    private void ReturnToHomeFromPopup()
    {
        Console.WriteLine("[ScreenScene] Connection failure notice confirmed");
        ReturnToHome();
    }

    private void ReturnToHomeFromError()
    {
        Log.Warning("[ScreenScene] Remote screen initialization failed, leaving the session");
        ReturnToHome();
    }

    private void ReturnToHomeFromInitFailureNotice()
    {
        Console.WriteLine("[ScreenScene] Initialization failure notice confirmed");
        ReturnToHome();
    }

    private void SafeCall(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Warning($"[ScreenScene] {operation} failed: {ex.Message}");
        }
    }

    private void BroadcastConnectedEvent()
    {
        var server = CalleNo.Program.WebSocketServer;
        if (server == null)
        {
            return;
        }

        _ = server.BroadcastAsync("connected", new WebBridgeConnectedEventData
        {
            LoginNum = pcNumber,
            UniqueId = connectedUniqueId,
            ServerName = serverName,
            Timestamp = DateTime.Now
        });
    }

    private void BroadcastDisconnectedEvent()
    {
        var server = CalleNo.Program.WebSocketServer;
        if (server == null)
        {
            return;
        }

        _ = server.BroadcastAsync("disconnected", new WebBridgeDisconnectedEventData
        {
            Timestamp = DateTime.Now,
            Message = disconnectReason
        });
    }

    /// <summary>Ends the session on request of the web bridge.</summary>
    public void Disconnect()
    {
        DisconnectAndHide("web_disconnect");
    }

    // ---- Auto-reconnect ----

    /// <summary>
    /// One reconnect attempt of the given generation, bounded by attemptTimeout.
    /// </summary>
    private async Task<bool> TryReconnectAsync(int generation, TimeSpan attemptTimeout)
    {
        var runtime = remoteRuntime;
        if (runtime == null || disconnecting || string.IsNullOrEmpty(hostAddress) || hostPort <= 0)
        {
            return false;
        }

        var screenInfo = BuildScreenInfo(true, false, false, out _);
        Task<bool> connectTask = runtime.ConnectAsync(
            hostAddress,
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
            generation,
            "auto_reconnect",
            screenInfo);

        if (await Task.WhenAny(connectTask, Task.Delay(attemptTimeout)) != connectTask)
        {
            Log.Warning($"[ScreenScene] Reconnect attempt timed out after {attemptTimeout.TotalSeconds:0.0}s");
            _ = connectTask.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }

        if (!await connectTask || generation != autoReconnectGeneration || disconnecting)
        {
            return false;
        }

        lastFrameReceivedUtc = DateTime.UtcNow;
        recoveryStatusText = "호스트 화면을 기다리는 중";
        return true;
    }

    // ---- Session time, scheduled shutdown and admin actions ----

    private bool IsScheduledShutdownDue()
    {
        DateTime now = DateTime.UtcNow;
        if (isScheduledShutdown && scheduledDisconnectAtUtc != DateTime.MinValue && now >= scheduledDisconnectAtUtc)
        {
            return true;
        }

        return scheduledDeadline.HasValue && SecondsUntil(scheduledDeadline.Value, now) <= 0;
    }

    /// <summary>
    /// True when the session ends within the auto-reconnect window, so reconnecting is pointless.
    /// </summary>
    private bool IsScheduledShutdownImminent()
    {
        DateTime now = DateTime.UtcNow;
        if (isScheduledShutdown && scheduledDisconnectAtUtc != DateTime.MinValue && scheduledDisconnectAtUtc - now <= AutoReconnectWindow)
        {
            return true;
        }

        return scheduledDeadline.HasValue && SecondsUntil(scheduledDeadline.Value, now) <= AutoReconnectWindow.TotalSeconds;
    }

    private int GetCurrentRemainingMinutes()
    {
        int elapsedMinutes = (int)Math.Max(0, (DateTime.UtcNow - remainingTimeUpdatedUtc).TotalMinutes);
        return Math.Max(0, remainingMinutes - elapsedMinutes);
    }

    private string DescribeRemainingTime()
    {
        int minutes = GetCurrentRemainingMinutes();
        return minutes >= 60 ? $"{minutes / 60}시간 {minutes % 60}분" : $"{minutes}분";
    }

    private void ShowRemainingTime()
    {
        if (GetCurrentRemainingMinutes() <= 0)
        {
            return;
        }

        QueueToast("남은 이용 시간: " + DescribeRemainingTime(), 4f);
        RefreshWindowTitle(true);
    }

    private void HandleRemainingTimeExhausted()
    {
        Log.Warning("[ScreenScene] Remaining time exhausted; the host ends the session");
        RefreshWindowTitle(true);
        QueueToast("이용 시간이 모두 소진되었습니다.\n잠시 후 원격 접속이 종료됩니다.", 5f);
    }

    private void ShowHostCannotBeChanged()
    {
        QueueToast("호스트가 예약 종료 변경을 받아들이지 않았습니다.\n잠시 후 다시 시도해 주세요.", 4f);
    }

    /// <summary>
    /// Polls the admin session actions (notices, admin timer, forced disconnect) and applies them.
    /// Returns true when the session was ended and the frame must not be drawn.
    /// </summary>
    private bool EvaluateSessionPolicy()
    {
        if (!isConnected || disconnecting || string.IsNullOrEmpty(activeSessionToken))
        {
            return false;
        }

        double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        var pending = sessionPolicyTask;
        if (pending != null && pending.IsCompleted)
        {
            sessionPolicyTask = null;
            AdminSessionActionSnapshot? snapshot = pending.IsCompletedSuccessfully ? pending.Result : null;
            if (snapshot != null)
            {
                string? notice = sessionPolicy.ProcessSnapshot(snapshot, now);
                if (notice != null)
                {
                    QueueToast(notice, 8f);
                }

                if (sessionPolicy.ShouldDisconnect)
                {
                    Log.Info("[ScreenScene] Admin session action requested disconnect");
                    DisconnectAndHide("admin_disconnect");
                    return true;
                }
            }
        }

        string? countdown = sessionPolicy.BuildCountdownMessage(now);
        if (countdown != null)
        {
            QueueToast(countdown, 5f);
        }

        if (sessionPolicyTask == null && DateTime.UtcNow - sessionPolicyPolledUtc >= SessionPolicyPollInterval)
        {
            sessionPolicyPolledUtc = DateTime.UtcNow;
            sessionPolicyTask = RequestAdminSessionActionsAsync(activeSessionToken);
        }

        return false;
    }

    private static long? GetPositiveInt64Property(JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out long result) &&
            result > 0)
        {
            return result;
        }

        return null;
    }

    private static string? GetStringProperty(JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        return null;
    }

    private void RefreshWindowTitle(bool force)
    {
        if (imGuiApp == null)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        if (!force && (now - lastTitleUpdate).TotalSeconds < 1.0)
        {
            return;
        }

        lastTitleUpdate = now;
        string title = ObneFen.Client.Runtime.ProductConfiguration.ProductName;
        if (!string.IsNullOrEmpty(clientLabel))
        {
            title += " - " + clientLabel;
        }

        if (isConnected && !string.IsNullOrEmpty(activeSessionToken))
        {
            title += " | 남은 시간 " + DescribeRemainingTime();
        }

        if (fpsMouseActive)
        {
            title += " | FPS 마우스 (Ctrl+Shift+F10)";
        }

        imGuiApp.SetWindowTitle(title);
    }

    /// <summary>Brings the session window up once the host accepted the connection.</summary>
    private void ShowSessionWindow()
    {
        imGuiApp?.ShowWindowFromTray();
        imGuiApp?.RequestRender();
    }

    // ---- Host ServerInfo ----

    private async Task RunRemoteSessionAsync(ZalmeTro.Network.Protocol.ServerInfo info, RemoteSessionRunOptions options)
    {
        ScreenInfo preview = options.InitialScreenInfoPreview;
        Log.Info($"[ScreenScene] {options.ConnectedLogPrefix} {info} (requested {preview._pic_width}x{preview._pic_height})");

        await UpdateServerInfoAsync(info);
        var runtime = remoteRuntime;
        if (runtime is null || disconnecting)
        {
            return;
        }

        try
        {
            if (options.ResumeReceiveReadyNotificationsAfterStart)
            {
                await runtime.SendGenerationReadyAsync();
            }

            if (options.StartRemoteAudioAfterClientReady)
            {
                runtime.SetAudioEnabled(soundEnabled);
            }

            if (options.StartClipboardInitialDownloadFromGuestThread)
            {
                // No destination folder: the host answers with the files copied on it (SetClipboardFiles).
                SendRequestClipboard(string.Empty);
            }

            // The host's screen size is known now: request the fitting resolution if it changed.
            await RefreshScreenAsync();

            if (!options.PreserveCursorLock)
            {
                imGuiApp?.ExecuteOnMainThread(UpdateMouseConfine);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[ScreenScene] Applying ServerInfo failed: " + ex.Message);
        }
    }

    private void RecordPipelineError(string error)
    {
        Log.Warning("[ScreenScene] Pipeline error: " + error);
        errorMessage = error;
        errorDetails = error;
    }

    private void SetControlConnection(TcpConnection connection)
    {
        fileTransferSession?.SetControlConnection(connection);
        Console.WriteLine("[ScreenScene] File transfer session moved to the new control connection");
    }

    private async void SwitchToTcpFallbackAsync()
    {
        try
        {
            protocol = 0;
            SaveSettings();
            isWaitingForVideo = true;
            recoveryStatusText = "TCP 방식으로 다시 연결 중";
            recoveryStartTime = DateTime.UtcNow;
            if (remoteRuntime != null)
            {
                await remoteRuntime.SwitchVideoTransport(protocol);
            }

            await RefreshScreenAsync(true);
        }
        catch (Exception ex)
        {
            Log.Warning("[ScreenScene] TCP fallback failed: " + ex.Message);
        }
    }

    // ---- Frame worker (overlay stats) ----

    private void StartFrameWorker()
    {
        if (frameWorkerCts != null)
        {
            return;
        }

        frameWorkerCts = new CancellationTokenSource();
        CancellationToken token = frameWorkerCts.Token;
        _ = Task.Run(() => RunOverlayStatsWorkerAsync(token));
    }

    private void StopFrameWorker()
    {
        var cts = frameWorkerCts;
        if (cts == null)
        {
            return;
        }

        frameWorkerCts = null;
        cts.Cancel();
        cts.Dispose();
    }

    private void SignalFrameWorker()
    {
        Interlocked.Exchange(ref frameWorkerState, 1);
    }

    private DropdownLabels GetOverlayStats()
    {
        return Volatile.Read(ref overlayStats);
    }

    private void UpdateOverlayStats()
    {
        string quality = QualityLabels[Math.Clamp(qualityIndex, 0, QualityLabels.Length - 1)];
        string transport = protocol == 1 ? "UDP" : "TCP";
        string link = !isConnected ? "WAIT" : isAutoReconnecting ? "RETRY" : "OK";
        DropdownLabels snapshot;
        lock (statsLock)
        {
            snapshot = new DropdownLabels
            {
                QualityMenuLabel = $"화질: {quality}##QualityMenu",
                FrameRateMenuLabel = $"프레임: {GetTargetFps()} FPS##FrameRateMenu",
                TransportMenuLabel = $"전송 방식: {transport}##TransportMenu",
                FpsText = $"FPS      {displayFps:F1}",
                LatencyText = $"Latency  {averageE2eLatencyMs} ms",
                ConnectionText = $"Link     {transport} {link}",
                ResolutionText = remoteWidth > 0 && remoteHeight > 0 ? $"Res      {remoteWidth}x{remoteHeight}" : DropdownLabels.Default.ResolutionText,
                QualityText = $"Quality  {quality}",
                BitrateText = $"Bitrate  {averageBitrate / 1_000_000.0:F1} Mbps"
            };
        }

        Volatile.Write(ref overlayStats, snapshot);

        // A freshly shown stats panel asks for a few repaints so it fills in without other activity.
        if ((isInfoPanelVisible || showStats) && Volatile.Read(ref statsRepaintsLeft) > 0)
        {
            Interlocked.Decrement(ref statsRepaintsLeft);
            imGuiApp?.RequestRender();
        }
    }

    // ---- Frames, render metrics and graphics-device recovery ----

    private static double ElapsedMilliseconds(long startTimestamp)
    {
        return Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
    }

    private void MarkFrameReceived()
    {
        lastFrameReceivedUtc = DateTime.UtcNow;
    }

    private void ReportRenderMetrics(double renderQueueLatencyMs, double videoComposeLatencyMs)
    {
        remoteRuntime?.ReportRenderMetrics(renderQueueLatencyMs, videoComposeLatencyMs);
    }

    private void OnFramePresented()
    {
        var runtime = remoteRuntime;
        if (runtime == null)
        {
            return;
        }

        if (hasPendingMetrics)
        {
            hasPendingMetrics = false;
            runtime.NotifyFramePresented();
        }

        // state, video poll, input (remote cursor) and UI stages of the last OnRender; no separate UI-prep stage.
        runtime.ReportSceneStageMetrics(sceneStateMs, sceneVideoMs, sceneInputMs, sceneUiMs, 0);
    }

    private void RequestRenderIfPending()
    {
        var runtime = remoteRuntime;
        if (runtime != null && (runtime.HasQueuedVideoPackets || runtime.RenderSurface.HasPendingFrames))
        {
            imGuiApp?.RequestRender();
        }
    }

    private void RecreateVideoResources()
    {
        remoteRuntime?.RenderSurface.RecreateVideoResourcesForCurrentDevice();
    }

    public void RequestGraphicsRecovery(string reason, int width, int height)
    {
        if (isGpuRecovering || imGuiApp == null)
        {
            return;
        }

        isGpuRecovering = true;
        Log.Warning($"[ScreenScene] Graphics device recovery requested (reason={reason}, target={width}x{height})");
        remoteRuntime?.NotifyGraphicsDeviceLossDetected(reason);
        imGuiApp.ExecuteOnMainThread(() =>
        {
            try
            {
                remoteRuntime?.RenderSurface.DisposeVideoResourcesForDeviceLoss();
                ReleaseCursorResources();
                if (!imGuiApp.TryRecoverGraphicsDevice(reason))
                {
                    Log.Error("[ScreenScene] Graphics device could not be recreated: " + reason);
                    return;
                }

                if (remoteRuntime != null && remoteRuntime.RecoverAfterGraphicsDeviceLoss(width, height, reason))
                {
                    RecreateVideoResources();
                    remoteRuntime.NotifyGraphicsDeviceRecoveryCompleted(reason);
                    Log.Info("[ScreenScene] Graphics device recovery completed: " + reason);
                }
                else
                {
                    Log.Error("[ScreenScene] Pipeline recovery after graphics device loss failed: " + reason);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[ScreenScene] Graphics device recovery error: " + ex.Message);
            }
            finally
            {
                isGpuRecovering = false;
            }
        });
    }

    // ---- Client size and resize hazard ----

    private void NotifyClientSizeChanged()
    {
        ApplyClientSize(GetClientSize(), "client_size_changed");
    }

    private void ApplyClientSize(Vector2 size, string reason)
    {
        clientSize = size;
        clientWidth = (int)size.X;
        clientHeight = (int)size.Y;
        resizeHazardStart = DateTime.UtcNow;
        remoteRuntime?.TryBeginZeroCopyResizeSuspend(reason);
        imGuiApp?.RequestRender();
    }

    private void SetResizeLoopActive(bool active)
    {
        resizeHazardStart = DateTime.UtcNow;
        resizeHazardDuration = active ? TimeSpan.MaxValue : ResizeSettleTime;
        remoteRuntime?.NotifyWindowInteractionStateChanged(active ? "resize_loop_begin" : "resize_loop_end", null, active);
        if (active)
        {
            remoteRuntime?.TryBeginZeroCopyResizeSuspend("resize_loop");
        }
    }

    private bool IsResizeHazardActive()
    {
        DateTime now = DateTime.UtcNow;
        if (now < fullscreenTransitionUntilUtc)
        {
            return true;
        }

        return resizeHazardStart != DateTime.MinValue && now - resizeHazardStart < resizeHazardDuration;
    }

    /// <summary>
    /// Once the client area stopped changing, ends the zero-copy suspend and sends the new resolution.
    /// </summary>
    private void UpdateResizeHazardState()
    {
        if (resizeHazardStart == DateTime.MinValue || IsResizeHazardActive())
        {
            return;
        }

        resizeHazardStart = DateTime.MinValue;
        remoteRuntime?.EndZeroCopyResizeSuspend("resize_settled");
        UpdateMouseConfine();
        if (isConnected && !disconnecting)
        {
            _ = RefreshScreenAsync();
        }
    }

    // ---- Keyboard ----

    private bool IsInterceptingKeyboard()
    {
        return isConnected && isInterceptingKeyboard && !disconnecting && !inputLocked && !isNotificationVisible;
    }

    // ---- Clipboard file paste and transfer progress ----

    private async Task PasteFilesToPathAsync(string destinationPath)
    {
        if (transferProgressForm == null || transferProgressForm.IsDisposed)
        {
            transferProgressForm = new TransferProgressForm();
            transferSessionId = null;
            transferProgressForm.SetFileName(clipboardFileNames.Count == 1
                ? Path.GetFileName(clipboardFileNames[0])
                : $"{clipboardFileNames.Count}개 파일");
            transferProgressForm.Show();
        }

        try
        {
            if (remoteRuntime is null)
            {
                transferProgressForm.SetError("원격 연결이 없습니다.");
                return;
            }

            await remoteRuntime.RequestClipboardAsync(destinationPath);
            Console.WriteLine("[ScreenScene] RequestClipboard sent: " + destinationPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ScreenScene] Paste request failed: " + ex.Message);
            transferProgressForm?.SetError(ex.Message);
        }
    }

    /// <summary>
    /// Files dropped on the remote window (ImGuiApp, WM_DROPFILES) go up one after another into the host's upload
    /// folder, shown in TransferProgressForm; its cancel button stops them at once.
    /// </summary>
    public async void UploadDroppedFiles(string[] paths)
    {
        if (fileTransferSession == null || !isConnected)
        {
            return;
        }

        Log.Info($"[ScreenScene] Uploading {paths.Length} dropped file(s)");
        var form = new TransferProgressForm();
        transferProgressForm = form;
        transferSessionId = null;
        form.CancelRequested += fileTransferSession.CancelTransfers;
        form.Show();
        bool uploaded = true;
        foreach (var path in paths)
        {
            uploaded = !form.IsCancelled && await fileTransferSession.UploadFileAsync(path);
            if (!uploaded)
            {
                break;
            }
        }

        if (form.IsCancelled)
        {
            form.Close();
        }
        else if (uploaded)
        {
            form.Complete();
        }
    }

    private void OnFileTransferProgress(FileTransferSession session)
    {
        var form = transferProgressForm;
        if (form == null || form.IsDisposed)
        {
            return;
        }

        if (!string.Equals(transferSessionId, session.SessionId, StringComparison.Ordinal))
        {
            transferSessionId = session.SessionId;
            form.SetFileName(session.FileName);
            form.SetTotalBytes(session.TotalBytes);
        }

        form.UpdateProgress(session.TransferredBytes);
    }

    private void OnFileTransferComplete(FileTransferSession session)
    {
        Console.WriteLine($"[ScreenScene] File transfer complete: {session.FileName} ({session.TotalBytes} bytes, {session.SpeedMBps:F2} MB/s)");
        var form = transferProgressForm;
        if (form != null && !form.IsDisposed)
        {
            form.UpdateProgress(session.TotalBytes);
        }
    }

    private void OnFileTransferError(FileTransferSession session, string error)
    {
        if (session.State == FileTransferState.Cancelled)
        {
            Log.Info($"[ScreenScene] File transfer cancelled: {session.FileName}");
            imGuiApp?.ExecuteOnMainThread(() => QueueToast("파일 전송이 취소되었습니다.", 3f));
            return;
        }

        Log.Warning($"[ScreenScene] File transfer failed: {session.FileName}: {error}");
        var form = transferProgressForm;
        if (form != null && !form.IsDisposed)
        {
            form.SetError(error);
        }

        imGuiApp?.ExecuteOnMainThread(() => QueueToast("파일 전송 실패: " + error, 4f));
    }

    private void CompleteProgressForm()
    {
        transferProgressForm?.Complete();
        transferSessionId = null;
    }

    // ---- Welcome popup ----

    private void DrawWelcomePopup(Vector2 viewportSize)
    {
        if (!isWelcomePopupOpen)
        {
            return;
        }

        ImGui.SetNextWindowPos(viewportSize * 0.5f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(440f, 0f), ImGuiCond.Always);
        ImGui.Begin("##ConnectionWelcome",
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove |
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings);

        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.BodyMedium, 18f));
        ImGui.TextColored(new Vector4(0.965f, 0.718f, 0.235f, 1f), welcomeText.Title.Replace("%", "%%"));
        ImGui.PopFont();
        ImGui.Separator();
        ImGui.Spacing();
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, 14f));
        ImGui.TextWrapped(welcomeText.Message.Replace("%", "%%"));
        ImGui.PopFont();
        ImGui.Spacing();

        if (ImGui.Button("확인##WelcomeConfirm", new Vector2(ImGui.GetContentRegionAvail().X, 36f)))
        {
            PlayClickSound();
            isWelcomePopupOpen = false;
            inputLocked = false;
            if (isConnected && isInterceptingKeyboard)
            {
                remoteRuntime?.SetSystemKeyboardInterceptorEnabled(true);
            }

            UpdateFpsMouseState();
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
        }

        ImGui.End();
    }

    // ---- Remote status panel rows ----

    private static void DrawText(string text, Vector2 position, uint color, float fontSize, ref StatusPanelCursor panel)
    {
        panel.DrawList.AddText(FontRegistry.GetFont(FontRegistry.Role.Body, fontSize), fontSize, position, color, text);
    }

    private static void DrawSectionTitle(string title, ref StatusPanelCursor panel)
    {
        panel.LineY += 10f;
        DrawText(title, new Vector2(panel.LabelX, panel.LineY), panel.AccentColor, 12f, ref panel);
        panel.LineY += 20f;
    }

    private static void DrawLabelValueRow(string label, string value, uint? valueColor, ref StatusPanelCursor panel)
    {
        DrawText(label, new Vector2(panel.LabelX, panel.LineY), panel.TextColor, 12f, ref panel);
        DrawText(value, new Vector2(panel.ValueX, panel.LineY), valueColor ?? panel.TextColor, 12f, ref panel);
        panel.LineY += 19f;
    }

    private static void DrawNumericRow(string label, double value, string unit, int decimals, ref StatusPanelCursor panel)
    {
        string text = value.ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + unit;
        DrawLabelValueRow(label, text, null, ref panel);
    }
}
