using System.Reflection;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>Sign-in as LoginScene does it: WebApiClient at AppConstants.WebApiBaseUrl, the site stand-in of Guest3.ini.</summary>
[Collection(ProcessWideCollection.Name)]
public class SignInTests
{
    [Fact]
    public async Task TheRightPasswordGivesATokenAndTheUserAndAWrongOneTheSitesMessage()
    {
        using var api = new WebApiClient(AppConstants.WebApiBaseUrl);

        var signedIn = await api.LoginAsync("guest1", "guest1-pass");
        Assert.True(signedIn!.Success);
        Assert.Matches("^[0-9a-f]{32}$", signedIn.Token);
        Assert.Equal("guest1", signedIn.User?.LoginId);

        var refused = await api.LoginAsync("guest1", "guest2-pass");
        Assert.Equal((false, "Invalid ID or password.", null), (refused!.Success, refused.Message, refused.Token));
    }
}

/// <summary>
/// The gateway session after sign-in and the PC list (LobbyScene over GatewayManager, as LoginScene hands them on)
/// against the gateway stand-in and its pcs.json. The gateway host is the runtime config's (127.0.0.1, primed from
/// the site stand-in), the port the stand-in's. The lobby's switch to the remote screen is queued for the window's
/// main thread, which never runs here.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class LobbyTests : IDisposable
{
    private readonly GuestSite _site;
    private readonly GatewayStub _gatewayStub;
    private readonly GatewayManager _gateway = new();
    private readonly ImGuiApp _app = new();

    public LobbyTests(GuestSite site)
    {
        _site = site;
        _gatewayStub = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), site.StoreDirectory);
        _gatewayStub.Start();
    }

    public void Dispose()
    {
        _gateway.Dispose();
        _gatewayStub.Dispose();
    }

    private async Task<LobbyScene> EnterLobbyAsync()
    {
        await RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);
        Assert.True(await _gateway.ConnectAndRegisterAsync(AppConstants.GatewayHost, _gatewayStub.Port, "guest1"));
        Assert.True(_gateway.UniqueId > 0);

        // GatewayClient raises its list event through GatewayManager (subscribed first) before this one.
        var listed = HostFixture.Expect<bool>();
        _gateway.Gateway.OnServerListReceived += _ => listed.TrySetResult(true);
        using var api = new WebApiClient(AppConstants.WebApiBaseUrl);
        var token = (await api.LoginAsync("guest1", "guest1-pass"))!.Token;
        var lobby = new LobbyScene(_app.SceneManager, _app, new WebApiUser { LoginId = "guest1" }, token, _gateway);
        _app.SceneManager.SwitchTo(lobby);
        _app.SceneManager.ProcessPendingTransition();
        await listed.Task.WaitAsync(HostFixture.Timeout);
        return lobby;
    }

    [Fact]
    public async Task EnteringTheLobbyFillsItWithTheGatewaysPcs()
    {
        var lobby = await EnterLobbyAsync();

        var servers = lobby.GetServers();
        Assert.Equal(new long[] { 7001, 7002, 7003 }, servers.Select(s => s.UniqueId));
        var pc = servers[0];
        Assert.Equal(("PC-01", "127.0.0.1", 8555, "online", 1, "Stub Store", "Seoul", "RTX 4060"),
            (pc.Name, pc.Ip, pc.Port, pc.Status, pc.PcNumber, pc.StoreName, pc.Region, pc.GpuName));
        Assert.Equal(new[] { "127.0.0.1" }, pc.PrivateIps);
        Assert.Equal("Second Store", lobby.GetServerByUniqueId(7003)?.StoreName);
        Assert.Null(lobby.GetServerByUniqueId(9999));
    }

    [Fact]
    public async Task ConnectingFromTheLobbySucceedsOnConnectInfoAndFailsOnARefusalOrAnUnlistedPc()
    {
        new StubStore(_site.StoreDirectory).SetMinutes("guest1", 60);
        var lobby = await EnterLobbyAsync();

        Assert.True(await lobby.ConnectToServerByUniqueIdAsync(7001).WaitAsync(HostFixture.Timeout));
        Assert.Same(lobby, _app.SceneManager.CurrentScene);

        // In use: the gateway's refusal ends the wait, well before the lobby's own 10 s gateway timeout would.
        Assert.False(await lobby.ConnectToServerByUniqueIdAsync(7002).WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(await lobby.ConnectToServerByUniqueIdAsync(9999).WaitAsync(HostFixture.Timeout));   // not in the list
    }
}

/// <summary>
/// LoginScene's sign-in as its Login button runs it: the site stand-in's account, then its own gateway session with
/// the gateway stand-in (the runtime config's 127.0.0.1 and the port the site hands out), handed on to the lobby.
/// A forced disconnect the gateway sends that session reaches Program's handler, which logs it and queues the end of
/// the remote screen for the window's main thread (never run here).
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class LoginSceneTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly GuestSite _site;

    public LoginSceneTests(GuestSite site) => _site = site;

    private sealed class ConsoleWatch(string expected) : StringWriter
    {
        public TaskCompletionSource<bool> Seen { get; } = HostFixture.Expect<bool>();

        public override void WriteLine(string? value)
        {
            if (value?.Contains(expected) == true) Seen.TrySetResult(true);
        }
    }

    [Fact]
    public async Task AForcedDisconnectOnTheSignInGatewayReachesProgramsHandler()
    {
        using var gatewayStub = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _site.StoreDirectory);
        gatewayStub.Start();
        _site.Stub.GatewayPort = gatewayStub.Port;
        var programApp = typeof(Program).GetField("_app", BindingFlags.NonPublic | BindingFlags.Static)!;
        var app = new ImGuiApp();
        var console = Console.Out;
        var watch = new ConsoleWatch("[Program] Forced disconnect from gateway: admin (PC maintenance), grace 0s");
        GatewayManager? gateway = null;
        try
        {
            await RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);
            programApp.SetValue(null, app);
            var login = new LoginScene(app.SceneManager, app);
            typeof(LoginScene).GetField("_loginId", Private)!.SetValue(login, "guest1");
            typeof(LoginScene).GetField("_loginPwd", Private)!.SetValue(login, "guest1-pass");
            await (Task)typeof(LoginScene).GetMethod("LoginAsync", Private)!.Invoke(login, null)!;
            app.SceneManager.ProcessPendingTransition();
            gateway = (GatewayManager)typeof(LobbyScene).GetField("_gatewayManager", Private)!.GetValue(Assert.IsType<LobbyScene>(app.SceneManager.CurrentScene))!;
            Console.SetOut(watch);

            Assert.Equal(1, gatewayStub.ForceDisconnect(gateway.UniqueId, "admin", "PC maintenance", gracePeriodSeconds: 0));

            Assert.True(await watch.Seen.Task.WaitAsync(HostFixture.Timeout));
        }
        finally
        {
            Console.SetOut(console);
            programApp.SetValue(null, null);
            gateway?.Dispose();
            _site.Stub.GatewayPort = null;
            await RuntimeConfigBootstrap.TryRefreshAsync();
        }
    }
}
