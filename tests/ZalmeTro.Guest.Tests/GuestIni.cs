using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ZalmeTro.Guest.Config;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The Guest3.ini the client core reads beside its binaries, written when the test assembly loads, before any test
/// runs: the local web bridge, the web site stand-in and the host's streaming channels get free ports chosen here.
/// The app's module initializer (ProductConfiguration) writes the packaged product settings into that file and hands
/// them to AppConstants whenever an app type is first touched: it is run first, then the file is rewritten and
/// AppConstants reloads it on its next use.
/// </summary>
public static class GuestIni
{
    public const string GatewayHost = "gateway.ini.example";
    public const string GatewayFallbackHost = "fallback.ini.example";

    public static int BridgePort { get; private set; }

    public static int SitePort { get; private set; }

    /// <summary>Origin of the web site stand-in, without a trailing slash (as written in [Server] WebsiteUrl).</summary>
    public static string SiteOrigin => $"http://127.0.0.1:{SitePort}";

    public static string VersionUrl => SiteOrigin + "/new/client/ver.txt";

    [ModuleInitializer]
    internal static void Write()
    {
        RuntimeHelpers.RunModuleConstructor(typeof(CalleNo.Program).Module.ModuleHandle);
        var ports = Enumerable.Range(0, 5).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        ports.ForEach(listener => listener.Start());
        var free = ports.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
        ports.ForEach(listener => listener.Stop());
        (BridgePort, SitePort) = (free[0], free[1]);

        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Guest3.ini"), $"""
            ; Guest3 configuration for the tests
            # (written by GuestIni)

            [ Server ]
            WebsiteUrl = {SiteOrigin}
            LocalBridgePort={BridgePort}
            GatewayHost={GatewayHost}
            GatewayFallbackHost={GatewayFallbackHost}
            DefaultServerPort=not-a-port

            [Api]
            DisconnectUrl={SiteOrigin}/api/user/disconnect_tcp.php
            SessionAdminActionsUrl={SiteOrigin}/api/user/session_admin_actions.php
            GuestConnectionWelcomeUrl={SiteOrigin}/api/guest_connection_welcome.php
            OpsWriteUrl=http://ops.ini.example

            [Update]
            VersionUrl={VersionUrl}

            [Streaming]
            DirectVideoConnectionPort={free[2]}
            DirectAudioConnectionPort={free[3]}
            DirectInputConnectionPort={free[4]}
            """);
        typeof(AppConstants).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }
}

/// <summary>
/// The web site stand-in on the port Guest3.ini names, with its own data: an update folder whose ver.txt a test
/// rewrites, a guest runtime config, and the sign-in accounts of the shared stand-in data.
/// </summary>
public sealed class GuestSite : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zt-site-" + Guid.NewGuid().ToString("N"));

    public GuestSite()
    {
        Directory.CreateDirectory(Path.Combine(DataDirectory, "update", "new", "client", "Guest3"));
        File.WriteAllText(Path.Combine(DataDirectory, "update", "new", "client", "Guest3", "readme.txt"), "package");
        SetVersion("0.0.0.0");
        File.WriteAllText(Path.Combine(DataDirectory, "runtime-config.json"), """
            {
              "guest": {
                "config_version": "ini-tests",
                "gateway": { "host": "127.0.0.1", "port": 17885 },
                "ops_write": { "url": "{origin}/", "token": "stub-ops-token" },
                "update": { "client_version_url": "{origin}/runtime/ver.txt" }
              }
            }
            """);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "accounts.json"), Path.Combine(DataDirectory, "accounts.json"));

        Stub = new HttpStub(DataDirectory, StoreDirectory, GuestIni.SitePort);
        Stub.Start();
    }

    public HttpStub Stub { get; }

    public string DataDirectory => Path.Combine(_root, "data");

    public string StoreDirectory => Path.Combine(_root, "store");

    /// <summary>The version the site's ver.txt announces (the stand-in adds package size and URL).</summary>
    public void SetVersion(string version) =>
        File.WriteAllText(Path.Combine(DataDirectory, "update", "new", "client", "ver.txt"), version + "\nGuest3.zip\n");

    public void Dispose()
    {
        Stub.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}

/// <summary>
/// Tests that touch state shared by the whole process (Guest3.ini via AppConstants, the runtime config, the log file,
/// the console, the TimeSync offset, the bridge port). They run one by one, after the parallel tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessWideCollection : ICollectionFixture<GuestSite>
{
    public const string Name = "Process-wide state";
}
