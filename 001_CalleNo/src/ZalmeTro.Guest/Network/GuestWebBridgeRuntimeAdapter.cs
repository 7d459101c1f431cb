/*
 * Adapts the program's static entry points and its gateway manager to the web-bridge runtime and
 * gateway interfaces. The runtime class forwards version, session token, update and session-reset
 * calls to CalleNo.Program, and shows the out-of-balance warning on the UI thread. The gateway
 * facade looks up the current gateway manager on every call, so it tracks whichever manager exists
 * at that moment. It converts gateway connect results and errors into web-bridge types, and turns
 * the event-based PC-list reply into an awaitable call with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Network;

internal sealed class GuestWebBridgeProductRuntime : IWebBridgeProductRuntime
{
    private readonly ImGuiApp _app;

    public GuestWebBridgeProductRuntime(ImGuiApp app)
    {
        _app = app;
    }

    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version.
    /// </summary>
    public string ProductVersion =>
        typeof(CalleNo.Program).Assembly.GetName().Version?.ToString() ?? "unknown";

    public string LastActiveSessionToken => CalleNo.Program.LastActiveSessionToken;

    public Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason)
        => CalleNo.Program.EnsureUpdateReadyBeforeConnectAsync(reason);

    public void ResetRemoteSessionState(
        bool clearActiveSessionToken,
        bool preserveLoginIdForWebSession,
        string reason)
        => CalleNo.Program.ResetRemoteSessionState(
            clearActiveSessionToken,
            preserveLoginIdForWebSession,
            reason);

    public void NotifyRemoteConnecting(
        string loginId,
        string serverName,
        int pcNumber,
        int remainingMinutes)
        => CalleNo.Program.NotifyRemoteConnecting(
            loginId,
            serverName,
            pcNumber,
            remainingMinutes);

    public void ShowNoTimeBalanceWarningAndOpenChargePage()
    {
        // HTTP bridge callbacks can originate outside the native UI thread.
        _app.ExecuteOnMainThread(() =>
        {
            // Non-blocking balloon when UI is suppressed, a dialog otherwise.
            if (CalleNo.Program.IsUiSuppressed)
            {
                _app.ShowTrayBalloon(
                    "Time balance required",
                    "Please recharge your time.",
                    ToolTipIcon.Warning,
                    3500);
            }
            else
            {
                MessageBox.Show(
                    "Please recharge your time.",
                    "Time balance required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // MessageBox.Show returns only once the dialog is closed, so the charge page opens
            // after the user dismisses it. With the balloon, the page opens straight away.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = AppConstants.ChargePageUrl,
                    UseShellExecute = true,
                });
            }
            catch (Exception error)
            {
                // A failure to launch the page is only logged, so the caller never sees it.
                Console.WriteLine("[HttpApi] Failed to open charge page: " + error.Message);
            }
        });
    }
}

internal sealed class GuestWebBridgeGatewayFacade : IWebBridgeGatewayFacade
{
    /// <summary>
    /// Reports false when no gateway manager exists yet, as well as when it is disconnected.
    /// </summary>
    public bool IsConnected =>
        CalleNo.Program.GetGatewayManager()?.IsConnected == true;

    /// <summary>
    /// Returns the connection state after anonymous initialization finishes, so a completed
    /// initialization can still yield false.
    /// </summary>
    public async Task<bool> EnsureConnectedAsync()
    {
        await CalleNo.Program.InitializeGatewayAnonymous().ConfigureAwait(false);
        return IsConnected;
    }

    public void ResetTransientConnectState(string reason)
        => CalleNo.Program.GetGatewayManager()?.ResetTransientConnectState(reason);

    public IDisposable RequestConnectWithAuth(
        long targetUniqueId,
        string sessionToken,
        Action<WebBridgeGatewayConnectInfo> onConnectInfo,
        Action<string>? onError = null,
        Action<WebBridgeGatewayDecisionError>? onErrorDetailed = null)
    {
        // Unlike IsConnected, a missing gateway manager is an error here. The gateway's callbacks
        // are wrapped so callers receive web-bridge types; plain error strings pass through
        // unchanged.
        var gateway = CalleNo.Program.GetGatewayManager()
            ?? throw new InvalidOperationException("Gateway is not available");
        return gateway.RequestConnectWithAuth(
            targetUniqueId,
            sessionToken,
            info => onConnectInfo(MapConnectInfo(info)),
            onError,
            detail => onErrorDetailed?.Invoke(MapDecisionError(detail)));
    }

    public async Task<IReadOnlyList<WebBridgeGatewayPcInfo>> RequestPcsByFranchiseAsync(
        string franchiseId,
        int timeoutMs)
    {
        var gateway = CalleNo.Program.GetGatewayManager()
            ?? throw new InvalidOperationException("Gateway is not available");
        // Continuations run asynchronously so the awaiting code does not run inline on the thread
        // that raises the gateway event.
        var tcs = new TaskCompletionSource<List<PcInfo>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is declared before it is assigned so the lambda can unsubscribe itself after
        // the first matching reply.
        Action<string, List<PcInfo>>? handler = null;
        handler = (receivedFranchiseId, pcList) =>
        {
            // Ignore replies meant for another franchise.
            if (!string.Equals(receivedFranchiseId, franchiseId, StringComparison.Ordinal)) return;
            if (handler != null) gateway.Gateway.OnPcsByFranchiseReceived -= handler;
            tcs.TrySetResult(pcList);
        };
        // Subscribing before sending the request ensures a fast reply is not missed.
        gateway.Gateway.OnPcsByFranchiseReceived += handler;
        gateway.Gateway.RequestPcsByFranchiseId(franchiseId);
        // On timeout the handler is removed, so a late reply is dropped instead of completing an
        // abandoned task.
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != tcs.Task)
        {
            gateway.Gateway.OnPcsByFranchiseReceived -= handler;
            throw new TimeoutException("Gateway timeout");
        }

        var pcs = await tcs.Task.ConfigureAwait(false);
        return pcs.Select(pc => new WebBridgeGatewayPcInfo
        {
            UniqueId = pc.UniqueId,
            PublicIp = pc.PublicIp,
            Port = pc.Port,
            LoginNum = pc.LoginNum,
            IsInUse = pc.IsInUse,
        }).ToList();
    }

    private static WebBridgeGatewayConnectInfo MapConnectInfo(ConnectInfo info) => new()
    {
        TargetUniqueId = info.TargetUniqueId,
        Ip = info.Ip,
        InsideIp = info.InsideIp,
        Port = info.Port,
        LoginNum = info.LoginNum,
        Name = info.Name,
        Token = info.Token,
        AllowedMinutes = info.AllowedMinutes,
        SessionId = info.SessionId,
        LeaseId = info.LeaseId,
        LeaseExpiresAt = info.LeaseExpiresAt,
        DeviceEpoch = info.DeviceEpoch,
        FinalDecisionSource = info.FinalDecisionSource,
        CanonicalBlockReason = info.CanonicalBlockReason,
    };

    private static WebBridgeGatewayDecisionError MapDecisionError(GatewayDecisionError detail) => new()
    {
        Error = detail.Error,
        Message = detail.Message,
        FinalDecisionSource = detail.FinalDecisionSource,
        CanonicalBlockReason = detail.CanonicalBlockReason,
        DeviceEpochAuthoritySource = detail.DeviceEpochAuthoritySource,
        Retriable = detail.Retriable,
    };
}
