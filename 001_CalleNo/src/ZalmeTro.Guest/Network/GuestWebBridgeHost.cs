/*
 * Adapts the static CalleNo.Program state and the ImGuiApp to the IWebBridgeHost contract. Session
 * start and end notices go straight to Program, the tray request is queued onto the app's main
 * thread, and client info is read from the gateway manager with fallbacks when it is absent.
 */
#pragma warning disable CS8618, CS8632
using System;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// Guest WebBridge의 웹 세션 알림, tray, 클라이언트 정보 조회를 담당한다.
    /// Program의 상태 플래그나 gateway 접근은 여기서 한 곳에 묶어 WebBridge와 분리한다.
    /// </summary>
    internal sealed class GuestWebBridgeHost : IWebBridgeHost
    {
        private readonly ImGuiApp _app;

        public GuestWebBridgeHost(ImGuiApp app)
        {
            _app = app;
        }

        public void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string sessionId)
        {
            CalleNo.Program.NotifyWebSessionStarted(loginId, timeBalanceMinutes, sessionId);
        }

        public void NotifyWebSessionEnded()
        {
            CalleNo.Program.NotifyWebSessionEnded();
        }

        public void ShowWindowFromTray()
        {
            // Queued onto the main thread, so this returns before the window is actually shown.
            _app.ExecuteOnMainThread(() => _app.ShowWindowFromTray());
        }

        public WebBridgeClientInfo GetClientInfo()
        {
            // The gateway may be null; the result then reports UniqueId "0", GatewayConnected
            // false and an empty PublicIp instead of failing.
            var gateway = CalleNo.Program.GetGatewayManager();
            return new WebBridgeClientInfo
            {
                Version = typeof(CalleNo.Program).Assembly.GetName().Version?.ToString() ?? "unknown",
                UniqueId = gateway?.UniqueId.ToString() ?? "0",
                GatewayConnected = gateway?.IsConnected ?? false,
                PublicIp = gateway?.PublicIp ?? string.Empty
            };
        }
    }
}
#pragma warning restore CS8618, CS8632
