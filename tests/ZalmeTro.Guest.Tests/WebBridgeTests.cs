using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The local web bridge (003): LocalWebSocketServer on Guest3.ini [Server] LocalBridgePort, driving HttpApiHandler.
/// The app's scene, gateway, runtime and host adapters (001) are stood in for by the small recorders below, for what
/// the app's real adapters can't show here: a live remote screen (AppWebBridgeTests runs the bridge over those).
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class WebBridgeTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly Runtime _runtime = new();
    private readonly Gateway _gateway = new();
    private readonly Scene _scene = new();
    private readonly Host _host = new();
    private readonly HttpApiHandler _handler;
    private readonly LocalWebSocketServer _server;

    public WebBridgeTests()
    {
        _handler = new HttpApiHandler(_runtime, _gateway, _scene);
        _server = new LocalWebSocketServer(_handler, _host);
        Assert.True(_server.Start());
    }

    public void Dispose() => _server.Dispose();

    internal static async Task<ClientWebSocket> OpenAsync(string query = "")
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://localhost:{GuestIni.BridgePort}/{query}"), CancellationToken.None).WaitAsync(Timeout);
        return ws;
    }

    internal static async Task<JsonObject> AskAsync(ClientWebSocket ws, string message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).WaitAsync(Timeout);
        var buffer = new byte[16384];
        var length = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None).AsTask().WaitAsync(Timeout);
            length += result.Count;
        }
        while (!result.EndOfMessage);
        return JsonNode.Parse(buffer.AsSpan(0, length))!.AsObject();
    }

    internal static (bool?, string?) Error(JsonObject reply) => (reply["success"]?.GetValue<bool>(), reply["error"]?.GetValue<string>());

    [Fact]
    public async Task ConnectedScreenStatusAndFocusRequestsReachTheSceneAndHost()
    {
        using var ws = await OpenAsync();

        _scene.Snapshot = new WebBridgeConnectedStatusSnapshot { PcName = "PC-01", UniqueId = "7001", Ip = "127.0.0.1", Port = 8555, SessionToken = "tok", RemainingMinutes = 42 };
        var busy = await AskAsync(ws, """{"event":"status"}""");
        Assert.True(busy["connected"]?.GetValue<bool>());
        Assert.Equal(("PC-01", "7001", 8555), (busy["connectionInfo"]?["pcName"]?.GetValue<string>(), busy["connectionInfo"]?["uniqueId"]?.GetValue<string>(), busy["connectionInfo"]?["port"]?.GetValue<int>()));
        Assert.Equal(("tok", 42), (busy["sessionInfo"]?["sessionToken"]?.GetValue<string>(), busy["sessionInfo"]?["remainingMinutes"]?.GetValue<int>()));

        Assert.True((await AskAsync(ws, """{"event":"focus_request"}"""))["success"]?.GetValue<bool>());
        Assert.Equal(1, _host.WindowShown);
    }

    [Fact]
    public async Task ConnectRequestsAreCheckedBeforeAnySessionStateIsTouched()
    {
        using var ws = await OpenAsync();

        Assert.Equal((false, "INVALID_REQUEST"), Error(await AskAsync(ws, """{"event":"connect"}""")));
        var noId = await AskAsync(ws, """{"event":"connectWithAuth","data":{"token":"t"}}""");
        Assert.Equal((false, "INVALID_REQUEST", "uniqueId is required"), (noId["success"]?.GetValue<bool>(), noId["error"]?.GetValue<string>(), noId["message"]?.GetValue<string>()));
        Assert.Equal((false, "INVALID_UNIQUE_ID"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"PC-01"}}""")));

        Assert.Equal(0, _runtime.Resets);
        Assert.Equal(0, _host.WindowShown);
    }

    [Fact]
    public async Task ConnectIsRefusedDuringALiveScreenSession()
    {
        using var ws = await OpenAsync();

        _scene.State = new WebBridgeSceneState { Kind = WebBridgeSceneKind.Screen, ScreenConnected = true, ScreenTransportConnected = true };
        Assert.Equal((false, "ALREADY_CONNECTED"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":7001}}""")));
    }

    private sealed class Runtime : IWebBridgeProductRuntime
    {
        public int Resets;

        public string ProductVersion => "1.0.0.5";

        public string LastActiveSessionToken => string.Empty;

        public Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason) => Task.FromResult(true);

        public void ResetRemoteSessionState(bool clearActiveSessionToken, bool preserveLoginIdForWebSession, string reason) => Resets++;

        public void NotifyRemoteConnecting(string loginId, string? serverName, int pcNumber, int remainingMinutes)
        {
        }

        public void ShowNoTimeBalanceWarningAndOpenChargePage()
        {
        }
    }

    /// <summary>A gateway that can't be reached.</summary>
    private sealed class Gateway : IWebBridgeGatewayFacade
    {
        public bool IsConnected => false;

        public Task<bool> EnsureConnectedAsync() => Task.FromResult(false);

        public void ResetTransientConnectState(string reason)
        {
        }

        public IDisposable RequestConnectWithAuth(long targetUniqueId, string sessionToken, Action<WebBridgeGatewayConnectInfo> onConnectInfo,
            Action<string>? onError = null, Action<WebBridgeGatewayDecisionError>? onErrorDetailed = null) =>
            throw new InvalidOperationException("Gateway is not available");

        public Task<IReadOnlyList<WebBridgeGatewayPcInfo>> RequestPcsByFranchiseAsync(string franchiseId, int timeoutMs) =>
            throw new InvalidOperationException("Gateway is not available");
    }

    private sealed class Scene : IWebBridgeSceneFacade
    {
        public WebBridgeSceneState State = new() { Kind = WebBridgeSceneKind.Other, Name = "Home" };
        public WebBridgeConnectedStatusSnapshot? Snapshot;

        public WebBridgeSceneState GetState() => State;

        public Task SwitchToHomeAsync() => Task.CompletedTask;

        public Task<WebBridgeLobbyConnectResult> ConnectFromLobbyAsync(long uniqueId) => Task.FromResult(new WebBridgeLobbyConnectResult());

        public void StartScreen(WebBridgeScreenStartRequest request)
        {
        }

        public bool DisconnectCurrentScreen() => false;

        public WebBridgeConnectedStatusSnapshot GetConnectedStatusSnapshot() => Snapshot!;

        public IReadOnlyList<WebBridgeServerSnapshot> GetLobbyServerSnapshots() => Array.Empty<WebBridgeServerSnapshot>();
    }

    private sealed class Host : IWebBridgeHost
    {
        public int WindowShown;

        public void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string? sessionId)
        {
        }

        public void NotifyWebSessionEnded()
        {
        }

        public void ShowWindowFromTray() => Interlocked.Increment(ref WindowShown);

        public WebBridgeClientInfo GetClientInfo() => new();
    }
}
