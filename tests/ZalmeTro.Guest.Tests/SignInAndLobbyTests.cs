using System.Reflection;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// Sign-in and the lobby as the app runs them: LoginScene's own sign-in (what its Login button starts) against the site
/// stand-in at AppConstants.WebApiBaseUrl, then its gateway session with the gateway stand-in (the runtime config's
/// 127.0.0.1 and the port the site hands out; the gateway shares the site's store, so it takes only tokens the site
/// issued), handed on to LobbyScene, which fills itself with the gateway's PCs. The window's main thread never runs
/// here: the test applies the scene switch, and what the scenes queue for that thread (the remote screen, Program's
/// forced-disconnect handling) never runs.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class SignInAndLobbyTests : IAsyncLifetime
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly GuestSite _site;
    private readonly GatewayStub _gatewayStub;
    private readonly ImGuiApp _app = new();

    public SignInAndLobbyTests(GuestSite site)
    {
        _site = site;
        _gatewayStub = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), site.StoreDirectory);
        _gatewayStub.Start();
        _site.Stub.GatewayPort = _gatewayStub.Port;
    }

    public Task InitializeAsync() => RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);

    public async Task DisposeAsync()
    {
        if (_app.SceneManager.CurrentScene is LobbyScene lobby)
        {
            GatewayOf(lobby).Dispose();
        }
        _gatewayStub.Dispose();
        _site.Stub.GatewayPort = null;
        await RuntimeConfigBootstrap.TryRefreshAsync();
    }

    private static GatewayManager GatewayOf(LobbyScene lobby) => (GatewayManager)typeof(LobbyScene).GetField("_gatewayManager", Private)!.GetValue(lobby)!;

    /// <summary>LoginScene with the ID and password typed in, its Login button pressed, and the scene switch it asked for applied.</summary>
    private async Task<LoginScene> SignInAsync(string loginId, string password)
    {
        var login = new LoginScene(_app.SceneManager, _app);
        typeof(LoginScene).GetField("_loginId", Private)!.SetValue(login, loginId);
        typeof(LoginScene).GetField("_loginPwd", Private)!.SetValue(login, password);
        await (Task)typeof(LoginScene).GetMethod("LoginAsync", Private)!.Invoke(login, null)!;
        _app.SceneManager.ProcessPendingTransition();
        return login;
    }

    private async Task<LobbyScene> EnterLobbyAsync()
    {
        await SignInAsync("guest1", "guest1-pass");
        var lobby = Assert.IsType<LobbyScene>(_app.SceneManager.CurrentScene);
        // Awaited, not blocked on: this may run on the gateway's receive loop, which has the list still to read.
        for (var waited = TimeSpan.Zero; lobby.GetServers().Count == 0; waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < HostFixture.Timeout);
            await Task.Delay(20);
        }
        return lobby;
    }

    [Fact]
    public async Task AWrongPasswordShowsTheSitesMessageAndTheRightOneOpensTheLobbyOnARegisteredGatewaySession()
    {
        var refused = await SignInAsync("guest1", "guest2-pass");
        Assert.Equal("Invalid ID or password.", typeof(LoginScene).GetField("_errorMessage", Private)!.GetValue(refused));
        Assert.Null(_app.SceneManager.CurrentScene);

        var lobby = await EnterLobbyAsync();

        var gateway = GatewayOf(lobby);
        Assert.True(gateway.IsConnected && gateway.UniqueId > 0);
        Assert.Equal("guest1", new StubStore(_site.StoreDirectory).LoginOf((string)typeof(LobbyScene).GetField("_token", Private)!.GetValue(lobby)!));
    }

    [Fact]
    public async Task TheLobbyIsFilledWithTheGatewaysPcs()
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

        // A list the gateway refuses (a token it did not issue for the login) shows the refusal instead of "loading".
        GatewayOf(lobby).RequestServerList("guest1", "not-issued");
        var status = typeof(LobbyScene).GetField("_statusMessage", Private)!;
        for (var waited = TimeSpan.Zero; !$"{status.GetValue(lobby)}".Contains("The token was not issued for 'guest1'."); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < HostFixture.Timeout, $"lobby status: {status.GetValue(lobby)}");
            await Task.Delay(20);
        }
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

    private sealed class ConsoleWatch(string expected) : StringWriter
    {
        public TaskCompletionSource<bool> Seen { get; } = HostFixture.Expect<bool>();

        public override void WriteLine(string? value)
        {
            if (value?.Contains(expected) == true) Seen.TrySetResult(true);
        }
    }

    /// <summary>Program's handler logs it and queues the end of the remote screen for the window's main thread.</summary>
    [Fact]
    public async Task AForcedDisconnectOnTheSignInGatewayReachesProgramsHandler()
    {
        var programApp = typeof(Program).GetField("_app", BindingFlags.NonPublic | BindingFlags.Static)!;
        var console = Console.Out;
        var watch = new ConsoleWatch("[Program] Forced disconnect from gateway: admin (PC maintenance), grace 0s");
        try
        {
            programApp.SetValue(null, _app);
            var gateway = GatewayOf(await EnterLobbyAsync());
            Console.SetOut(watch);

            Assert.Equal(1, _gatewayStub.ForceDisconnect(gateway.UniqueId, "admin", "PC maintenance", gracePeriodSeconds: 0));

            Assert.True(await watch.Seen.Task.WaitAsync(HostFixture.Timeout));
        }
        finally
        {
            Console.SetOut(console);
            programApp.SetValue(null, null);
        }
    }
}
