/*
 * Bridges the remote-desktop session and the local window. It turns incoming decode and latency
 * samples into windowed averages, fps figures and a short-lived "hazard" flag, and feeds some of
 * those averages back into the per-frame remote render options. It forwards local mouse and
 * keyboard input to the remote runtime, sending keys only on press and release edges through a
 * Windows virtual-key table. It also prepares cursor bitmaps with their masks, handles the server
 * file clipboard and paste flow, reacts to window minimize and focus changes, and computes
 * even-numbered fitted sizes. The stats accumulators and the window timestamp are shared by
 * OnRenderingStats, OnDetailedStats and RollStatsWindow, and are only touched under statsLock.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Runtime;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Guest.Utils;
using ImGuiNET;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ZalmeTro.Guest.UI;
using ZalmeTro.Network.Protocol;
using Vortice.Direct3D;

namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene
{
    /// <summary>
    /// Rewrites a 32bpp ARGB cursor bitmap in place using an optional mask bitmap. In memory each
    /// pixel is stored as B, G, R, A, so index + 3 is alpha. A bright mask pixel makes the colour
    /// pixel fully transparent. Pixels with zero alpha but some colour are made opaque, so colour
    /// data that carries no alpha still shows.
    /// </summary>
    private static void ApplyCursorMask(Bitmap bitmap, IntPtr hbmMask)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The managed copy is sized from the absolute stride, and each row offset below uses the
        // same value, so the buffer is treated as top-down rows whatever the sign of the stride.
        var pixels = new byte[Math.Abs(data.Stride) * bitmap.Height];
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            using var mask = hbmMask != IntPtr.Zero ? System.Drawing.Image.FromHbitmap(hbmMask) : null;
            // Mask rows are capped at the bitmap height, so only the top bitmap.Height rows of a
            // double-height mask are ever read.
            var maskHeight = mask == null ? 0 : Math.Min(bitmap.Height, mask.Height >= bitmap.Height * 2 ? bitmap.Height : mask.Height);
            var maskWidth = mask == null ? 0 : Math.Min(bitmap.Width, mask.Width);

            for (var y = 0; y < bitmap.Height; y++)
            {
                var rowOffset = y * Math.Abs(data.Stride);
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var index = rowOffset + x * 4;
                    var isColorDefinedTransparency = false;
                    if (mask != null && x < maskWidth && y < maskHeight)
                    {
                        var maskPixel = mask.GetPixel(x, y);
                        // A mask pixel counts as "transparent" only when all three channels are
                        // above 127. Example: mask (200,200,200) clears the pixel to 0,0,0,0,
                        // while (200,100,200) leaves it to the alpha checks below.
                        isColorDefinedTransparency = maskPixel.R > 127 && maskPixel.G > 127 && maskPixel.B > 127;
                    }

                    if (isColorDefinedTransparency)
                    {
                        pixels[index] = 0;
                        pixels[index + 1] = 0;
                        pixels[index + 2] = 0;
                        pixels[index + 3] = 0;
                        continue;
                    }

                    // Example: a pixel stored as B=40, G=40, R=40, A=0 gets A=255 and is shown as
                    // dark grey; a pixel stored as 0,0,0,0 falls through and stays fully
                    // transparent.
                    if (pixels[index + 3] == 0)
                    {
                        if (pixels[index] != 0 || pixels[index + 1] != 0 || pixels[index + 2] != 0)
                        {
                            pixels[index + 3] = 255;
                            continue;
                        }
                    }

                    if (pixels[index + 3] == 0)
                    {
                        pixels[index] = 0;
                        pixels[index + 1] = 0;
                        pixels[index + 2] = 0;
                    }
                }
            }

            // Writes the edited buffer back before UnlockBits in the finally block commits it to
            // the bitmap.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Disposes the shader view before the texture it was created from, then zeroes the handle,
    /// size and hotspot fields so no stale cursor geometry remains.
    /// </summary>
    private void ReleaseCursorResources()
    {
        cursorShaderView?.Dispose();
        cursorShaderView = null;
        cursorTexture?.Dispose();
        cursorTexture = null;
        cursorBitmapHandle = IntPtr.Zero;
        cursorWidth = 0;
        cursorHeight = 0;
        cursorHotspotX = 0;
        cursorHotspotY = 0;
    }

    /// <summary>
    /// Maps the fps menu index to a frame rate. Example: 0 gives 15, 1 gives 30, 2 gives 45, and
    /// any other value (including negatives or 3+) gives 60.
    /// </summary>
    private int GetTargetFps()
    {
        return fpsIndex switch
        {
            0 => 15,
            1 => 30,
            2 => 45,
            _ => 60
        };
    }

    /// <summary>
    /// DateTime.MinValue is the "never marked" sentinel. Otherwise the hazard counts as recent for
    /// 4 seconds: marked at t, it reads true at t+3.9 s and false at t+4.1 s.
    /// </summary>
    private bool HasRecentHazard()
    {
        if (lastHazardTimeUtc != DateTime.MinValue)
        {
            return (DateTime.UtcNow - lastHazardTimeUtc).TotalSeconds <= 4;
        }

        return false;
    }

    private void MarkHazard()
    {
        lastHazardTimeUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A negative observed fps is clamped to 0, and BlendMovingAverage then treats 0 as "no sample"
    /// and returns the current value unchanged.
    /// </summary>
    private float SmoothFps(float currentValue, float observedFps)
    {
        return BlendMovingAverage(currentValue, Math.Max(0f, observedFps));
    }

    private static double ClampNonNegative(double value)
    {
        return value < 0 ? 0 : value;
    }

    /// <summary>
    /// Exponential moving average with weight 0.18 on the new sample. A non-positive sample keeps
    /// the old value, and a non-positive old value is seeded directly with the sample. Example:
    /// current 60, instant 50 gives 60*0.82 + 50*0.18 = 58.2.
    /// </summary>
    private static float BlendMovingAverage(float currentValue, float instantValue)
    {
        if (instantValue <= 0f)
        {
            return currentValue;
        }

        if (currentValue <= 0f)
        {
            return instantValue;
        }

        return (float)(currentValue * (1.0 - 0.18) + instantValue * 0.18);
    }

    /// <summary>
    /// Renders the remote frame via RenderRemoteSurface.
    /// </summary>
    private void RenderRemoteFrame()
    {
        // With no runtime there is nothing to draw, and the surface stats are left as they were.
        if (remoteRuntime == null)
        {
            return;
        }

        // The options are rebuilt on every call, so the hazard window, colour range and latency
        // averages passed here are always the latest values. Bicubic scaling is allowed unless the
        // app reports fullscreen, including when imGuiApp is null.
        remoteRuntime.RenderRemoteSurface(new ClientRemoteSurfaceRenderOptions
        {
            IsGpuDeviceRecoveryInProgress = isGpuRecovering,
            IsWithinPlaneResizeHazardWindow = IsResizeHazardActive(),
            IsVideoInputLimitedRange = IsLimitedColorRange(),
            AllowBicubicScaling = imGuiApp?.IsFullscreen != true,
            PreferPointSamplingForCpuNv12 = true,
            ServerLatencyMs = serverLatencyAvgMs,
            TransportLatencyMs = transportLatencyAvgMs,
            DecodeLatencyMs = decodeLatencyAvgMs,
            BeginGraphicsDeviceRecovery = (reason, texWidth, texHeight) => RequestGraphicsRecovery(reason, texWidth, texHeight),
            RequestRenderIfVideoWorkRemains = () => RequestRenderIfPending(),
            ReportRenderMetrics = remoteRuntime.ReportRenderMetrics,
            OnFramePresented = HandleFramePresented
        });

        // Runs after the render call whenever a runtime exists, so the size, timing and
        // frame-count fields are refreshed from the surface even when no presented-frame callback
        // ran.
        SyncSurfaceStats();
    }

    /// <summary>
    /// Callback for a presented frame. Besides copying the frame's sizes and timings, it sets
    /// hasPendingMetrics and updates the frame-received and frame-rate state.
    /// </summary>
    private void HandleFramePresented(ClientRemoteSurfaceFramePresented frame)
    {
        remoteWidth = frame.ServerWidth;
        remoteHeight = frame.ServerHeight;
        videoWidth = frame.VideoWidth;
        videoHeight = frame.VideoHeight;

        lastFrameCaptureTime = frame.LastFrameCaptureTime;
        lastFrameRenderCompleteTime = frame.LastFrameRenderCompleteTime;
        frameCount = frame.FrameCount;
        hasPendingMetrics = true;

        MarkFrameReceived();
        UpdateFrameRate();
    }

    /// <summary>
    /// Pulls the same size and timing fields as HandleFramePresented, but straight from the
    /// runtime's render surface. It returns early without touching anything when either the runtime
    /// or the surface is null.
    /// </summary>
    private void SyncSurfaceStats()
    {
        var surface = remoteRuntime?.RenderSurface;
        if (surface == null)
        {
            return;
        }

        remoteWidth = surface.ServerWidth;
        remoteHeight = surface.ServerHeight;
        videoWidth = surface.VideoWidth;
        videoHeight = surface.VideoHeight;

        lastFrameCaptureTime = surface.LastFrameCaptureTime;
        lastFrameRenderCompleteTime = surface.LastFrameRenderCompleteTime;
        frameCount = surface.FrameCount;
    }

    /// <summary>
    /// Closes a stats window once at least 2000 ms have passed since lastFrameTimestamp. Both shown
    /// callers hold statsLock around it. Example: with the window starting at 10000, a call at
    /// 11999 returns early and a call at 12000 publishes the averages and resets the sums.
    /// </summary>
    private void RollStatsWindow(long nowUnixMs)
    {
        if (lastFrameTimestamp == 0)
        {
            // The first call only seeds the window start, so the first window measures from the
            // first sample rather than from zero.
            lastFrameTimestamp = nowUnixMs;
            return;
        }

        // 2초 윈도우에서 평균 → 1Hz UI 갱신이 던지는 스텝(±0.5)을 감쇠시킨다.
        if (nowUnixMs - lastFrameTimestamp < 2000)
        {
            return;
        }

        // Decode fps is smoothed twice: the window mean is blended into decodeFpsAverage, and that
        // result is blended again into smoothedDecodeFps. Example: samples 58, 60 and 62 give a
        // mean of 60; with decodeFpsAverage at 50 it becomes 51.8.
        if (decodeFpsSampleCount > 0)
        {
            float decodeFps = (float)(decodeFpsSum / decodeFpsSampleCount);
            decodeFpsAverage = BlendMovingAverage(decodeFpsAverage, decodeFps);
            smoothedDecodeFps = SmoothFps(smoothedDecodeFps, decodeFpsAverage);
        }

        // Each average is published only when detailed samples arrived in this window. Otherwise
        // the previous averages stay on display instead of dropping to zero.
        if (detailedStatsCount > 0)
        {
            averageE2eLatencyMs = (long)Math.Round(e2eLatencySum / detailedStatsCount);
            freshnessLagAvgMs = freshnessLagSum / detailedStatsCount;
            serverLatencyAvgMs = serverLatencySum / detailedStatsCount;
            transportLatencyAvgMs = transportLatencySum / detailedStatsCount;
            decodeQueueLatencyAvgMs = decodeQueueLatencySum / detailedStatsCount;
            renderQueueLatencyAvgMs = renderQueueLatencySum / detailedStatsCount;
            clientQueueLatencyAvgMs = clientQueueLatencySum / detailedStatsCount;
            decodeLatencyAvgMs = decodeLatencySum / detailedStatsCount;
            renderLatencyAvgMs = renderLatencySum / detailedStatsCount;
            presentLatencyAvgMs = presentLatencySum / detailedStatsCount;
            averageBitrate = (long)Math.Round(bitrateSum / detailedStatsCount);
        }

        // All sums and counts are reset even when one source had no samples, so the next window
        // starts empty. The window start then moves to now.
        decodeFpsSampleCount = 0;
        decodeFpsSum = 0;
        detailedStatsCount = 0;
        e2eLatencySum = 0;
        userVisibleLatencySum = 0;
        freshnessLagSum = 0;
        serverLatencySum = 0;
        transportLatencySum = 0;
        decodeQueueLatencySum = 0;
        renderQueueLatencySum = 0;
        clientQueueLatencySum = 0;
        decodeLatencySum = 0;
        renderLatencySum = 0;
        presentLatencySum = 0;
        bitrateSum = 0;
        lastFrameTimestamp = nowUnixMs;

        SignalFrameWorker();
    }

    /// <summary>
    /// Adds one decode-fps sample under the lock. The sample is added before the roll check, so it
    /// counts toward the window that may close on this very call.
    /// </summary>
    private void OnRenderingStats(RenderingStats stats)
    {
        lock (statsLock)
        {
            long nowUnixMs = TimeSync.GetCurrentUnixMs();
            // Seeds the window start if it is still unset. As a result, RollStatsWindow's own
            // seeding branch does not return early on this path.
            if (lastFrameTimestamp == 0)
            {
                lastFrameTimestamp = nowUnixMs;
            }

            decodeFpsSum += stats.DecodeFps;
            decodeFpsSampleCount++;

            RollStatsWindow(nowUnixMs);
        }
    }

    /// <summary>
    /// An empty list clears the clipboard state. Otherwise the names are copied into a new list, so
    /// later changes to the caller's list do not affect what RequestPaste sees.
    /// </summary>
    private void SetClipboardFiles(List<string> fileNames)
    {
        if (fileNames.Count == 0)
        {
            hasClipboardFiles = false;
            clipboardFileNames.Clear();
            Console.WriteLine("[ScreenScene] Server clipboard cleared (no files)");
            return;
        }
        
        hasClipboardFiles = true;
        clipboardFileNames = new List<string>(fileNames);
        
        Console.WriteLine($"[ScreenScene] Server has {fileNames.Count} files in clipboard");
    }

    /// <summary>
    /// Closes the progress form on its own UI thread through Control.Invoke, which blocks until
    /// CompleteProgressForm returns. The clipboard state is cleared whether or not that close
    /// succeeds.
    /// </summary>
    private void OnPasteCompleted(int fileCount, long totalBytes)
    {
        Console.WriteLine($"[ScreenScene] Paste complete: {fileCount} files, {totalBytes} bytes");

        try
        {
            if (transferProgressForm != null && !transferProgressForm.IsDisposed)
            {
                transferProgressForm.Invoke(new Action(CompleteProgressForm));
                // Only reached if Invoke did not throw. If it throws, the field keeps its
                // reference and the error is just logged.
                transferProgressForm = null;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ScreenScene] TransferProgressForm close error: " + ex.Message);
        }
        
        hasClipboardFiles = false;
        clipboardFileNames.Clear();
    }

    /// <summary>
    /// Needs both the flag and a non-empty name list before it asks for a paste target.
    /// </summary>
    private void RequestPaste()
    {
        if (!hasClipboardFiles || clipboardFileNames.Count == 0)
        {
            Console.WriteLine("[ScreenScene] No files to paste");
            return;
        }
        
        Console.WriteLine($"[ScreenScene] Paste requested for {clipboardFileNames.Count} files");
        
        // The destination is the folder of the current Explorer window. When none is found, the
        // user is notified and no transfer is requested, so the clipboard state stays as it was.
        var destinationPath = ExplorerPathHelper.GetCurrentExplorerPath();
        if (string.IsNullOrEmpty(destinationPath))
        {
            ShowNotification(
                "저장 위치 확인 실패",
                "파일을 저장할 위치를 찾을 수 없습니다. 탐색기에서 저장할 폴더를 연 뒤 다시 시도하세요.",
                () => { },
                true);
            return;
        }
        
        Console.WriteLine("[ScreenScene] Destination path: " + destinationPath);

        // The clipboard state is not cleared here; the shown code clears it in OnPasteCompleted.
        // The log lines below run as soon as this call returns.
        PasteFilesToPathAsync(destinationPath);
        Console.WriteLine($"[ScreenScene] File transfer requested: {clipboardFileNames.Count} files");
        Console.WriteLine("[ScreenScene] Waiting for server response...");
    }

    /// <summary>
    /// Stores the latest detailed stats and accumulates per-stage latency sums for the current
    /// window. It also raises the hazard mark when frames were dropped or any queue or present
    /// stage is slow.
    /// </summary>
    private void OnDetailedStats(ZalmeTro.Guest.Rendering.DetailedStats stats)
    {
        // On the first stats object, statsRepaintsLeft is set atomically to 3. Note that
        // detailedStats itself is assigned outside the lock.
        if (detailedStats == null)
        {
            Interlocked.Exchange(ref statsRepaintsLeft, 3);
        }

        detailedStats = stats;
        
        lock (statsLock)
        {
            long nowUnixMs = TimeSync.GetCurrentUnixMs();
            if (lastFrameTimestamp == 0)
            {
                lastFrameTimestamp = nowUnixMs;
            }

            // Update actual string properties
            hardwareAccelMode = stats.HardwareAccel ?? "Unknown";
            pixelFormatName = stats.PixelFormat ?? "";
            decodePathName = stats.DecodePath ?? "unknown";
            // 구간 지연 메트릭은 비정상 시간 동기화(오프셋 이상) 등으로 가끔 음수가 들어오는데,
            // 그대로 누적하면 평균이 음수가 되어 표시가 0으로 꺾이고 복구·품질 경보가 틀어진다.
            // 진단 계측이므로 표시·경보 평균 계산에 넣기 전에 음수를 0으로 정규화한다.
            e2eLatencySum += ClampNonNegative(stats.E2ELatencyMs);
            userVisibleLatencySum += ClampNonNegative(stats.UserVisibleLatencyMs);
            freshnessLagSum += ClampNonNegative(stats.FreshnessLagMs);
            serverLatencySum += ClampNonNegative(stats.ServerLatencyMs);
            transportLatencySum += ClampNonNegative(stats.TransportLatencyMs);
            decodeQueueLatencySum += ClampNonNegative(stats.DecodeQueueLatencyMs);
            renderQueueLatencySum += ClampNonNegative(stats.RenderQueueLatencyMs);
            clientQueueLatencySum += ClampNonNegative(stats.ClientQueueLatencyMs);
            decodeLatencySum += ClampNonNegative(stats.DecodeLatencyMs);
            renderLatencySum += ClampNonNegative(stats.RenderLatencyMs);
            presentLatencySum += ClampNonNegative(stats.PresentLatencyMs);
            // Bitrate is summed as received, without the non-negative clamp used for the latency
            // stages.
            bitrateSum += stats.AverageBitrate;
            detailedStatsCount++;

            // A hazard is raised when the dropped-frame counter rose since the last sample, when
            // the decode queue is at least 80 ms, or when the render queue or present stage is at
            // least 25 ms. Example: dropped frames 10 then 12 marks a hazard, and a counter that
            // falls back to 0 does not.
            if (stats.DroppedFrames > lastDroppedFrames ||
                ClampNonNegative(stats.DecodeQueueLatencyMs) >= 80 ||
                ClampNonNegative(stats.RenderQueueLatencyMs) >= 25 ||
                ClampNonNegative(stats.PresentLatencyMs) >= 25)
            {
                MarkHazard();
            }

            // The dropped-frame baseline and the FEC figures hold the latest sample only; they are
            // not averaged over the window.
            lastDroppedFrames = stats.DroppedFrames;
            fecPacketLossRate = stats.FecPacketLossRate;
            fecLostPackets = stats.FecLostPackets;
            fecTotalPackets = stats.FecTotalPackets;
            fecParityPackets = stats.FecParityPackets;

            RollStatsWindow(nowUnixMs);
        }
    }

    /// <summary>
    /// Returns early when there is no runtime or no known video size.
    /// </summary>
    private void UpdatePointerMapping()
    {
        if (remoteRuntime == null || videoWidth == 0 || videoHeight == 0)
            return;

        var io = ImGui.GetIO();
        // A left click that ImGui did not capture closes the settings menu together with its
        // quality and fps popups, and also closes the shutdown menu.
        if (io.MouseClicked[0] && !io.WantCaptureMouse)
        {
            if (isSettingsMenuOpen)
            {
                isSettingsMenuOpen = false;
                isQualityMenuOpen = false;
                fpsPopupOpen = false;
            }

            if (isShutdownMenuOpen)
            {
                isShutdownMenuOpen = false;
            }
        }

        if (io.WantCaptureMouse || io.WantCaptureKeyboard)
        {
            if (ImGui.IsAnyItemHovered())
                return;
        }

        // Non-positive render sizes become 1, so after this point (except on the early returns
        // above) both fields hold a positive extent.
        if (videoRenderWidth <= 0) videoRenderWidth = 1.0f;
        if (videoRenderHeight <= 0) videoRenderHeight = 1.0f;
    }

    private void SendMouseMove(int x, int y)
    {
        // Normally the move is flagged absolute. In fps mouse mode only Move is set, so the x and
        // y values are not flagged as absolute.
        var flags = MouseEventFlags.Move | MouseEventFlags.Absolute;
        if (fpsMouseMode)
            flags = MouseEventFlags.Move;

        var packet = new MouseInputPacket
        {
            Flags = flags,
            X = x,
            Y = y,
            Data = 0
        };
        remoteRuntime?.SendMouseInput(packet);
    }

    /// <summary>
    /// Button events are always sent with Absolute, using the given coordinates. Only the first
    /// three sends are logged, while the counter keeps growing.
    /// </summary>
    private void SendMouseButton(MouseEventFlags button, int x, int y)
    {
        var packet = new MouseInputPacket
        {
            Flags = button | MouseEventFlags.Absolute,
            X = x,
            Y = y,
            Data = 0
        };
        remoteRuntime?.SendMouseInput(packet);
        
        if (loggedMouseButtonCount < 3)
        {
            Console.WriteLine($"[INPUT] Mouse button sent: {button} at ({x}, {y})");
        }
        loggedMouseButtonCount++;
    }

    /// <summary>
    /// The wheel amount travels in Data, alongside the absolute pointer position.
    /// </summary>
    private void SendMouseWheel(int x, int y, int delta)
    {
        var packet = new MouseInputPacket
        {
            Flags = MouseEventFlags.Wheel | MouseEventFlags.Absolute,
            X = x,
            Y = y,
            Data = delta
        };
        remoteRuntime?.SendMouseInput(packet);
    }

    /// <summary>
    /// Edge-detects key state against pressedKeys, so each key sends one down on press and one up
    /// on release rather than repeating every poll. The key array is rebuilt on every call.
    /// </summary>
    private void PollKeyboardState()
    {
        var keys = new[]
        {
            ImGuiKey.A, ImGuiKey.B, ImGuiKey.C, ImGuiKey.D, ImGuiKey.E,
            ImGuiKey.F, ImGuiKey.G, ImGuiKey.H, ImGuiKey.I, ImGuiKey.J,
            ImGuiKey.K, ImGuiKey.L, ImGuiKey.M, ImGuiKey.N, ImGuiKey.O,
            ImGuiKey.P, ImGuiKey.Q, ImGuiKey.R, ImGuiKey.S, ImGuiKey.T,
            ImGuiKey.U, ImGuiKey.V, ImGuiKey.W, ImGuiKey.X, ImGuiKey.Y, ImGuiKey.Z,

            ImGuiKey._0, ImGuiKey._1, ImGuiKey._2, ImGuiKey._3, ImGuiKey._4,
            ImGuiKey._5, ImGuiKey._6, ImGuiKey._7, ImGuiKey._8, ImGuiKey._9,

            ImGuiKey.F1, ImGuiKey.F2, ImGuiKey.F3, ImGuiKey.F4, ImGuiKey.F5,
            ImGuiKey.F6, ImGuiKey.F7, ImGuiKey.F8, ImGuiKey.F9, ImGuiKey.F10,
            ImGuiKey.F11, ImGuiKey.F12,

            ImGuiKey.Tab, ImGuiKey.Enter, ImGuiKey.Escape, ImGuiKey.Backspace, ImGuiKey.Delete,
            ImGuiKey.Space, ImGuiKey.Insert, ImGuiKey.Home, ImGuiKey.End, ImGuiKey.PageUp, ImGuiKey.PageDown,
            ImGuiKey.LeftArrow, ImGuiKey.RightArrow, ImGuiKey.UpArrow, ImGuiKey.DownArrow,
            ImGuiKey.LeftCtrl, ImGuiKey.RightCtrl, ImGuiKey.LeftShift, ImGuiKey.RightShift,
            ImGuiKey.LeftAlt, ImGuiKey.RightAlt,

            ImGuiKey.Apostrophe, ImGuiKey.Comma, ImGuiKey.Minus, ImGuiKey.Period, ImGuiKey.Slash,
            ImGuiKey.Semicolon, ImGuiKey.Equal, ImGuiKey.LeftBracket, ImGuiKey.Backslash, ImGuiKey.RightBracket, ImGuiKey.GraveAccent,

            ImGuiKey.Keypad0, ImGuiKey.Keypad1, ImGuiKey.Keypad2, ImGuiKey.Keypad3, ImGuiKey.Keypad4,
            ImGuiKey.Keypad5, ImGuiKey.Keypad6, ImGuiKey.Keypad7, ImGuiKey.Keypad8, ImGuiKey.Keypad9,
            ImGuiKey.KeypadDecimal, ImGuiKey.KeypadDivide, ImGuiKey.KeypadMultiply, ImGuiKey.KeypadSubtract,
            ImGuiKey.KeypadAdd, ImGuiKey.KeypadEnter
        };

        foreach (var key in keys)
        {
            var isDown = ImGui.IsKeyDown(key);
            var wasDown = pressedKeys.Contains(key);

            // Down edge: the key is recorded first and then sent with isKeyUp false. The else
            // branch handles the matching up edge and removes the key.
            if (isDown && !wasDown)
            {
                pressedKeys.Add(key);
                SendKey(key, false);
            }
            else if (!isDown && wasDown)
            {
                pressedKeys.Remove(key);
                SendKey(key, true);
            }
        }
    }

    /// <summary>
    /// Keys with no virtual-key mapping (code 0) are dropped silently.
    /// </summary>
    private void SendKey(ImGuiKey key, bool isKeyUp)
    {
        var vk = MapImGuiKeyToVirtualKey(key);
        if (vk == 0) return;
        
        remoteRuntime?.SendKeyboardInput(vk, isKeyUp);
        
        // Logs Escape, Enter, Tab and any code of 112 or higher. That range covers F1 through F12,
        // but also the left and right modifiers and the punctuation keys, since their codes are
        // also above 112.
        if (vk == 27 || vk == 13 || vk == 9 || vk >= 112)
        {
            Console.WriteLine($"[INPUT] Keyboard: {key} ({vk}) {(isKeyUp ? "UP" : "DOWN")}");
        }
    }

    /// <summary>
    /// Translates ImGui keys to Windows virtual-key codes. Digits and letters use the character
    /// codes of '0'–'9' and 'A'–'Z'. Left and right modifiers get separate codes. KeypadEnter
    /// shares Enter's 13 and KeypadEqual shares Equal's 0xBB, so the remote side cannot tell them
    /// apart. Unlisted keys return 0.
    /// </summary>
    private ushort MapImGuiKeyToVirtualKey(ImGuiKey key)
    {
        return key switch
        {
            ImGuiKey.Tab => 9,
            ImGuiKey.LeftArrow => 37,
            ImGuiKey.RightArrow => 39,
            ImGuiKey.UpArrow => 38,
            ImGuiKey.DownArrow => 40,
            ImGuiKey.PageUp => 33,
            ImGuiKey.PageDown => 34,
            ImGuiKey.Home => 36,
            ImGuiKey.End => 35,
            ImGuiKey.Insert => 45,
            ImGuiKey.Delete => 46,
            ImGuiKey.Backspace => 8,
            ImGuiKey.Space => 32,
            ImGuiKey.Enter => 13,
            ImGuiKey.Escape => 27,
            ImGuiKey.LeftCtrl => 162,
            ImGuiKey.LeftShift => 160,
            ImGuiKey.LeftAlt => 164,
            ImGuiKey.LeftSuper => 91,
            ImGuiKey.RightCtrl => 163,
            ImGuiKey.RightShift => 161,
            ImGuiKey.RightAlt => 165,
            ImGuiKey.RightSuper => 92,
            ImGuiKey.Menu => 93,
            ImGuiKey.LeftBracket => 219,
            ImGuiKey.Backslash => 220,
            ImGuiKey.RightBracket => 221,
            ImGuiKey.GraveAccent => 192,
            ImGuiKey.CapsLock => 20,
            ImGuiKey.ScrollLock => 145,
            ImGuiKey.NumLock => 144,
            ImGuiKey.PrintScreen => 44,
            ImGuiKey.Pause => 19,
            ImGuiKey._0 => 0x30,
            ImGuiKey._1 => 0x31,
            ImGuiKey._2 => 0x32,
            ImGuiKey._3 => 0x33,
            ImGuiKey._4 => 0x34,
            ImGuiKey._5 => 0x35,
            ImGuiKey._6 => 0x36,
            ImGuiKey._7 => 0x37,
            ImGuiKey._8 => 0x38,
            ImGuiKey._9 => 0x39,
            ImGuiKey.A => 0x41,
            ImGuiKey.B => 0x42,
            ImGuiKey.C => 0x43,
            ImGuiKey.D => 0x44,
            ImGuiKey.E => 0x45,
            ImGuiKey.F => 0x46,
            ImGuiKey.G => 0x47,
            ImGuiKey.H => 0x48,
            ImGuiKey.I => 0x49,
            ImGuiKey.J => 0x4A,
            ImGuiKey.K => 0x4B,
            ImGuiKey.L => 0x4C,
            ImGuiKey.M => 0x4D,
            ImGuiKey.N => 0x4E,
            ImGuiKey.O => 0x4F,
            ImGuiKey.P => 0x50,
            ImGuiKey.Q => 0x51,
            ImGuiKey.R => 0x52,
            ImGuiKey.S => 0x53,
            ImGuiKey.T => 0x54,
            ImGuiKey.U => 0x55,
            ImGuiKey.V => 0x56,
            ImGuiKey.W => 0x57,
            ImGuiKey.X => 0x58,
            ImGuiKey.Y => 0x59,
            ImGuiKey.Z => 0x5A,
            ImGuiKey.F1 => 0x70,
            ImGuiKey.F2 => 0x71,
            ImGuiKey.F3 => 0x72,
            ImGuiKey.F4 => 0x73,
            ImGuiKey.F5 => 0x74,
            ImGuiKey.F6 => 0x75,
            ImGuiKey.F7 => 0x76,
            ImGuiKey.F8 => 0x77,
            ImGuiKey.F9 => 0x78,
            ImGuiKey.F10 => 0x79,
            ImGuiKey.F11 => 0x7A,
            ImGuiKey.F12 => 0x7B,
            ImGuiKey.Apostrophe => 0xDE,
            ImGuiKey.Comma => 0xBC,
            ImGuiKey.Minus => 0xBD,
            ImGuiKey.Period => 0xBE,
            ImGuiKey.Slash => 0xBF,
            ImGuiKey.Semicolon => 0xBA,
            ImGuiKey.Equal => 0xBB,
            ImGuiKey.Keypad0 => 96,
            ImGuiKey.Keypad1 => 97,
            ImGuiKey.Keypad2 => 98,
            ImGuiKey.Keypad3 => 99,
            ImGuiKey.Keypad4 => 100,
            ImGuiKey.Keypad5 => 101,
            ImGuiKey.Keypad6 => 102,
            ImGuiKey.Keypad7 => 103,
            ImGuiKey.Keypad8 => 104,
            ImGuiKey.Keypad9 => 105,
            ImGuiKey.KeypadDecimal => 110,
            ImGuiKey.KeypadDivide => 111,
            ImGuiKey.KeypadMultiply => 106,
            ImGuiKey.KeypadSubtract => 109,
            ImGuiKey.KeypadAdd => 107,
            ImGuiKey.KeypadEnter => 13,
            ImGuiKey.KeypadEqual => 0xBB, 
            _ => 0
        };
    }

    /// <summary>
    /// Re-evaluates mouse confinement and fps mouse state before notifying the runtime. A minimize
    /// reports a 30-second lease, and a restore reports a 3-second settle window.
    /// </summary>
    private void HandleWindowMinimizedChanged(bool minimized)
    {
        UpdateMouseConfine();
        UpdateFpsMouseState();

        string reason = minimized ? "window_minimized" : "window_restore_settle";
        TimeSpan lease = minimized ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(3);

        remoteRuntime?.NotifyWindowInteractionStateChanged(reason, minimized: minimized, settleWindow: lease);
        
        // Minimizing always turns off the system keyboard interceptor. Restoring turns it back on
        // only when connected and keyboard interception is wanted, so a restore never enables it
        // on its own.
        if (minimized)
        {
            remoteRuntime?.SetSystemKeyboardInterceptorEnabled(enabled: false);
            Console.WriteLine("[ScreenScene] Window minimized: keyboard hook disabled");
        }
        else
        {
            if (isConnected && isInterceptingKeyboard)
            {
                remoteRuntime?.SetSystemKeyboardInterceptorEnabled(enabled: true);
                Console.WriteLine("[ScreenScene] Window restored: keyboard hook enabled");
            }
        }
    }

    /// <summary>
    /// Focus changes only refresh mouse confinement and the fps mouse state; they send nothing to
    /// the runtime.
    /// </summary>
    private void HandleWindowFocusChanged(bool focused)
    {
        UpdateMouseConfine();
        UpdateFpsMouseState();
    }

    /// <summary>
    /// Sends a scaled relative move only while fps mouse is active, the runtime exists, the session
    /// is connected and the window has focus.
    /// </summary>
    private void SendRelativeMouseMove(int deltaX, int deltaY)
    {
        if (!fpsMouseActive || remoteRuntime == null || !isConnected || imGuiApp?.IsWindowFocused != true)
            return;

        // Each axis has its own remainder field passed by ref, so ScaleMouseDelta can carry state
        // between calls for that axis.
        int mappedDeltaX = ScaleMouseDelta(deltaX, ref fpsMouseRemainderX);
        int mappedDeltaY = ScaleMouseDelta(deltaY, ref fpsMouseRemainderY);
        // When both scaled deltas are zero, nothing is sent and the cursor is not recentred.
        if (mappedDeltaX == 0 && mappedDeltaY == 0)
        {
            return;
        }

        remoteRuntime.HandleMouseInput(new RemotePointerInput(
            mappedDeltaX,
            mappedDeltaY,
            MouseEventFlags.Move,
            0));
        RecenterFpsCursor();
    }

    /// <summary>
    /// Rounds a size down to an even number, with a floor of 2 for positive inputs. Example: 1081
    /// gives 1080, 1 gives 2, and 0 or any negative value gives 0.
    /// </summary>
    private static int EnsureEvenDimension(int value)
    {
        if (value <= 0)
        {
            return 0;
        }

        return Math.Max(2, value & ~1);
    }

    /// <summary>
    /// Fits the source into the bounds while keeping aspect ratio, and produces even sizes. The
    /// minimum clamps of 320 by 240 can then stretch one side. Example: 2560x1440 into 1920x1200
    /// without upscale scales by 0.75 to 1920x1080. Example: 4000x100 into 1000x1000 scales by 0.25
    /// to 1000x25, and the height is then clamped to 240.
    /// </summary>
    private static (int Width, int Height) ComputeFittedSize(int sourceWidth, int sourceHeight, int boundWidth, int boundHeight, bool allowUpscale)
    {
        sourceWidth = EnsureEvenDimension(sourceWidth);
        sourceHeight = EnsureEvenDimension(sourceHeight);
        boundWidth = EnsureEvenDimension(boundWidth);
        boundHeight = EnsureEvenDimension(boundHeight);

        // If any input is non-positive after evening, the source size is returned raised to at
        // least 320x240, and the bounds are ignored.
        if (sourceWidth <= 0 || sourceHeight <= 0 || boundWidth <= 0 || boundHeight <= 0)
        {
            return (Math.Max(320, sourceWidth), Math.Max(240, sourceHeight));
        }

        var scale = Math.Min((double)boundWidth / sourceWidth, (double)boundHeight / sourceHeight);
        if (!allowUpscale)
        {
            scale = Math.Min(scale, 1.0);
        }

        var newWidth = EnsureEvenDimension((int)Math.Floor(sourceWidth * scale));
        var newHeight = EnsureEvenDimension((int)Math.Floor(sourceHeight * scale));

        // The upper clamp limits are at least the minimums, so Math.Clamp never gets a max below
        // its min even for small bounds.
        var finalWidth = Math.Clamp(newWidth, 320, Math.Max(320, boundWidth));
        newHeight = Math.Clamp(newHeight, 240, Math.Max(240, boundHeight));

        return (finalWidth, newHeight);
    }

    /// <summary>
    /// Prefers the app's client-area size when both values are positive. Otherwise it uses the
    /// ImGui main viewport size, floored to 1 so callers always get a non-zero size.
    /// </summary>
    private System.Numerics.Vector2 GetClientSize()
    {
        int clientWidth = 0, clientHeight = 0;
        if (imGuiApp != null)
        {
            imGuiApp.TryGetClientSize(out clientWidth, out clientHeight);
        }

        if (clientWidth > 0 && clientHeight > 0)
        {
            return new Vector2(clientWidth, clientHeight);
        }

        Vector2 viewportSize = ImGui.GetMainViewport().Size;
        return new Vector2(
            MathF.Max(1f, viewportSize.X),
            MathF.Max(1f, viewportSize.Y));
    }

    /// <summary>
    /// Evens both sides and returns at least 1 for each. Example: 3 gives 2, 1 gives 2, and 0 or a
    /// negative value gives 1.
    /// </summary>
    private (int Width, int Height) NormalizeSourceSize(int sourceWidth, int sourceHeight)
    {
        sourceWidth = EnsureEvenDimension(sourceWidth);
        sourceHeight = EnsureEvenDimension(sourceHeight);
        return (Math.Max(1, sourceWidth), Math.Max(1, sourceHeight));
    }
}
