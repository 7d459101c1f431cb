using System.Reflection;
using CalleNo;
using ObneFen.Client.Runtime;
using ObneFen.Client.Services;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Stubs;
using static ZalmeTro.Guest.Tests.WebBridgeTests;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The app's update scheduler (001) as Program.StartServices starts it (ProgramServices): AutoUpdateRuntimeAdapter reads
/// Program's remote-session state, and the app's UpdateStatusBroadcaster tells the web pages on Program.WebSocketServer.
/// The site stand-in announces version 0.0.0.0, so no check finds an update: no updater can start and the adapter's
/// RequestApplicationExit (Environment.Exit) is never reached.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class UpdateSchedulerTests : IDisposable
{
    private readonly ProgramServices _services = new();

    public void Dispose() => _services.Dispose();

    [Fact]
    public async Task UpdateCheckWaitsWhileARemoteSessionIsActiveAndWebPagesHearWhenItStarts()
    {
        var scheduler = typeof(Program).GetField("_updateScheduler", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        // The timer's tick, without waiting the 10 s for it.
        void Tick() => typeof(UpdateScheduler).GetMethod("CheckForUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, new object?[] { null });
        using var page = await OpenAsync();
        await AskAsync(page, """{"event":"health"}""");   // the bridge has taken the page in

        Program.NotifyRemoteConnecting("guest1", "PC-01", 1, 120);
        Tick();
        // Nothing was sent: the next the page hears is the answer to its own request.
        Assert.Equal("ok", (await AskAsync(page, """{"event":"health"}"""))["status"]?.GetValue<string>());

        Program.ResetRemoteSessionState(clearActiveSessionToken: true, preserveLoginIdForWebSession: false, reason: "test");
        Tick();
        var heard = await ReceiveAsync(page);
        Assert.Equal(("updateStatus", "checking"), (heard["event"]?.GetValue<string>(), heard["data"]?["status"]?.GetValue<string>()));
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
    public void TheStatsPanelIsOffWhenGuest3IniHasNoShowStatsOfItsOwn()
    {
        Assert.False(ProductConfiguration.CreateConfigManager().GetBool("UI", "ShowStats"));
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
/// web site that Guest3.ini names (AppConstants.WebsiteUrl), the site stand-in, caches it, and keeps it when a later
/// refresh finds the site failing.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class RuntimeSessionTests(GuestSite site)
{
    [Fact]
    public async Task RuntimeConfigComesFromTheConfiguredSiteAndIsKeptWhenTheSiteFails()
    {
        var cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "runtime-config.guest.json");
        File.Delete(cache);
        var served = Path.Combine(site.DataDirectory, "runtime-config.json");
        var config = File.ReadAllText(served);
        using var session = new RuntimeSession();
        site.Stub.GatewayPort = 17901;
        try
        {
            await session.StartRuntimeAsync(connectGateway: false);
            Assert.Equal("runtime-config ready: 127.0.0.1:17901", session.StatusMessage);
            Assert.Equal("stub-ops-token", RuntimeConfigBootstrap.GetOpsWriteToken());
            Assert.True(File.Exists(cache));

            File.Delete(served);   // the site answers an error
            Assert.False(await RuntimeConfigBootstrap.TryRefreshAsync());
            Assert.Equal(17901, AppConstants.GatewayPort);
        }
        finally
        {
            File.WriteAllText(served, config);
            site.Stub.GatewayPort = null;
            await RuntimeConfigBootstrap.TryRefreshAsync();
        }
    }
}
