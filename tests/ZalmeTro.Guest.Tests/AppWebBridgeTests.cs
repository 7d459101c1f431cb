using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using System.Reflection;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Stubs;
using static ZalmeTro.Guest.Tests.WebBridgeTests;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// Program.StartServices as Main runs it, on a window host that never runs (its main-thread queue is never drained):
/// the local web bridge (LocalWebSocketServer over PelletraWebBridgeRequestHandler over HttpApiHandler, with the app's
/// adapters), the update scheduler, and in the background the runtime config from the site stand-in, the session-log
/// uploader and the gateway attempt (which the drifted endpoints refuse). Dispose runs StopServices and clears what
/// StartServices left in Program's fields.
/// </summary>
internal sealed class ProgramServices : IDisposable
{
    private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;

    public ProgramServices()
    {
        typeof(Program).GetMethod("StartServices", Static)!.Invoke(null, new object[] { App });
        // The background start is done once it has made the session-log uploader (the gateway attempt follows at once).
        Assert.True(SpinWait.SpinUntil(() => Program.SessionLogUploader != null, HostFixture.Timeout));
    }

    public ImGuiApp App { get; } = new();

    /// <summary>The actions queued for the window's main thread.</summary>
    public ConcurrentQueue<Action> MainThreadActions =>
        (ConcurrentQueue<Action>)typeof(ImGuiApp).GetField("mainThreadActions", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(App)!;

    public void Dispose()
    {
        typeof(Program).GetMethod("StopServices", Static)!.Invoke(null, null);
        foreach (var field in new[] { "_runtimeSession", "_gatewayManager", "_httpApiHandler", "_updateMonitor", "_updateScheduler", "_updateRuntime", "_app" })
        {
            typeof(Program).GetField(field, Static)!.SetValue(null, null);
        }
        typeof(Program).GetProperty(nameof(Program.WebSocketServer))!.SetValue(null, null);
        typeof(Program).GetProperty(nameof(Program.SessionLogUploader))!.SetValue(null, null);
        Program.ResetRemoteSessionState(clearActiveSessionToken: true, preserveLoginIdForWebSession: false, reason: "test end");
        Program.NotifyWebSessionEnded();
    }
}

/// <summary>
/// The local web bridge as Program.StartServices builds it (ProgramServices). Where a test needs Program's gateway,
/// Program's own GatewayManager is connected to the gateway stand-in (on the site's store, so it takes the tokens the
/// site issued).
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class AppWebBridgeTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly ProgramServices _services = new();
    private readonly GuestSite _site;
    private GatewayStub? _gatewayStub;

    public AppWebBridgeTests(GuestSite site) => _site = site;

    public void Dispose()
    {
        _services.Dispose();
        _gatewayStub?.Dispose();
    }

    /// <summary>
    /// Program's gateway, connected the way Program.InitializeGatewayAnonymous connects it once the endpoints are
    /// verified (they can't be here: the runtime config points the gateway at the stand-in on 127.0.0.1).
    /// </summary>
    private async Task<GatewayManager> ProgramGatewayAsync()
    {
        _gatewayStub = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _site.StoreDirectory);
        _gatewayStub.Start();
        Assert.Equal("127.0.0.1", AppConstants.GatewayHost);
        var gateway = Program.GetGatewayManager()!;
        Assert.True(await gateway.ConnectAnonymousAsync(AppConstants.GatewayHost, _gatewayStub.Port));
        return gateway;
    }

    private static async Task<string> SignInAsync()
    {
        using var api = new WebApiClient(AppConstants.WebApiBaseUrl);
        return (await api.LoginAsync("guest1", "guest1-pass"))!.Token!;
    }

    [Fact]
    public async Task BrowserEventsAreAnsweredFromTheAppsStateAndPlainHttpIsRefused()
    {
        var gateway = await ProgramGatewayAsync();
        using (var http = new HttpClient())
        {
            var plain = await http.GetAsync($"http://localhost:{GuestIni.BridgePort}/health").WaitAsync(HostFixture.Timeout);
            Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);
            Assert.Equal("WebSocket connection required", await plain.Content.ReadAsStringAsync());
        }
        using var ws = await OpenAsync();

        Assert.Equal("ok", (await AskAsync(ws, """{"event":"health"}"""))["status"]?.GetValue<string>());

        // No remote screen is up.
        var status = await AskAsync(ws, """{"event":"status"}""");
        Assert.Equal((true, false), (status["success"]?.GetValue<bool>(), status["connected"]?.GetValue<bool>()));
        Assert.Equal((false, "NOT_CONNECTED"), Error(await AskAsync(ws, """{"event":"disconnect"}""")));

        var info = await AskAsync(ws, """{"event":"getClientInfo"}""");
        Assert.Equal((typeof(Program).Assembly.GetName().Version!.ToString(), gateway.UniqueId.ToString(), true, "127.0.0.1"),
            (info["version"]?.GetValue<string>(), info["uniqueId"]?.GetValue<string>(), info["gatewayConnected"]?.GetValue<bool>(), info["publicIp"]?.GetValue<string>()));
        Assert.True(gateway.UniqueId > 0);

        // A franchise's PCs, from the gateway through Program's gateway.
        var pcs = (await AskAsync(ws, """{"event":"getPcList","data":{"franchiseId":"101"}}"""))["pcs"]!.AsArray();
        Assert.Equal(new[] { ("7001", false), ("7002", true) }, pcs.Select(pc => (pc!["uniqueId"]?.GetValue<string>(), pc["isInUse"]!.GetValue<bool>())));

        Assert.Equal((false, "UNKNOWN_EVENT"), Error(await AskAsync(ws, """{"event":"reboot"}""")));
        Assert.Equal((false, "PROCESSING_ERROR"), Error(await AskAsync(ws, "not json")));
    }

    [Fact]
    public async Task WebSessionStartAndEndReachProgram()
    {
        using (var ws = await OpenAsync())
        {
            await AskAsync(ws, """{"event":"webHello","data":{"loginId":"guest1","timeBalanceMinutes":90,"sessionId":"web-1"}}""");
            Assert.True(Program.IsUiSuppressed);
            await AskAsync(ws, """{"event":"webBye"}""");
            Assert.False(Program.IsUiSuppressed);
        }

        // A status page's socket starts the session as soon as it is open.
        using var status = await OpenAsync("?role=status");
        await AskAsync(status, """{"event":"health"}""");
        Assert.True(Program.IsUiSuppressed);
    }

    [Fact]
    public async Task ConnectRequestsAreCheckedFirstAndWithoutAGatewayFailWithTheGatewayErrorAfterClearingTheLastSession()
    {
        // Program's gateway is not connected: the endpoints drifted, so the bridge's reconnect attempt is refused too.
        Assert.False(Program.GetGatewayManager()!.IsConnected);
        Program.SetLastActiveSessionToken("previous-session-token");
        Program.NotifyRemoteConnecting("guest1", "PC-01", 1, 30);
        using var ws = await OpenAsync();

        // Requests without a usable PC are refused before any session state is touched or the window is shown.
        Assert.Equal((false, "INVALID_REQUEST"), Error(await AskAsync(ws, """{"event":"connect"}""")));
        var noId = await AskAsync(ws, """{"event":"connectWithAuth","data":{"token":"t"}}""");
        Assert.Equal((false, "INVALID_REQUEST", "uniqueId is required"), (noId["success"]?.GetValue<bool>(), noId["error"]?.GetValue<string>(), noId["message"]?.GetValue<string>()));
        Assert.Equal((false, "INVALID_UNIQUE_ID"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"PC-01"}}""")));
        Assert.Equal(("previous-session-token", true, "PC-01"), (Program.LastActiveSessionToken, Program.IsRemoteConnecting, Program.CurrentServerName));
        Assert.Empty(_services.MainThreadActions);

        var reply = await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"7001","token":"web-token"}}""");

        Assert.Equal((false, "GATEWAY_NOT_CONNECTED"), Error(reply));
        Assert.Equal((string.Empty, false, string.Empty), (Program.LastActiveSessionToken, Program.IsRemoteConnecting, Program.CurrentServerName));
    }

    [Fact]
    public async Task ConnectThroughProgramsGatewayStartsTheScreenWhoseEndFreesThePcOrComesBackWithTheRefusal()
    {
        await ProgramGatewayAsync();
        var token = await SignInAsync();
        var store = new StubStore(_site.StoreDirectory);
        store.SetMinutes("guest1", 60);
        using var ws = await OpenAsync();

        // The page names the PC and its schedule (which ends the disconnect's 5 minutes later).
        var started = await AskAsync(ws, $$$"""{"event":"connectWithAuth","data":{"uniqueId":"7001","token":"{{{token}}}","loginId":"guest1","pcName":" VIP Room 3 ","scheduleDisconnectEpoch":1700000000,"scheduleEndsEpoch":1700000300}}""");
        Assert.Equal((true, "7001", "PC-01", "127.0.0.1", 8555), (started["success"]?.GetValue<bool>(), started["uniqueId"]?.GetValue<string>(),
            started["serverName"]?.GetValue<string>(), started["ip"]?.GetValue<string>(), started["port"]?.GetValue<int>()));
        Assert.Equal((true, "PC-01", 1), (Program.IsRemoteConnecting, Program.CurrentServerName, Program.CurrentPcNumber));
        Assert.True(store.InUse(7001));

        // What the window's main thread would run: the remote screen for that PC, with the page's name and schedule and the
        // session token the gateway issued with the session.
        Assert.True(_services.MainThreadActions.TryDequeue(out var startScreen));
        startScreen();
        var screen = Assert.IsType<ScreenScene>(typeof(SceneManager).GetField("pendingScene", Private)!.GetValue(_services.App.SceneManager));
        var pcSessionId = (int)typeof(ScreenScene).GetField("pcSessionId", Private)!.GetValue(screen)!;
        Assert.Equal(("VIP Room 3", 1_700_000_000L, store.SessionToken(pcSessionId)), (typeof(ScreenScene).GetField("clientLabel", Private)!.GetValue(screen),
            typeof(ScreenScene).GetField("scheduledDeadline", Private)!.GetValue(screen), screen.SessionToken));

        var busy = await AskAsync(ws, $$$"""{"event":"connect","data":{"uniqueId":"7002","token":"{{{token}}}"}}""");
        Assert.Equal((false, "in-use", "PC PC-02 is in-use."), (busy["success"]?.GetValue<bool>(), busy["error"]?.GetValue<string>(), busy["message"]?.GetValue<string>()));
        Assert.False(Program.IsRemoteConnecting);

        // The session's end as the screen reports it (Program's HttpApiHandler, the screen's token): the disconnect_tcp
        // callback carries the gateway's session, and the site frees that PC while Program's gateway stays connected.
        Assert.True(await Program.GetHttpApiHandler().DisconnectAsync(screen.SessionToken!, "user").WaitAsync(HostFixture.Timeout));
        Assert.False(store.InUse(7001));
    }

    /// <summary>A page's connectWithAuth for PC-01 (7001) through Program's gateway, with the token the site gave guest1, who
    /// has <paramref name="minutes"/> paid minutes, and the page's other <paramref name="fields"/>.</summary>
    private async Task<JsonObject> ConnectWithAuthAsync(int minutes, string fields)
    {
        await ProgramGatewayAsync();
        var token = await SignInAsync();
        new StubStore(_site.StoreDirectory).SetMinutes("guest1", minutes);
        using var ws = await OpenAsync();
        return await AskAsync(ws, $$$"""{"event":"connectWithAuth","data":{"uniqueId":"7001","token":"{{{token}}}",{{{fields}}}}}""");
    }

    [Fact]
    public async Task AScheduleThatDoesNotEndFiveMinutesAfterItsDisconnectIsNotGivenToTheScreen()
    {
        // The schedule ends 299 s after the disconnect, not the 300 the rule asks for.
        var started = await ConnectWithAuthAsync(60, "\"scheduleDisconnectEpoch\":1700000000,\"scheduleEndsEpoch\":1700000299");

        Assert.True(started["success"]?.GetValue<bool>());
        Assert.True(_services.MainThreadActions.TryDequeue(out var startScreen));
        startScreen();
        var screen = Assert.IsType<ScreenScene>(typeof(SceneManager).GetField("pendingScene", Private)!.GetValue(_services.App.SceneManager));
        Assert.Null(typeof(ScreenScene).GetField("scheduledDeadline", Private)!.GetValue(screen));
    }

    [Fact]
    public async Task ConnectForAnAccountWithoutPaidMinutesIsRefusedAndTheChargePageIsOpened()
    {
        var reply = await ConnectWithAuthAsync(0, "\"loginId\":\"guest1\"");

        Assert.Equal((false, "NO_TIME_BALANCE"), Error(reply));
        // The app's runtime adapter queues the warning and the charge page for the window's main thread: nothing else is.
        Assert.Single(_services.MainThreadActions);
        Assert.False(Program.IsRemoteConnecting);
    }
}
