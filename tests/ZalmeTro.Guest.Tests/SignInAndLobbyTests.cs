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
