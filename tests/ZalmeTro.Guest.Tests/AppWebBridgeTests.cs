using System.Net;
using System.Reflection;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Stubs;
using static ZalmeTro.Guest.Tests.WebBridgeTests;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The local web bridge as Program.StartServices joins it: LocalWebSocketServer over PelletraWebBridgeRequestHandler
/// over HttpApiHandler, with the app's own adapters (GuestWebBridgeProductRuntime, GuestWebBridgeGatewayFacade,
/// GuestWebBridgeSceneFacade, GuestWebBridgeHost) on a window host that never runs (its main-thread queue is never
/// drained). The adapters read Program's state; where a test needs Program's gateway, a GatewayManager registered
/// with the gateway stand-in is put where Program.StartServices keeps it.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class AppWebBridgeTests : IDisposable
{
    private static readonly FieldInfo ProgramGateway = typeof(Program).GetField("_gatewayManager", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly LocalWebSocketServer _server;
    private readonly GuestSite _site;
    private GatewayStub? _gatewayStub;
    private GatewayManager? _gateway;

    public AppWebBridgeTests(GuestSite site)
    {
        _site = site;
        var app = new ImGuiApp();
        var handler = new HttpApiHandler(
            new GuestWebBridgeProductRuntime(app),
            new GuestWebBridgeGatewayFacade(),
            new GuestWebBridgeSceneFacade(app));
        _server = new LocalWebSocketServer(new PelletraWebBridgeRequestHandler(handler), new GuestWebBridgeHost(app));
        Assert.True(_server.Start());
    }

    public void Dispose()
    {
        _server.Dispose();
        ProgramGateway.SetValue(null, null);
        _gateway?.Dispose();
        _gatewayStub?.Dispose();
        Program.ResetRemoteSessionState(clearActiveSessionToken: true, preserveLoginIdForWebSession: false, reason: "test end");
        Program.NotifyWebSessionEnded();
    }

    /// <summary>
    /// Program's gateway, connected the way Program.InitializeGatewayAnonymous connects it once the endpoints are
    /// verified (they can't be here: the runtime config points the gateway at the stand-in on 127.0.0.1).
    /// </summary>
    private async Task<GatewayManager> ProgramGatewayAsync()
    {
        _gatewayStub = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _site.StoreDirectory);
        _gatewayStub.Start();
        await RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);
        Assert.Equal("127.0.0.1", AppConstants.GatewayHost);
        _gateway = new GatewayManager();
        Assert.True(await _gateway.ConnectAnonymousAsync(AppConstants.GatewayHost, _gatewayStub.Port));
        ProgramGateway.SetValue(null, _gateway);
        return _gateway;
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
    public async Task ConnectWithoutAGatewayFailsWithTheGatewayErrorAfterClearingTheLastSession()
    {
        Assert.Null(Program.GetGatewayManager());
        Program.SetLastActiveSessionToken("previous-session-token");
        Program.NotifyRemoteConnecting("guest1", "PC-01", 1, 30);
        using var ws = await OpenAsync();

        var reply = await AskAsync(ws, """{"event":"connect","data":{"uniqueId":"7001","token":"web-token"}}""");

        Assert.Equal((false, "GATEWAY_NOT_CONNECTED"), Error(reply));
        Assert.Equal((string.Empty, false, string.Empty), (Program.LastActiveSessionToken, Program.IsRemoteConnecting, Program.CurrentServerName));
    }

    [Fact]
    public async Task ConnectThroughProgramsGatewayStartsTheSessionOrComesBackWithTheRefusal()
    {
        await ProgramGatewayAsync();
        using var api = new WebApiClient(AppConstants.WebApiBaseUrl);
        var token = (await api.LoginAsync("guest1", "guest1-pass"))!.Token;
        new StubStore(_site.StoreDirectory).SetMinutes("guest1", 60);
        using var ws = await OpenAsync();

        var started = await AskAsync(ws, $$$"""{"event":"connectWithAuth","data":{"uniqueId":"7001","token":"{{{token}}}","loginId":"guest1"}}""");
        Assert.Equal((true, "7001", "PC-01", "127.0.0.1", 8555), (started["success"]?.GetValue<bool>(), started["uniqueId"]?.GetValue<string>(),
            started["serverName"]?.GetValue<string>(), started["ip"]?.GetValue<string>(), started["port"]?.GetValue<int>()));
        Assert.Equal((true, "PC-01", 1), (Program.IsRemoteConnecting, Program.CurrentServerName, Program.CurrentPcNumber));

        var busy = await AskAsync(ws, $$$"""{"event":"connect","data":{"uniqueId":"7002","token":"{{{token}}}"}}""");
        Assert.Equal((false, "in-use", "PC PC-02 is in-use."), (busy["success"]?.GetValue<bool>(), busy["error"]?.GetValue<string>(), busy["message"]?.GetValue<string>()));
        Assert.False(Program.IsRemoteConnecting);
    }
}
