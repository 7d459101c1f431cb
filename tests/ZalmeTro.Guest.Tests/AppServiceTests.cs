using System.Reflection;
using CalleNo;
using ObneFen.Client.Runtime;
using ObneFen.Client.Services;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Services;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The app's update scheduler (001) as Program starts it: AutoUpdateRuntimeAdapter reads Program's remote-session
/// state. The test ticks it only while a remote session is active, so UpdateChecker never runs: no updater can start
/// and the adapter's RequestApplicationExit (Environment.Exit) is never reached.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class UpdateSchedulerTests
{
    private sealed class Broadcasts : IUpdateStatusBroadcaster
    {
        public readonly List<string> Statuses = new();

        public void BroadcastUpdateStatus(string status, string message, int progress = 0)
        {
            lock (Statuses) Statuses.Add(status);
        }
    }

    [Fact]
    public void UpdateCheckWaitsWhileARemoteSessionIsActive()
    {
        var broadcasts = new Broadcasts();
        using var scheduler = new UpdateScheduler(new AutoUpdateRuntimeAdapter(new ImGuiApp()), broadcasts);
        scheduler.Start();

        try
        {
            Program.NotifyRemoteConnecting("guest1", "PC-01", 1, 120);
            // The timer's tick, without waiting the 10 s for it.
            typeof(UpdateScheduler).GetMethod("CheckForUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, new object?[] { null });
            lock (broadcasts.Statuses) Assert.Empty(broadcasts.Statuses);
        }
        finally
        {
            Program.ResetRemoteSessionState(clearActiveSessionToken: true, preserveLoginIdForWebSession: false, reason: "test");
        }
    }
}

/// <summary>
/// ProductConfiguration (001): the product settings over Guest3.ini and the endpoint check that keeps a build whose
/// endpoints drifted off the gateway. GuestIni rewrote Guest3.ini after the packaged settings, so here every endpoint
/// has drifted.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class ProductConfigurationTests
{
    private readonly GuestSite _site;

    public ProductConfigurationTests(GuestSite site) => _site = site;

    [Fact]
    public void ConfigManagerIsReadFromGuest3IniWithTheStatsPanelOff()
    {
        var config = ProductConfiguration.CreateConfigManager();

        Assert.Equal((GuestIni.SiteOrigin, GuestIni.GatewayHost, GuestIni.BridgePort),
            (config.GetString("Server", "WebsiteUrl"), config.GetString("Server", "GatewayHost"), config.GetInt("Server", "LocalBridgePort")));
        // Guest3.ini has no [UI] ShowStats of its own: the panel is off.
        Assert.False(config.GetBool("UI", "ShowStats"));
    }

    [Fact]
    public async Task DriftedEndpointsKeepProgramOffAReachableGateway()
    {
        var programGateway = typeof(Program).GetField("_gatewayManager", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var gateway = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _site.StoreDirectory);
        gateway.Start();
        using var manager = new GatewayManager();
        _site.Stub.GatewayPort = gateway.Port;
        try
        {
            await RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);
            Assert.Equal(("127.0.0.1", gateway.Port), (AppConstants.GatewayHost, AppConstants.GatewayPort));
            programGateway.SetValue(null, manager);

            await Program.InitializeGatewayAnonymous();

            Assert.False(manager.IsConnected);
            Assert.Equal(0, gateway.Ping());
        }
        finally
        {
            programGateway.SetValue(null, null);
            _site.Stub.GatewayPort = null;
            await RuntimeConfigBootstrap.TryRefreshAsync();
        }
    }
}

/// <summary>
/// RuntimeSession (001) as Program starts it: over the packaged runtime config it writes, it fetches the one of the
/// web site that Guest3.ini names (AppConstants.WebsiteUrl), the site stand-in, and refreshes from there too.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class RuntimeSessionTests
{
    private readonly GuestSite _site;

    public RuntimeSessionTests(GuestSite site) => _site = site;

    [Fact]
    public async Task RuntimeConfigComesFromTheConfiguredSiteAtStartAndOnRefresh()
    {
        using var session = new RuntimeSession();
        _site.Stub.GatewayPort = 17901;
        try
        {
            await session.StartRuntimeAsync(connectGateway: false);
            Assert.Equal("runtime-config ready: 127.0.0.1:17901", session.StatusMessage);

            _site.Stub.GatewayPort = 17902;
            Assert.True(await RuntimeConfigBootstrap.TryRefreshAsync());
            Assert.Equal(17902, AppConstants.GatewayPort);
        }
        finally
        {
            _site.Stub.GatewayPort = null;
            await RuntimeConfigBootstrap.TryRefreshAsync();
        }
    }
}
