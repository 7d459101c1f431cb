using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The local web bridge (003): LocalWebSocketServer on Guest3.ini [Server] LocalBridgePort, driving HttpApiHandler.
/// The app's scene, gateway, runtime and host adapters (001) are stood in for by the small recorders below, for the
/// rules the app's real adapters can't show here (AppWebBridgeTests runs the bridge over those).
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class WebBridgeTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly GuestSite _site;
    private readonly Runtime _runtime = new();
    private readonly Gateway _gateway = new();
    private readonly Scene _scene = new();
    private readonly Host _host = new();
    private readonly HttpApiHandler _handler;
    private readonly LocalWebSocketServer _server;

    public WebBridgeTests(GuestSite site)
    {
        _site = site;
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
    public async Task ConnectIsRefusedDuringALiveScreenSessionAndOtherwiseGoesThroughTheLobby()
    {
        using var ws = await OpenAsync();

        _scene.State = new WebBridgeSceneState { Kind = WebBridgeSceneKind.Screen, ScreenConnected = true, ScreenTransportConnected = true };
        Assert.Equal((false, "ALREADY_CONNECTED"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":7001}}""")));
        Assert.Empty(_scene.LobbyConnects);

        _scene.State = new WebBridgeSceneState { Kind = WebBridgeSceneKind.Lobby, Name = "Lobby" };
        var started = await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"7001","token":"t"}}""");
        Assert.Equal((true, "7001", "PC-01", 1), (started["success"]?.GetValue<bool>(), started["uniqueId"]?.GetValue<string>(),
            started["serverName"]?.GetValue<string>(), started["pcNumber"]?.GetValue<int>()));
        Assert.Equal(new[] { 7001L }, _scene.LobbyConnects);
        Assert.Equal(1, _host.WindowShown);
    }

    [Fact]
    public async Task GatewayConnectStartsTheScreenAndTheDisconnectCallbackCarriesThatSession()
    {
        _gateway.Answer = (onInfo, _, _) => onInfo(new WebBridgeGatewayConnectInfo
        {
            TargetUniqueId = 7001, Name = "PC-01", Ip = "127.0.0.1", InsideIp = "192.168.0.15", Port = 8555, LoginNum = 1,
            Token = "host-session-token", AllowedMinutes = 120, SessionId = 501, LeaseId = "lease-501",
        });
        using var ws = await OpenAsync();

        var reply = await AskAsync(ws, """{"event":"connectWithAuth","data":{"uniqueId":"7001","token":"web-token","loginId":"guest1"}}""");

        Assert.Equal((true, "7001", "127.0.0.1", 8555), (reply["success"]?.GetValue<bool>(), reply["uniqueId"]?.GetValue<string>(), reply["ip"]?.GetValue<string>(), reply["port"]?.GetValue<int>()));
        Assert.True(_gateway.IsConnected);
        Assert.Equal((7001L, "web-token"), _gateway.Requested);
        var start = Assert.Single(_scene.Screens);
        Assert.Equal(("127.0.0.1", "host-session-token", "guest1", "1.0.0.5"), (start.SelectedIp, start.EffectiveSessionToken, start.LoginId, start.ProductVersion));
        Assert.Equal(("guest1", "PC-01", 1, 120), _runtime.Connecting);
        Assert.Equal(1, _host.WindowShown);

        Assert.True(await _handler.DisconnectAsync("host-session-token", "user").WaitAsync(Timeout));
        var record = JsonNode.Parse(File.ReadLines(Path.Combine(_site.StoreDirectory, "callbacks", "disconnect_tcp.jsonl"))
            .Single(l => l.Contains("host-session-token")))!;
        Assert.Equal(("user", "501", 1L), (record["body"]?["disconnect_reason"]?.GetValue<string>(),
            record["body"]?["meta"]?["session_id"]?.GetValue<string>(), record["body"]?["meta"]?["state_version"]?.GetValue<long>()));
        Assert.Equal(("guest3", "disconnect_tcp", "501", "1", "lease-501"), (
            record["headers"]?["X-ZalmeTro-Client"]?.GetValue<string>(), record["headers"]?["X-ZalmeTro-Event-Type"]?.GetValue<string>(),
            record["headers"]?["X-ZalmeTro-Session-Id"]?.GetValue<string>(), record["headers"]?["X-ZalmeTro-State-Version"]?.GetValue<string>(),
            record["headers"]?["X-ZalmeTro-Lease-Id"]?.GetValue<string>()));
    }

    [Fact]
    public async Task NoTimeBalanceRefusalOpensTheChargePage()
    {
        using var ws = await OpenAsync();

        _gateway.Answer = (_, onError, _) => onError("NO_TIME_BALANCE");
        Assert.Equal((false, "NO_TIME_BALANCE"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"7001"}}""")));
        Assert.Equal(1, _runtime.ChargePageOpened);
        Assert.Empty(_scene.Screens);
        Assert.Equal(0, _host.WindowShown);
    }

    [Fact]
    public async Task WebSessionStartAndEndReachTheHost()
    {
        using (var ws = await OpenAsync())
        {
            Assert.True((await AskAsync(ws, """{"event":"webHello","data":{"userName":"guest1","timeBalanceMinutes":90,"sessionId":"web-1"}}"""))["success"]?.GetValue<bool>());
            Assert.Equal(("guest1", 90, "web-1"), await _host.Started.Reader.ReadAsync().AsTask().WaitAsync(Timeout));
            Assert.True((await AskAsync(ws, """{"event":"webBye"}"""))["success"]?.GetValue<bool>());
            await _host.Ended.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
        }

        // A status page's socket: its arrival starts the session, its close ends it (after a short debounce).
        var status = await OpenAsync("?role=status");
        Assert.Equal((null, 0, null), await _host.Started.Reader.ReadAsync().AsTask().WaitAsync(Timeout));
        await status.CloseAsync(WebSocketCloseStatus.NormalClosure, "page closed", CancellationToken.None).WaitAsync(Timeout);
        status.Dispose();
        await _host.Ended.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
    }

    private sealed class Runtime : IWebBridgeProductRuntime
    {
        public int Resets;
        public int ChargePageOpened;
        public (string?, string?, int, int) Connecting;

        public string ProductVersion => "1.0.0.5";

        public string LastActiveSessionToken => string.Empty;

        public Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason) => Task.FromResult(true);

        public void ResetRemoteSessionState(bool clearActiveSessionToken, bool preserveLoginIdForWebSession, string reason) => Resets++;

        public void NotifyRemoteConnecting(string loginId, string? serverName, int pcNumber, int remainingMinutes) =>
            Connecting = (loginId, serverName, pcNumber, remainingMinutes);

        public void ShowNoTimeBalanceWarningAndOpenChargePage() => ChargePageOpened++;
    }

    private sealed class Gateway : IWebBridgeGatewayFacade
    {
        public Action<Action<WebBridgeGatewayConnectInfo>, Action<string>, Action<WebBridgeGatewayDecisionError>> Answer = (_, _, _) => { };
        public (long, string)? Requested;

        public bool IsConnected { get; private set; }

        public Task<bool> EnsureConnectedAsync()
        {
            IsConnected = true;
            return Task.FromResult(true);
        }

        public void ResetTransientConnectState(string reason)
        {
        }

        public IDisposable RequestConnectWithAuth(long targetUniqueId, string sessionToken, Action<WebBridgeGatewayConnectInfo> onConnectInfo,
            Action<string>? onError = null, Action<WebBridgeGatewayDecisionError>? onErrorDetailed = null)
        {
            Requested = (targetUniqueId, sessionToken);
            Answer(onConnectInfo, onError!, onErrorDetailed!);
            return new Subscription();
        }

        public Task<IReadOnlyList<WebBridgeGatewayPcInfo>> RequestPcsByFranchiseAsync(string franchiseId, int timeoutMs) =>
            Task.FromResult<IReadOnlyList<WebBridgeGatewayPcInfo>>(Array.Empty<WebBridgeGatewayPcInfo>());
    }

    private sealed class Subscription : IDisposable
    {
        public void Dispose()
        {
        }
    }

    private sealed class Scene : IWebBridgeSceneFacade
    {
        public WebBridgeSceneState State = new() { Kind = WebBridgeSceneKind.Other, Name = "Home" };
        public WebBridgeConnectedStatusSnapshot? Snapshot;
        public readonly List<long> LobbyConnects = new();
        public readonly List<WebBridgeScreenStartRequest> Screens = new();

        public WebBridgeSceneState GetState() => State;

        public Task SwitchToHomeAsync() => Task.CompletedTask;

        public Task<WebBridgeLobbyConnectResult> ConnectFromLobbyAsync(long uniqueId)
        {
            LobbyConnects.Add(uniqueId);
            return Task.FromResult(new WebBridgeLobbyConnectResult { Success = true, ServerName = "PC-01", PcNumber = 1 });
        }

        public void StartScreen(WebBridgeScreenStartRequest request) => Screens.Add(request);

        public bool DisconnectCurrentScreen() => false;

        public WebBridgeConnectedStatusSnapshot GetConnectedStatusSnapshot() => Snapshot!;

        public IReadOnlyList<WebBridgeServerSnapshot> GetLobbyServerSnapshots() => Array.Empty<WebBridgeServerSnapshot>();
    }

    private sealed class Host : IWebBridgeHost
    {
        public readonly Channel<(string?, int, string?)> Started = Channel.CreateUnbounded<(string?, int, string?)>();
        public readonly Channel<bool> Ended = Channel.CreateUnbounded<bool>();
        public int WindowShown;

        public void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string? sessionId) =>
            Started.Writer.TryWrite((loginId, timeBalanceMinutes, sessionId));

        public void NotifyWebSessionEnded() => Ended.Writer.TryWrite(true);

        public void ShowWindowFromTray() => Interlocked.Increment(ref WindowShown);

        public WebBridgeClientInfo GetClientInfo() =>
            new() { Version = "1.0.0.5", UniqueId = "1000001", PublicIp = "127.0.0.1", GatewayConnected = true };
    }
}
