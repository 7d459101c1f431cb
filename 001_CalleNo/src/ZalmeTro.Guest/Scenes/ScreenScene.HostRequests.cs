/*
 * Sends the screen scene's requests to the remote host and applies the host's replies, using the
 * shared remoteRuntime and fields such as serverInfo, lastFrameReceivedUtc and the
 * scheduled-disconnect flags. Most methods return early when remoteRuntime is null and log
 * exceptions instead of rethrowing them. Screen info is resent only when the resolution changed or
 * a send is forced, and a sound toggle forces that resend. In the host-confirmed disconnect path,
 * UI work that follows an await is routed through imGuiApp.ExecuteOnMainThread. A background loop
 * keeps refreshing the overlay stats, polling faster while its frame flag is set, until it is
 * cancelled.
 */
using ObneFen.Client.Runtime;
using ImGuiNET;
using System.Buffers;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Imaging;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network;
using ZalmeTro.Network.Protocol;
using Vortice.DXGI;
using System.Text.Json;
using System.Net.Http;

namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene : IScene
{
    private async Task RefreshScreenAsync(bool forceSend = false)
    {
        // Without the UI app or the runtime, the refresh is skipped silently.
        if (imGuiApp == null || remoteRuntime is null)
        {
            return;
        }

        try
        {
            // BuildScreenInfo commits the measured resolution as the last one sent and notifies
            // the pipeline when it differs, so the next call compares against this value.
            var screenInfo = BuildScreenInfo(commitSentResolution: true, notifyPipelineOnResolutionChange: true, logDetails: true, out bool resolutionChanged);
            // An unforced call sends only on a real change. A resize from 1920x1080 to 2560x1440
            // sends a packet, and a second call still at 2560x1440 returns here.
            if (!forceSend && !resolutionChanged)
            {
                return;
            }
            var info = ZalmeTro.Network.Protocol.ScreenInfoSerializer.Serialize(in screenInfo);
            await remoteRuntime.SendPacketAsync(PacketType.ScreenInfoRequest, info);
        }
        catch (Exception ex)
        {
            Log.Warning($"SendScreenInfo failed: {ex.Message}");
        }
    }

    private async Task SetSoundEnabledAsync(bool enabled)
    {
        if (remoteRuntime is null)
        {
            return;
        }

        try
        {
            // The audio flag is set on the runtime first. The refresh is then forced, so the
            // packet goes out even when the resolution is unchanged.
            remoteRuntime.SetAudioEnabled(enabled);
            await RefreshScreenAsync(true);
            Console.WriteLine("[ScreenScene] Sound setting sent to server");
        }
        catch (Exception ex)
        {
            Log.Warning($"SendSoundSetting failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Requests the clipboard contents from the host.
    /// </summary>
    private async void SendRequestClipboard(string destinationPath)
    {
        // Because the method is async void, no exception can reach a caller, so the whole body is
        // wrapped and errors go to the console.
        try
        {
            if (remoteRuntime is null)
            {
                Console.WriteLine("[ScreenScene] Pipeline is null, cannot send RequestClipboard");
                return;
            }
            await remoteRuntime.RequestClipboardAsync(destinationPath);
            Console.WriteLine($"[ScreenScene] RequestClipboard sent: {destinationPath}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenScene] SendRequestClipboard error: {ex.Message}");
        }
    }

    /// <summary>
    /// Schedules a disconnect when minutes is above zero and cancels it otherwise. With host
    /// support, local state changes only after the host confirms. Without it, the schedule is kept
    /// locally only.
    /// </summary>
    private async Task SendScheduledDisconnectAsync(int minutes)
    {
        if (remoteRuntime is not null && remoteRuntime.HostSupportsPlannedDisconnect)
        {
            // Zero or negative minutes means cancel. For example, 0 calls
            // CancelScheduledDisconnectAsync and 15 requests a disconnect 15 minutes out.
            bool hostConfirmed = minutes <= 0
                ? await remoteRuntime.CancelScheduledDisconnectAsync()
                : await remoteRuntime.RequestScheduledDisconnectAsync(minutes);
            // The menu closes whether or not the host confirmed.
            isShutdownMenuOpen = false;
            if (!hostConfirmed)
            {
                // On refusal the local schedule is left unchanged. The notice is posted to the
                // main thread because this code runs after an await.
                imGuiApp?.ExecuteOnMainThread(() => ShowHostCannotBeChanged());
                return;
            }

            if (minutes <= 0)
            {
                isScheduledShutdown = false;
                scheduledDisconnectAtUtc = DateTime.MinValue;
                scheduledDisconnectState = ScheduledShutdownStage.Idle;
                isScheduledShutdownPending = false;
                imGuiApp?.ExecuteOnMainThread(() => QueueToast("Disconnect schedule canceled.", 3f));
            }
            else
            {
                isScheduledShutdown = true;
                // The deadline is held in UTC: minutes=15 at 10:00 UTC gives 10:15 UTC.
                scheduledDisconnectAtUtc = DateTime.UtcNow.AddMinutes(minutes);
                scheduledDisconnectState = ScheduledShutdownStage.Connected;
                isScheduledShutdownPending = false;
                imGuiApp?.ExecuteOnMainThread(() => QueueToast($"Disconnect is scheduled in {minutes} minutes.", 3f));
            }
            return;
        }

        // This path covers a null runtime or a host without planned-disconnect support. State is
        // updated locally with no host round trip, and the toast is queued directly.
        if (minutes <= 0)
        {
            isScheduledShutdown = false;
            scheduledDisconnectAtUtc = DateTime.MinValue;
            scheduledDisconnectState = ScheduledShutdownStage.Idle;
            isScheduledShutdownPending = false;
            Console.WriteLine("[ScheduledShutdown] Cancelled");
            QueueToast("예약 종료가 취소되었습니다.", 3f);
        }
        else
        {
            isScheduledShutdown = true;
            scheduledDisconnectAtUtc = DateTime.UtcNow.AddMinutes(minutes);
            scheduledDisconnectState = ScheduledShutdownStage.Connecting;
            isScheduledShutdownPending = false;
            Console.WriteLine($"[ScheduledShutdown] Set to {minutes} minutes from now");
            QueueToast($"{minutes}분 후 예약 종료를 설정했습니다.", 3f);
        }
        isShutdownMenuOpen = false;
    }

    private async Task CleanupStartupFailureAsync()
    {
        // The reason is recorded before the early return below, so it is set even when no remote
        // cleanup is possible.
        SetDisconnectReason("connect_failed");
        string connectionId = activeSessionToken;
        HttpApiHandler apiHandler = CalleNo.Program.GetHttpApiHandler();
        // With no session token or no API handler, there is no session to close remotely.
        if (string.IsNullOrWhiteSpace(connectionId) || apiHandler is null)
        {
            return;
        }

        // All three attempts share one operation id, which is passed in both id arguments along
        // with the attempt number.
        string operationId = "pelletra-startup-failed-" + Guid.NewGuid().ToString("N");
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // The disconnected event is broadcast only on the first successful attempt.
            if (await apiHandler.DisconnectAsync(connectionId, "connect_failed", operationId, operationId, attempt))
            {
                BroadcastDisconnectedEvent();
                return;
            }
            if (attempt < 3)
            {
                // The backoff grows linearly: 500 ms after attempt 1, 1000 ms after attempt 2, and
                // no wait after the last attempt.
                await Task.Delay(500 * attempt);
            }
        }
        Log.Warning("[StartupFailure] Session cleanup failed; use the web disconnect button to retry.");
    }

    /// <summary>
    /// Asks the host for a fresh IDR frame after decoded frames stopped arriving,
    /// or forces a transport reconnect when the stall follows a transport fault.
    /// </summary>
    private async void SendRequestIdrFrame()
    {
        // This guard ignores a stall reported while a recovery is already running. The flag is
        // cleared in the finally block.
        if (isFrameStallRecoveryActive)
        {
            return;
        }

        isFrameStallRecoveryActive = true;
        bool escalated = false;
        try
        {
            try
            {
                // When the runtime reports a recent transport fault, the stall is escalated to a
                // transport reconnect and no IDR frame is requested.
                if (remoteRuntime is not null && remoteRuntime.ShouldEscalateFrameStallToControlReconnect())
                {
                    escalated = true;
                    Guest.Logging.Log.Info("[ScreenScene] Frame stall coincided with recent transport fault - forcing control reconnect");
                    remoteRuntime.ForceTransportReconnect("frame_stall_transport_fault");
                    return;
                }
                Console.WriteLine("[ScreenScene] No decoded frames for a while - requesting IDR refresh...");
                if (remoteRuntime is not null)
                {
                    await remoteRuntime.RequestIdrFrameAsync();
                }
            }
            catch (Exception ex)
            {
                Guest.Logging.Log.Warning("[ScreenScene] RequestIdrFrameAsync failed: " + ex.Message);
            }
        }
        finally
        {
            // After an IDR request, whether it succeeded or failed, the no-frames interval
            // restarts from now. After an escalation, the timestamp is left unchanged.
            if (!escalated)
            {
                lastFrameReceivedUtc = DateTime.UtcNow;
            }
            isFrameStallRecoveryActive = false;
            // The reconnect overlay is hidden on every exit path, including escalation.
            isReconnectOverlayVisible = false;
        }
    }

    /// <summary>
    /// Applies a ServerInfo from the host. It switches the decoder codec, resets frame ordering
    /// when the generation, profile or resolution changed, stores the info, and then signals that
    /// the new generation is ready.
    /// </summary>
    private async Task UpdateServerInfoAsync(ZalmeTro.Network.Protocol.ServerInfo info)
    {
        try
        {
            if (remoteRuntime is not null)
            {
                await ObneFen.Client.Runtime.CodecNegotiator.SwitchDecoderCodec(
                    remoteRuntime,
                    info.Codec,
                    info.Width,
                    info.Height);
            }

            if (serverInfo is not null
                && (serverInfo.Value.Width != info.Width || serverInfo.Value.Height != info.Height))
            {
                Console.WriteLine(
                    $"Resolution changed: " +
                    $"{serverInfo?.Width}x{serverInfo?.Height} -> {info.Width}x{info.Height}");
            }

            bool isFirstServerInfo = serverInfo is null;
            // Only a new GenerationId or ProfileVersion counts as a change here, and the first
            // ServerInfo counts as changed too.
            bool serverInfoChanged = serverInfo is null
                || serverInfo.Value.GenerationId != info.GenerationId
                || serverInfo.Value.ProfileVersion != info.ProfileVersion;
            if (isFirstServerInfo || serverInfoChanged)
            {
                Log.Info(
                    $"[ScreenScene] Video color metadata: " +
                    $"range={ColorRangeName(info.VideoColorRange)} " +
                    $"matrix={ColorMatrixName(info.VideoColorMatrix)} " +
                    $"input={PipelineModeName(info.VideoInputMode)}");
            }

            // A resolution change is tracked on its own because the size can change while
            // generation and profile stay the same. It is false for the first ServerInfo.
            bool resolutionChanged = serverInfo is not null
                && (serverInfo.Value.Width != info.Width || serverInfo.Value.Height != info.Height);

            if (serverInfoChanged || resolutionChanged)
            {
                // The reason string records the new state, for example
                // server_info:generation=7:profile=2:resolution=1920x1080.
                ResetFrameOrdering(
                    $"server_info:" +
                    $"generation={info.GenerationId}:" +
                    $"profile={info.ProfileVersion}:" +
                    $"resolution={info.Width}x{info.Height}",
                    true);
            }

            // The info is stored only after the comparisons above, because they read the previous
            // value.
            serverInfo = info;

            // Generation-ready is sent after the new info is stored, for the first info or any
            // change. An identical repeat sends nothing.
            if ((isFirstServerInfo || serverInfoChanged || resolutionChanged)
                && remoteRuntime is not null)
            {
                await remoteRuntime.SendGenerationReadyAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Error handling ServerInfo: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches a title and message for the welcome popup. A non-success status, network error,
    /// cancellation or malformed JSON falls back to the built-in defaults.
    /// </summary>
    private static async Task<WelcomePopupText> LoadGuestConnectionMessageOverrideAsync()
    {
        try
        {
            using var response = await probeHttpClient.GetAsync(ZalmeTro.Guest.Config.AppConstants.GuestConnectionWelcomeUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new WelcomePopupText(WelcomeTitle, WelcomeMessage);
            }
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            string title   = ReadJsonString(doc.RootElement, "title",   120,  WelcomeTitle);
            string message = ReadJsonString(doc.RootElement, "message", 720,  WelcomeMessage);
            return new WelcomePopupText(title, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Offline or unreachable service: fall back to the default message.
        }
        return new WelcomePopupText(WelcomeTitle, WelcomeMessage);
    }

    private async Task RunOverlayStatsWorkerAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Takes the frame flag and resets it to 0 in one atomic step, so a flag set during
            // UpdateOverlayStats is seen on the next pass.
            bool framePending = Interlocked.Exchange(ref frameWorkerState, 0) != 0;
            UpdateOverlayStats();
            try
            {
                // The loop waits 42 ms when the flag was set and 100 ms otherwise. Cancellation
                // during the wait ends the loop instead of throwing.
                await Task.Delay(framePending ? 42 : 100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
