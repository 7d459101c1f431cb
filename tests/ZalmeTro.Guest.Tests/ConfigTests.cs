using ZalmeTro.Guest.Config;
using ZalmeTro.Shared.RuntimeConfig;

namespace ZalmeTro.Guest.Tests;

/// <summary>ConfigManager reading and writing a Guest3.ini-style file beside the binaries (003).</summary>
public class ConfigManagerTests : IDisposable
{
    private readonly string _fileName = "zt-config-" + Guid.NewGuid().ToString("N") + ".ini";

    private string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _fileName);

    public void Dispose() => File.Delete(FilePath);

    [Fact]
    public void IniFileIsReadBySectionOverTheDefaults()
    {
        File.WriteAllText(FilePath, """
              [ settings ]
            Sound = no
            FrameSpeed=fast
            GraphicsAccel=sometimes

            [UI]
            TopPanelPercent=0.35
            [Server]
            WebsiteUrl=https://site.example/?a=b
            """);

        var config = new ConfigManager(_fileName);
        config.Load();

        Assert.Equal(AppConstants.DEFAULT_QUALITY, config.GetInt("Settings", "Quality"));
        Assert.False(config.GetBool("SETTINGS", "sound"));
        Assert.Equal(7, config.GetInt("Settings", "FrameSpeed", 7));
        Assert.True(config.GetBool("Settings", "GraphicsAccel", true));
        Assert.Equal(0.35f, config.GetFloat("UI", "TopPanelPercent"));
        Assert.True(config.GetBool("UI", "ShowStats"));
        Assert.Equal("https://site.example/?a=b", config.GetString("Server", "WebsiteUrl"));
    }

    [Fact]
    public void MissingFileIsCreatedWithTheDefaults()
    {
        new ConfigManager(_fileName).Load();

        Assert.Contains($"Quality={AppConstants.DEFAULT_QUALITY}", File.ReadAllLines(FilePath));
    }
}

/// <summary>
/// AppConstants: the values it derives from Guest3.ini (written by <see cref="GuestIni"/>) and the runtime config,
/// and which of the two wins. It primes the runtime config itself from the site stand-in, so no other test's
/// runtime config matters.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class AppConstantsTests
{
    [Fact]
    public async Task ValuesComeFromGuest3IniAndTheRuntimeConfigWinsWhereItSpeaks()
    {
        await RuntimeConfigBootstrap.PrimeAsync("guest", GuestIni.SiteOrigin);
        Assert.Equal("127.0.0.1", RuntimeConfigBootstrap.GetGatewayHost());

        Assert.Equal(GuestIni.SiteOrigin + "/", AppConstants.WebsiteUrl);
        Assert.Equal(GuestIni.SiteOrigin, AppConstants.WebApiBaseUrl);
        Assert.Equal(GuestIni.BridgePort, AppConstants.LocalBridgePort);
        Assert.Equal(7555, AppConstants.DefaultServerPort);

        // Runtime config first, Guest3.ini where the runtime config says nothing.
        Assert.Equal(("127.0.0.1", 17885, GuestIni.GatewayFallbackHost),
            (AppConstants.GatewayHost, AppConstants.GatewayPort, AppConstants.GatewayFallbackHost));
        Assert.Equal(GuestIni.SiteOrigin + "/ops-write-api/v1/session-log-bundles", AppConstants.OpsWriteUrl);

        // Guest3.ini first for the update and callback addresses.
        Assert.Equal(GuestIni.VersionUrl, AppConstants.UpdateVersionUrl);
        Assert.Equal(GuestIni.SiteOrigin + "/api/user/disconnect_tcp.php", AppConstants.DisconnectUrl);
    }
}
