/*
 * Draws the scene's overlays each frame through the current window's ImGui draw list: a modal
 * notification with one button, a fading toast, a waiting screen and a remote-status statistics
 * panel. The Show and Queue methods only set shared fields such as visibility flags, text and
 * start times, which the Draw methods read on later passes. Remaining-time and planned-disconnect
 * updates from the host change session fields, publish the minutes to the program, and post
 * user-facing work to the main thread with ExecuteOnMainThread. On disconnect a session log
 * manifest is built and handed to the uploader on a background task. The welcome popup opens once
 * a frame is displayed and its message load has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using ImGuiNET;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Runtime;
using ZalmeTro.Guest.Rendering;
using CalleNo;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Config;
using ZalmeTro.Shared.SessionLogs;

namespace ZalmeTro.Guest.Scenes
{
    public partial class ScreenScene : IScene
    {
        /// <summary>
        /// Shows one notification at a time. A call made while one is visible is logged and
        /// dropped, not queued as toasts are. Title, message and callback are stored first, then
        /// the back buffer is cleared to opaque black and, unless clearVideoTextures is false, the
        /// displayed video frame is cleared as well.
        /// </summary>
        private void ShowNotification(string title, string message, Action? callback = null, bool clearVideoTextures = true)
        {
            if (isNotificationVisible)
            {
                Console.WriteLine($"[ScreenScene] Notification already showing, ignoring: {title}");
                return;
            }

            notificationTitle = title;
            notificationMessage = message;
            notificationAction = callback;

            // Clear scene before starting notification display to prevent ghosting
            if (imGuiApp != null)
            {
                var context = imGuiApp.GetDeviceContext();
                if (context != null)
                {
                    try
                    {
                        var rtv = imGuiApp.GetRenderTargetView();
                        if (rtv != null)
                        {
                            context.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
                        }

                        // Passing false for clearVideoTextures keeps the current video frame and
                        // clears only the render target.
                        if (clearVideoTextures)
                        {
                            ClearDisplayedFrame("notification", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ScreenScene] ShowNotification render clear failed: {ex.Message}");
                    }
                }
            }

            // This is set after the clear block, so the notification still appears when clearing
            // throws, because that exception is logged and swallowed above.
            isNotificationVisible = true;
        }

        /// <summary>
        /// Draws nothing unless ShowNotification has set the flag. The layout is a fixed 400x200
        /// box centred in the viewport. On a 1920x1080 viewport the box spans (760,440) to
        /// (1160,640), the 60 px header ends at y 500, and the button covers x 885 to 1035 and y
        /// 575 to 615.
        /// </summary>
        private void DrawNotification()
        {
            if (!isNotificationVisible) return;

            // Draw black background
            var drawList = ImGui.GetWindowDrawList();
            var displaySize = ImGui.GetMainViewport().Size;
            drawList.AddRectFilled(new Vector2(0, 0), displaySize, ImGui.ColorConvertFloat4ToU32(new Vector4(0, 0, 0, 1)));

            // Draw center status panel
            float boxWidth = 400;
            float boxHeight = 200;
            var boxPos = new Vector2((displaySize.X - boxWidth) / 2, (displaySize.Y - boxHeight) / 2);
            var boxMin = boxPos;
            var boxMax = boxPos + new Vector2(boxWidth, boxHeight);

            drawList.AddRectFilled(boxMin, boxMax, ImGui.ColorConvertFloat4ToU32(new Vector4(0.15f, 0.15f, 0.15f, 1.0f)), 8f);
            drawList.AddRect(boxMin, boxMax, ImGui.ColorConvertFloat4ToU32(new Vector4(0.965f, 0.718f, 0.235f, 0.9f)), 8f, ImDrawFlags.None, 3.0f);
            
            // Header sub-area to make text clear
            var headerMin = boxMin;
            var headerMax = new Vector2(boxMax.X, boxMin.Y + 60);
            drawList.AddRectFilled(headerMin, headerMax, ImGui.ColorConvertFloat4ToU32(new Vector4(0.2f, 0.2f, 0.25f, 0.98f)), 8f, ImDrawFlags.RoundCornersTop);
            drawList.AddLine(new Vector2(boxMin.X + 3, boxMin.Y + 60), new Vector2(boxMax.X - 3, boxMin.Y + 60), ImGui.ColorConvertFloat4ToU32(new Vector4(0.965f, 0.718f, 0.235f, 0.8f)), 2f);
            
            // Draw title
            var font = ImGui.GetFont();
            var titleFontSize = font.FontSize * 1.5f;
            // CalcTextSize measures at the current font size, so the result is scaled by the same
            // 1.5 ratio used for drawing. With a 16 px font the title draws at 24 px, and a
            // measured width of 100 becomes 150, which is centred at offset (400-150)/2 = 125.
            var titleSize = ImGui.CalcTextSize(notificationTitle) * (titleFontSize / ImGui.GetFontSize());
            var titlePos = new Vector2(boxMin.X + (boxWidth - titleSize.X) / 2, boxMin.Y + (60 - titleSize.Y) / 2);
            drawList.AddText(font, titleFontSize, titlePos, ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 1)), notificationTitle);

            // Draw message lines
            var msgLines = notificationMessage.Split('\n');
            float msgY = boxMin.Y + 100;
            var msgColor = ImGui.ColorConvertFloat4ToU32(new Vector4(0.9f, 0.9f, 0.9f, 1));
            foreach (var line in msgLines)
            {
                var lineSize = ImGui.CalcTextSize(line);
                var linePos = new Vector2(boxMin.X + (boxWidth - lineSize.X) / 2, msgY);
                drawList.AddText(linePos, msgColor, line);
                msgY += lineSize.Y + 5;
            }

            // Button: gold rectangle with hover effect and cursor change
            var btnWidth = 150f;
            var btnHeight = 40f;
            var btnY = boxMax.Y - 65;
            var btnX = boxMin.X + (boxWidth - btnWidth) / 2;
            var btnMin = new Vector2(btnX, btnY);
            var btnMax = new Vector2(btnX + btnWidth, btnY + btnHeight);
            var btnLabel = "다시 연결";
            
            // Hover is a plain rectangle test and no ImGui widget is created, so the click below
            // is detected by hand.
            bool isHovered = ImGui.IsMouseHoveringRect(btnMin, btnMax);
            
            var shadowBtnMin = btnMin + new Vector2(2, 2);
            var shadowBtnMax = btnMax + new Vector2(2, 2);
            drawList.AddRectFilled(shadowBtnMin, shadowBtnMax, ImGui.ColorConvertFloat4ToU32(new Vector4(0, 0, 0, 0.3f)), 6f);
            
            var blBtnColor = isHovered ? new Vector4(1.0f, 0.847f, 0.42f, 1f) : new Vector4(0.965f, 0.718f, 0.235f, 1f);
            drawList.AddRectFilled(btnMin, btnMax, ImGui.ColorConvertFloat4ToU32(blBtnColor), 6f);
            
            if (isHovered)
            {
                drawList.AddRect(btnMin, btnMax, ImGui.ColorConvertFloat4ToU32(new Vector4(1.0f, 0.847f, 0.42f, 1f)), 6f, ImDrawFlags.None, 2f);
            }
            
            var blTextSize = ImGui.CalcTextSize(btnLabel);
            var blTextPos = new Vector2(btnX + (btnWidth - blTextSize.X) / 2, btnY + (btnHeight - blTextSize.Y) / 2);
            drawList.AddText(blTextPos, ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 1)), btnLabel);

            if (isHovered)
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }

            // The callback runs while isNotificationVisible is still true, so a ShowNotification
            // call made inside the callback returns early. The flag is cleared only after the
            // callback finishes.
            if (isHovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            {
                PlayClickSound();
                notificationAction?.Invoke();
                isNotificationVisible = false;
            }
        }

        /// <summary>
        /// While a toast is showing, the message and its duration wait in pendingToasts as a tuple
        /// in FIFO order. Otherwise the toast starts at once.
        /// </summary>
        private void QueueToast(string message, float duration = 3.0f)
        {
            if (isToastVisible)
            {
                pendingToasts.Enqueue((message, duration));
            }
            else
            {
                ShowToastNow(message, duration);
            }
        }

        /// <summary>
        /// The start time is taken in UTC because DrawToast measures the fade against
        /// DateTime.UtcNow.
        /// </summary>
        private void ShowToastNow(string message, float duration)
        {
            toastText = message;
            toastDuration = duration;
            toastStartTime = DateTime.UtcNow;
            isToastVisible = true;
            Console.WriteLine($"[Toast] {message} (duration: {duration}s)");
        }

        /// <summary>
        /// Draws the toast box at a fixed spot (20,60) with its size taken from the measured text.
        /// It never clears isToastVisible itself, so once the time is up the alpha simply stays
        /// clamped at 0.
        /// </summary>
        private void DrawToast()
        {
            if (!isToastVisible) return;

            var drawList = ImGui.GetWindowDrawList();
            var displaySize = ImGui.GetMainViewport().Size;

            float alpha = 1.0f;
            // A start time of MinValue skips the fade and draws at full opacity.
            if (toastStartTime != DateTime.MinValue)
            {
                double elapsed = (DateTime.UtcNow - toastStartTime).TotalSeconds;
                double remaining = toastDuration - elapsed;
                // Fades out over the last 0.5 s. With a 3 s duration and 2.75 s elapsed, 0.25 s
                // remain and alpha is 0.5. At 3.2 s elapsed, remaining is -0.2, giving -0.4, which
                // is clamped to 0.
                if (remaining < 0.5)
                {
                    alpha = (float)(remaining / 0.5);
                    alpha = Math.Max(0f, Math.Min(1f, alpha));
                }
            }

            var lines = toastText.Split('\n');
            float boxPadding = 20.0f;
            float lineSpacing = 5.0f;
            // The wrap width is the viewport width minus 80, kept between 40 and 620. A 1920 px
            // viewport gives 620, a 400 px viewport gives 320, and a 100 px viewport gives 40.
            float maxTextWidth = Math.Max(40f, Math.Min(620f, displaySize.X - 80f));
            float maxLineWidth = 0;
            float totalHeight = 0;
            var measuredLines = new List<Vector2>();
            // Each line is measured with the same wrap width used for drawing, so a wrapped line
            // returns a taller Y and the box height grows to fit it.
            foreach (var line in lines)
            {
                var measuredLine = ImGui.CalcTextSize(line, false, maxTextWidth);
                measuredLines.Add(measuredLine);
                maxLineWidth = Math.Max(maxLineWidth, measuredLine.X);
                totalHeight += measuredLine.Y + lineSpacing;
            }
            // Removes the spacing added after the last line. A single 16 px line gives totalHeight
            // 16 and a box height of 56 once the 20 px padding is added on both sides.
            totalHeight -= lineSpacing;

            float boxWidth = maxLineWidth + boxPadding * 2;
            float boxHeight = totalHeight + boxPadding * 2;

            float posX = 20.0f;
            float posY = 60.0f;

            var boxMin = new Vector2(posX, posY);
            var boxMax = new Vector2(posX + boxWidth, posY + boxHeight);

            var bgColor = new Vector4(0.1f, 0.1f, 0.1f, 0.95f * alpha);
            drawList.AddRectFilled(boxMin, boxMax, ImGui.ColorConvertFloat4ToU32(bgColor), 8.0f);

            var borderColor = new Vector4(0.965f, 0.718f, 0.235f, 1.0f * alpha);
            drawList.AddRect(boxMin, boxMax, ImGui.ColorConvertFloat4ToU32(borderColor), 8.0f, ImDrawFlags.None, 2.0f);

            var textColor = new Vector4(1.0f, 1.0f, 1.0f, 1.0f * alpha);
            float currentY = boxMin.Y + boxPadding;
            var font = ImGui.GetFont();
            for (int i = 0; i < lines.Length; i++)
            {
                var linePos = new Vector2(boxMin.X + boxPadding, currentY);
                // The native call takes the same maxTextWidth as the measurement, so the drawn
                // wrapping matches the heights above. The UTF-8 bytes are pinned for the call, and
                // the end pointer marks the length, so no terminator is needed.
                byte[] lineUtf8 = System.Text.Encoding.UTF8.GetBytes(lines[i]);
                unsafe
                {
                    fixed (byte* text = lineUtf8)
                    {
                        ImGuiNative.ImDrawList_AddText_FontPtr(drawList.NativePtr, font.NativePtr, ImGui.GetFontSize(), linePos,
                            ImGui.ColorConvertFloat4ToU32(textColor), text, text + lineUtf8.Length, maxTextWidth, null);
                    }
                }
                // Advances by the stored measured height, not by the font size, so wrapped lines
                // keep their full height.
                currentY += measuredLines[i].Y + lineSpacing;
            }
        }

        private void DrawWaitingScreen()
        {
            // Draws only while isWaitingForVideo is set, painting over everything with a black
            // backdrop and a title card.
            if (!isWaitingForVideo) return;

            var drawList = ImGui.GetWindowDrawList();
            var displaySize = ImGui.GetMainViewport().Size;
            drawList.AddRectFilled(new Vector2(0, 0), displaySize, ImGui.ColorConvertFloat4ToU32(new Vector4(0, 0, 0, 1)));

            float time = (float)ImGui.GetTime();
            string[] dots = { "", ".", "..", "..." };
            // The dots step twice per second through four states. At time 1.7 s, (int)(3.4) is 3,
            // and 3 % 4 selects "...".
            int dotIndex = (int)(time * 2f) % 4;
            TitleCardRenderer.DrawTitleCard(
                Vector2.Zero,
                displaySize,
                time * 0.18f,
                "REMOTE SESSION",
                "호스트 화면을 기다리는 중",
                $"{hostAddress}:{hostPort}",
                recoveryStatusText + dots[dotIndex],
                null);
        }

        /// <summary>
        /// Guarded by isTimeExpiryHandled so that it runs once. It clamps the minutes to zero or
        /// more, stamps the update time, publishes the value, and posts
        /// HandleRemainingTimeExhausted to the main thread. When imGuiApp is null the flag is still
        /// set, but no handler is posted.
        /// </summary>
        private void HandleTimeExpired()
        {
            if (isTimeExpiryHandled) return;

            isTimeExpiryHandled = true;
            remainingMinutes = Math.Max(0, remainingMinutes);
            remainingTimeUpdatedUtc = DateTime.UtcNow;
            CalleNo.Program.UpdateRemoteRemainingMinutes(remainingMinutes);
            imGuiApp?.ExecuteOnMainThread(HandleRemainingTimeExhausted);
        }

        private void OnRemoteConnectionClosed()
        {
            var handler = new ConnectionClosedHandler();
            handler.owner = this;
            // A close that arrives while not connected, or while already disconnecting, is
            // ignored.
            if (!isConnected || disconnecting) return;

            ZalmeTro.Guest.Logging.Log.Warning("[ScreenScene] Remote TCP connection closed by Host");
            // The handler keeps the autoReconnectGeneration value from the moment of the close,
            // then StartAutoReconnect is posted to the main thread.
            handler.generation = autoReconnectGeneration;
            imGuiApp?.ExecuteOnMainThread(handler.StartAutoReconnect);
        }

        /// <summary>
        /// An attempt of zero or less gets no delay. Attempt n uses RetryDelaysMs[n-1], and
        /// attempts past the end of the table reuse the last entry. With a three-entry table,
        /// attempt 1 reads index 0 and attempt 5 reads index 2.
        /// </summary>
        private static int RetryDelayFor(int attempt)
        {
            if (attempt <= 0)
            {
                return 0;
            }

            int index = Math.Min(attempt - 1, RetryDelaysMs.Length - 1);
            return RetryDelaysMs[index];
        }

        /// <summary>
        /// Leaves 500 ms of the window spare, with a floor of 2000 ms and a cap of
        /// MaxAttemptTimeout. A 10 s window gives 9500 ms before the cap applies. A 1.5 s window
        /// gives 1000 ms, which is raised to 2000, longer than the window. A window of zero or less
        /// returns zero.
        /// </summary>
        private static TimeSpan ClampAttemptTimeout(TimeSpan remainingWindow)
        {
            if (remainingWindow <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            int timeoutMs = Math.Min((int)MaxAttemptTimeout.TotalMilliseconds, Math.Max(2000, (int)remainingWindow.TotalMilliseconds - 500));
            return TimeSpan.FromMilliseconds(timeoutMs);
        }

        /// <summary>
        /// The parameter shadows the field, so this.remainingMinutes is the stored value. The old
        /// value is captured on the update object before it is overwritten, and negative input is
        /// stored as 0.
        /// </summary>
        private void UpdateRemainingTime(int remainingMinutes, bool shouldDisconnect)
        {
            var update = new RemainingTimeUpdate();
            update.owner = this;
            update.previousMinutes = this.remainingMinutes;
            this.remainingMinutes = Math.Max(0, remainingMinutes);
            remainingTimeUpdatedUtc = DateTime.UtcNow;
            CalleNo.Program.UpdateRemoteRemainingMinutes(this.remainingMinutes);

            imGuiApp?.ExecuteOnMainThread(update.NotifyRemainingTime);

            // Expiry is handled either when the host asks for it or when the clamped minutes reach
            // 0. HandleTimeExpired itself runs only once.
            if (shouldDisconnect || this.remainingMinutes <= 0)
            {
                ZalmeTro.Guest.Logging.Log.Warning("[SessionSync] Time expiry reported; waiting for Host-side disconnect handling");
                HandleTimeExpired();
            }
        }

        /// <summary>
        /// Does nothing unless the host supports planned disconnects. The state string is trimmed
        /// and lowercased, so " Pending " matches "pending". Any exception is logged and swallowed.
        /// </summary>
        private void ApplyPlannedDisconnectState(bool hostSupportsPlannedDisconnect, DateTime? scheduledDisconnectAtUtc, string? scheduledDisconnectState, bool terminating)
        {
            try
            {
                if (!hostSupportsPlannedDisconnect)
                {
                    return;
                }

                var normalizedState = string.IsNullOrWhiteSpace(scheduledDisconnectState)
                    ? string.Empty
                    : scheduledDisconnectState.Trim().ToLowerInvariant();
                if (scheduledDisconnectAtUtc.HasValue && (normalizedState == "pending" || normalizedState == "fired"))
                {
                    isScheduledShutdown = true;
                    // SpecifyKind relabels the value as UTC without converting it, so the host's
                    // time must already be in UTC.
                    this.scheduledDisconnectAtUtc = DateTime.SpecifyKind(scheduledDisconnectAtUtc.Value, DateTimeKind.Utc);
                    this.scheduledDisconnectState = ScheduledShutdownStage.Connected;
                }
                else if (normalizedState == "cancelled" || normalizedState == "completed")
                {
                    isScheduledShutdown = false;
                    this.scheduledDisconnectAtUtc = DateTime.MinValue;
                    this.scheduledDisconnectState = ScheduledShutdownStage.Idle;
                    isScheduledShutdownPending = false;
                }
                else if (this.scheduledDisconnectState == ScheduledShutdownStage.Connected)
                {
                    isScheduledShutdown = false;
                    this.scheduledDisconnectAtUtc = DateTime.MinValue;
                    this.scheduledDisconnectState = ScheduledShutdownStage.Idle;
                    isScheduledShutdownPending = false;
                }
                else if (this.scheduledDisconnectState == ScheduledShutdownStage.Connecting &&
                         isScheduledShutdown &&
                         this.scheduledDisconnectAtUtc != DateTime.MinValue)
                {
                    Log.Info("[ScreenScene] Preserving local scheduled shutdown during late host capability sync");
                }

                // A "fired" state during termination closes the shutdown menu. It disconnects only
                // when connected, not already disconnecting, and no scheduled shutdown is pending.
                if (terminating && normalizedState == "fired")
                {
                    isShutdownMenuOpen = false;
                    if (isConnected && !disconnecting && !isScheduledShutdownPending)
                    {
                        Log.Info("[ScreenScene] Planned disconnect fired by Host, applying immediate scheduled shutdown UX");
                        DisconnectAndHide("scheduled");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[ScreenScene] Planned disconnect state error: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-billable sessions skip the time update entirely, so they never trigger expiry.
        /// Errors from the update are logged, not thrown.
        /// </summary>
        private void UpdateSessionStatus(int remainingMinutes, bool shouldDisconnect, bool nonBillable)
        {
            if (nonBillable)
            {
                return;
            }
            try
            {
                UpdateRemainingTime(remainingMinutes, shouldDisconnect);
            }
            catch (Exception ex)
            {
                Log.Warning("[ScreenScene] Session runtime status error: " + ex.Message);
            }
        }

        /// <summary>
        /// The panel is 388 px wide, 24 px from the right edge, with x never below 16. Its height
        /// is the viewport height minus 48, kept between 360 and 730. On 1920x1080 that gives x
        /// 1508 and height 730. The rectangle is stored in infoPanelRect as (x, y, width, height).
        /// The cursor is passed by ref so the helpers advance LineY.
        /// </summary>
        private void DrawStatsPanel(Vector2 viewportSize)
        {
            StatusPanelCursor panel = default;
            float panelHeight = MathF.Min(730f, MathF.Max(360f, viewportSize.Y - 48f));
            var panelPos = new Vector2(MathF.Max(16f, viewportSize.X - 388f - 24f), 24f);
            var panelSize = new Vector2(388f, panelHeight);
            infoPanelRect = new Vector4(panelPos.X, panelPos.Y, panelSize.X, panelSize.Y);

            panel.DrawList = ImGui.GetWindowDrawList();
            uint bg = ImGui.ColorConvertFloat4ToU32(new Vector4(0.025f, 0.03f, 0.045f, 0.96f));
            uint border = ImGui.ColorConvertFloat4ToU32(new Vector4(0.45f, 0.25f, 0.95f, 0.9f));
            panel.TextColor = ImGui.ColorConvertFloat4ToU32(new Vector4(0.9f, 0.93f, 0.98f, 1f));
            uint muted = ImGui.ColorConvertFloat4ToU32(new Vector4(0.62f, 0.67f, 0.76f, 1f));
            uint titleColor = ImGui.ColorConvertFloat4ToU32(new Vector4(0.6f, 0.4f, 1f, 1f));
            panel.AccentColor = ImGui.ColorConvertFloat4ToU32(new Vector4(0.96f, 0.72f, 0.24f, 1f));
            uint green = ImGui.ColorConvertFloat4ToU32(new Vector4(0.28f, 0.92f, 0.62f, 1f));
            uint orange = ImGui.ColorConvertFloat4ToU32(new Vector4(1.0f, 0.58f, 0.25f, 1f));
            var min = panelPos;
            var max = panelPos + panelSize;
            panel.DrawList.AddRectFilled(min, max, bg, 12f);
            panel.DrawList.AddRect(min, max, border, 12f);
            // The clip rectangle is inset 8 px, so rows past the panel bottom are cut off. It must
            // be balanced by the PopClipRect at the end of the method.
            panel.DrawList.PushClipRect(min + new Vector2(8f, 8f), max - new Vector2(8f, 8f), true);

            panel.LabelX = panelPos.X + 16f;
            panel.ValueX = panelPos.X + 226f;
            panel.LineY = panelPos.Y + 14f;

            DrawText("REMOTE STATUS", new Vector2(panel.LabelX, panel.LineY), titleColor, 15f, ref panel);
            DrawText("Ctrl+F10", new Vector2(panel.LabelX + 120f, panel.LineY + 1f), muted, 12f, ref panel);
            panel.LineY += 24f;
            DrawText(isConnected ? "● DIRECT LINK ACTIVE" : "● CONNECTING", new Vector2(panel.LabelX, panel.LineY), isConnected ? green : orange, 12f, ref panel);
            panel.LineY += 21f;
            DrawText($"{hostAddress}:{hostPort}  |  TCP", new Vector2(panel.LabelX, panel.LineY), muted, 12f, ref panel);
            panel.LineY += 23f;
            panel.DrawList.AddLine(new Vector2(panel.LabelX, panel.LineY), new Vector2(max.X - 16f, panel.LineY), muted, 1f);
            panel.LineY += 5f;

            var stats = detailedStats;
            if (stats == null)
            {
                DrawText("첫 영상 프레임과 계측 샘플을 기다리는 중입니다.", new Vector2(panel.LabelX, panel.LineY + 8f), muted, 12f, ref panel);
            }
            else
            {
                // Host pipeline time is the server latency minus the frame age, floored at 0. For
                // example 42 minus 10 gives 32, and 5 minus 8 gives 0.
                double hostPipelineMs = Math.Max(0, stats.ServerLatencyMs - stats.FreshnessLagMs);
                // At 60 fps the period is about 16.7 ms. At 0.1 fps or below it is 0 and shows as
                // "waiting". Any rate above 0.1 but below 50 fps is flagged as source-limited.
                double sourceFramePeriodMs = stats.CurrentFps > 0.1 ? 1000.0 / stats.CurrentFps : 0;
                bool sourceFrameRateLow = stats.CurrentFps > 0.1 && stats.CurrentFps < 50.0;

                DrawSectionTitle("E2E LATENCY", ref panel);
                // Latency colours: 35 ms or less is green, 60 ms or less uses the accent colour,
                // and anything higher is red.
                uint latencyColor = stats.E2ELatencyMs <= 35 ? green : (stats.E2ELatencyMs <= 60 ? panel.AccentColor : ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 0.36f, 0.35f, 1f)));
                DrawLabelValueRow("Capture → Present", $"{stats.E2ELatencyMs:F1} ms", latencyColor, ref panel);
                DrawNumericRow("Host pipeline", hostPipelineMs, "ms", 1, ref panel);
                DrawNumericRow("Transport", stats.TransportLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Client queue", stats.ClientQueueLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Decode", stats.DecodeLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Render + compose", stats.RenderLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Present CPU", stats.PresentLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Source frame age", stats.FreshnessLagMs, "ms", 1, ref panel);
                DrawLabelValueRow("Source cadence", sourceFramePeriodMs > 0 ? $"{sourceFramePeriodMs:F1} ms / frame" : "waiting", sourceFrameRateLow ? panel.AccentColor : green, ref panel);
                DrawLabelValueRow("Latency state", sourceFrameRateLow ? "SOURCE-LIMITED" : "PIPELINE OK", sourceFrameRateLow ? panel.AccentColor : green, ref panel);

                DrawSectionTitle("VIDEO PIPELINE", ref panel);
                DrawLabelValueRow("Resolution", stats.Resolution, null, ref panel);
                DrawLabelValueRow("Codec / decoder", stats.Codec + " / " + stats.HardwareAccel, null, ref panel);
                DrawLabelValueRow("Decode path", stats.DecodePath, null, ref panel);
                DrawNumericRow("Current FPS", stats.CurrentFps, "fps", 1, ref panel);
                DrawNumericRow("Average FPS", stats.AverageFps, "fps", 1, ref panel);
                // Converts bits per second to Mbps, so 12,500,000 shows as 12.50.
                DrawNumericRow("Bitrate", stats.AverageBitrate / 1_000_000.0, "Mbps", 2, ref panel);
                DrawNumericRow("Decode queue", stats.DecodeQueueLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Render queue", stats.RenderQueueLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("Video compose", stats.VideoComposeLatencyMs, "ms", 1, ref panel);
                DrawNumericRow("ImGui draw", stats.ImGuiDrawLatencyMs, "ms", 1, ref panel);

                DrawSectionTitle("RELIABILITY", ref panel);
                DrawLabelValueRow("Frames", $"{stats.DecodedFrames:N0} decoded / {stats.DroppedFrames:N0} dropped", null, ref panel);
                DrawLabelValueRow("Packets", $"{stats.PacketsReceived:N0} received", null, ref panel);
                DrawNumericRow("Packet loss", stats.FecPacketLossRate, "%", 2, ref panel);
                DrawLabelValueRow("FEC recovery", $"{stats.FecRecoveredFrames:N0} frames", null, ref panel);
                DrawNumericRow("Decode success", stats.DecodeSuccessRate, "%", 2, ref panel);
                DrawNumericRow("Connected", stats.ConnectionDuration, "s", 1, ref panel);
            }

            panel.DrawList.PopClipRect();
        }

        /// <summary>
        /// Records the connection start only when an uploader exists and the current log file is
        /// present. Otherwise lastConnectionTime is left unchanged.
        /// </summary>
        private void MarkSessionLogReady()
        {
            if (CalleNo.Program.SessionLogUploader == null ||
                string.IsNullOrWhiteSpace(CalleNo.Program.CurrentLogFilePath) ||
                !File.Exists(CalleNo.Program.CurrentLogFilePath))
            {
                return;
            }

            lastConnectionTime = DateTimeOffset.Now;
        }

        /// <summary>
        /// Without an uploader or log file, the start time is reset and nothing is queued. If no
        /// start was recorded, the current time is used, which makes StartedAt roughly equal to
        /// EndedAt.
        /// </summary>
        private void QueueSessionLogUpload(string disconnectReason)
        {
            var uploader = CalleNo.Program.SessionLogUploader;
            var logPath = CalleNo.Program.CurrentLogFilePath;
            if (uploader == null || string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
            {
                lastConnectionTime = null;
                return;
            }

            var startedAt = lastConnectionTime ?? DateTimeOffset.Now;
            var spoolRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "spool");
            var machineName = Environment.MachineName;
            var bundleId = SessionLogBundleBuilder.GenerateBundleId(
                "obnefen-client",
                startedAt,
                null,
                machineName,
                pcSessionId > 0 ? pcSessionId : null,
                activeSessionToken);

            var manifest = new SessionLogBundleManifest
            {
                BundleId = bundleId,
                AppName = "obnefen-client",
                AppVersion = typeof(CalleNo.Program).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                DeviceId = machineName,
                MachineName = Environment.MachineName,
                SessionToken = activeSessionToken,
                PcSessionId = pcSessionId > 0 ? pcSessionId : null,
                DeviceEpoch = deviceEpoch,
                StartedAt = startedAt.ToString("O"),
                EndedAt = DateTimeOffset.Now.ToString("O"),
                DisconnectReason = string.IsNullOrWhiteSpace(disconnectReason) ? "unknown" : disconnectReason,
                CrashRecovered = string.Equals(disconnectReason, "process_exit", StringComparison.OrdinalIgnoreCase),
                PreviousBundleId = FindLatestSpoolDirectory(spoolRoot),
                Summary = BuildSessionSummary(disconnectReason)
            };

            // The start time is reset before the upload is started, so the next session records
            // its own start. The upload task is not awaited, and its errors are not observed here.
            lastConnectionTime = null;
            _ = Task.Run(() => uploader.QueueAndUploadAsync(manifest, new[] { logPath }));
        }

        /// <summary>
        /// Always counts one "session_end" event and adds a "disconnect:" key when a reason is
        /// given. For example, "scheduled" yields "disconnect:scheduled". A blank reason adds no
        /// disconnect key, while the manifest records that case as "unknown".
        /// </summary>
        private SessionLogBundleSummary BuildSessionSummary(string disconnectReason)
        {
            var summary = new SessionLogBundleSummary
            {
                CaptureBackend = "guest-client"
            };
            summary.EventCounts["session_end"] = 1;
            if (!string.IsNullOrWhiteSpace(disconnectReason))
            {
                summary.EventCounts["disconnect:" + disconnectReason] = 1;
            }
            return summary;
        }

        /// <summary>
        /// Searches the spool root recursively, orders by creation time with the newest first, and
        /// returns only the leaf name. A missing root or any I/O error returns null.
        /// </summary>
        private static string? FindLatestSpoolDirectory(string spoolRoot)
        {
            try
            {
                if (!Directory.Exists(spoolRoot))
                {
                    return null;
                }

                return Directory.GetDirectories(spoolRoot, "*", SearchOption.AllDirectories)
                    .Select(path => new DirectoryInfo(path))
                    .OrderByDescending(directory => directory.CreationTimeUtc)
                    .Select(directory => directory.Name)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Polled repeatedly until welcomeTextChecked is set. A config setting can suppress the
        /// welcome. The load task starts once, and the popup waits for both a displayed frame and a
        /// finished task.
        /// </summary>
        private void TryShowConnectionWelcome()
        {
            if (welcomeTextChecked || !isConnected || disconnecting)
            {
                return;
            }

            if (_config?.GetBool("UI", "HideConnectionWelcome", false) == true)
            {
                welcomeTextChecked = true;
                return;
            }

            if (welcomeTextTask == null)
            {
                welcomeTextTask = LoadGuestConnectionMessageOverrideAsync();
            }

            if (!HasDisplayedFrame() || !welcomeTextTask.IsCompleted)
            {
                return;
            }

            // Marked as checked before opening the popup, so each connection gets one attempt. A
            // failed or cancelled load keeps the existing welcomeText, and the popup still opens.
            welcomeTextChecked = true;
            if (welcomeTextTask.IsCompletedSuccessfully)
            {
                welcomeText = welcomeTextTask.Result;
            }
            OpenWelcomePopup();
        }

        /// <summary>
        /// Returns the fallback unless the body is an object whose property is a string that is not
        /// blank and is no longer than maxLength. With maxLength 10, an 11-character value falls
        /// back. Accepted text is returned untrimmed.
        /// </summary>
        private static string ReadJsonString(JsonElement body, string key, int maxLength, string fallback)
        {
            if (body.ValueKind != JsonValueKind.Object ||
                !body.TryGetProperty(key, out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }

            string? text = value.GetString();
            if (string.IsNullOrWhiteSpace(text) || text.Length > maxLength)
            {
                return fallback;
            }
            return text;
        }

        /// <summary>
        /// Does nothing when input is already locked. Because TryShowConnectionWelcome has already
        /// marked its check done, a lock at that moment means no welcome popup for that check.
        /// Otherwise it locks input, opens the popup and turns off the system keyboard interceptor.
        /// </summary>
        private void OpenWelcomePopup()
        {
            if (inputLocked)
            {
                return;
            }

            inputLocked = true;
            isWelcomePopupOpen = true;
            remoteRuntime?.SetSystemKeyboardInterceptorEnabled(false);
        }
    }
}
