using System.IO.Compression;
using ZalmeTro.Shared.RuntimeConfig;
using ZalmeTro.Shared.SessionLogs;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>Runtime config and session-log upload against the web site stand-in on 127.0.0.1 (002).</summary>
public class WebServiceTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "zt-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpStub _site;

    public WebServiceTests()
    {
        Directory.CreateDirectory(_temp);
        _site = new HttpStub(Path.Combine(AppContext.BaseDirectory, "data"), Path.Combine(_temp, "site"));
        _site.Start();
    }

    public void Dispose()
    {
        _site.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    private string OpsWriteUrl => _site.BaseUrl + "ops-write-api/v1/session-log-bundles";

    private SessionLogBundleManifest Manifest(string logFolder, out string[] logFiles)
    {
        Directory.CreateDirectory(logFolder);
        File.WriteAllText(Path.Combine(logFolder, "guest.log"), "[INFO] connected\n[INFO] disconnected\n");
        File.WriteAllText(Path.Combine(logFolder, "pipeline.log"), "decode 60fps\n");
        File.WriteAllText(Path.Combine(logFolder, "crash.dmp"), "minidump");
        logFiles = Directory.GetFiles(logFolder);

        var started = DateTimeOffset.Now.AddMinutes(-30);
        return new SessionLogBundleManifest
        {
            BundleId = SessionLogBundleBuilder.GenerateBundleId("CalleNo", started, 1_000_001, "device-a", 501, "web-token"),
            AppName = "CalleNo",
            AppVersion = "1.0.0.5",
            DeviceId = "device-a",
            PcSessionId = 501,
            StartedAt = started.ToString("O"),
            EndedAt = DateTimeOffset.Now.ToString("O"),
            DisconnectReason = "user",
        };
    }

    [Fact]
    public async Task RuntimeConfigIsFetchedFromTheWebsiteUrlAndKeptWhenTheSiteIsDown()
    {
        var cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "runtime-config.guest.json");
        if (File.Exists(cache))
        {
            File.Delete(cache);
        }
        _site.GatewayPort = 17999;

        await RuntimeConfigBootstrap.PrimeAsync("guest", _site.BaseUrl);

        var origin = _site.BaseUrl.TrimEnd('/');
        Assert.Equal("127.0.0.1", RuntimeConfigBootstrap.GetGatewayHost());
        Assert.Equal(17999, RuntimeConfigBootstrap.GetGatewayPort());
        Assert.Equal(origin + "/api/user/disconnect_tcp.php", RuntimeConfigBootstrap.GetDisconnectUrl());
        Assert.Equal(origin + "/ops-write-api/v1/session-log-bundles", RuntimeConfigBootstrap.GetOpsWriteUrl());
        Assert.Equal("stub-ops-token", RuntimeConfigBootstrap.GetOpsWriteToken());
        Assert.Equal(origin + "/new/client/ver.txt", RuntimeConfigBootstrap.GetClientUpdateUrl());
        Assert.Equal(new[] { origin }, RuntimeConfigBootstrap.GetBrowserAutoLaunchOrigins());
        Assert.True(File.Exists(cache));

        _site.Stop();
        Assert.False(await RuntimeConfigBootstrap.TryRefreshAsync());
        Assert.Equal(17999, RuntimeConfigBootstrap.GetGatewayPort());
    }

    [Fact]
    public async Task SessionLogBundleFromALogFolderIsUploaded()
    {
        var spool = Path.Combine(_temp, "spool");
        var manifest = Manifest(Path.Combine(_temp, "logs"), out var logFiles);

        using (var uploader = new SessionLogUploader(OpsWriteUrl, "stub-ops-token", spool))
        {
            Assert.True(await uploader.QueueAndUploadWithStatusAsync(manifest, logFiles));
        }

        // Dumps stay out of the bundle; the site got the zip and a manifest that matches it.
        var stored = Path.Combine(_temp, "site", "session-logs", manifest.BundleId);
        using (var zip = ZipFile.OpenRead(Path.Combine(stored, "bundle.zip")))
        {
            Assert.Equal(new[] { $"{manifest.BundleId}/guest.log", $"{manifest.BundleId}/pipeline.log" },
                zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        }
        var sent = SessionLogBundleBuilder.ReadUtf8Json<SessionLogBundleManifest>(Path.Combine(stored, "manifest.json"))!;
        Assert.Equal(SessionLogBundleBuilder.ComputeSha256(Path.Combine(stored, "bundle.zip")), sent.Sha256);
        Assert.Equal(new[] { "guest.log", "pipeline.log" }, sent.LogFiles.OrderBy(n => n, StringComparer.Ordinal));

        Assert.True(Directory.Exists(Path.Combine(spool, "uploaded", manifest.BundleId)));
        Assert.False(Directory.Exists(Path.Combine(spool, "pending", manifest.BundleId)));

        var onlyDump = new SessionLogBundleManifest { BundleId = "dump-only" };
        Assert.Throws<InvalidOperationException>(() => SessionLogBundleBuilder.QueueBundle(spool, onlyDump, logFiles.Where(f => f.EndsWith(".dmp")).ToList()));
    }

    [Fact]
    public async Task RefusedSessionLogBundleStaysInTheSpoolAndIsSentLater()
    {
        var spool = Path.Combine(_temp, "spool");
        var manifest = Manifest(Path.Combine(_temp, "logs"), out var logFiles);

        using (var wrongToken = new SessionLogUploader(OpsWriteUrl, "expired-token", spool))
        {
            Assert.False(await wrongToken.QueueAndUploadWithStatusAsync(manifest, logFiles));
        }
        var failed = SessionLogBundleBuilder.ReadUtf8Json<SessionLogSpoolState>(Path.Combine(spool, "failed", manifest.BundleId, "state.json"))!;
        Assert.Equal(("failed", 1), (failed.Status, failed.AttemptCount));
        Assert.Contains("401", failed.LastError);

        using (var uploader = new SessionLogUploader(OpsWriteUrl, "stub-ops-token", spool))
        {
            await uploader.UploadPendingAsync();
        }
        var uploaded = SessionLogBundleBuilder.ReadUtf8Json<SessionLogSpoolState>(Path.Combine(spool, "uploaded", manifest.BundleId, "state.json"))!;
        Assert.Equal(("uploaded", 2), (uploaded.Status, uploaded.AttemptCount));
        Assert.True(File.Exists(Path.Combine(_temp, "site", "session-logs", manifest.BundleId, "bundle.zip")));
    }
}
