using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Shared.SessionLogs;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>A refused session-log upload against a web site stand-in of its own on 127.0.0.1 (002).</summary>
[Collection(ProcessWideCollection.Name)]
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

/// <summary>
/// The session-log upload as the end of a remote screen starts it: ScreenScene.QueueSessionLogUpload (run by its OnExit)
/// hands Program's log file and the session to the uploader Program.StartServices made (ProgramServices), which sends
/// it to the site stand-in. The scene comes from its own constructor, as the lobby and the web bridge make it; it is
/// never entered, so it never connects.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class SessionLogUploadTests : IDisposable
{
    private static readonly PropertyInfo ProgramLogFile = typeof(Program).GetProperty(nameof(Program.CurrentLogFilePath))!;
    private readonly GuestSite _site;
    private readonly ProgramServices _services = new();
    private readonly string _log = Path.Combine(Path.GetTempPath(), "zt-guest-" + Guid.NewGuid().ToString("N") + ".log");

    public SessionLogUploadTests(GuestSite site) => _site = site;

    public void Dispose()
    {
        ProgramLogFile.SetValue(null, null);
        _services.Dispose();
        File.Delete(_log);
    }

    [Fact]
    public void TheEndOfAScreenSessionUploadsProgramsLogFileWithTheSession()
    {
        File.WriteAllText(_log, "[INFO] connected\n[INFO] disconnected\n");
        ProgramLogFile.SetValue(null, _log);   // the log file Main opens
        var token = Guid.NewGuid().ToString("N");
        var scene = new ScreenScene(_services.App.SceneManager, "127.0.0.1", 8555, _services.App, null, 7001, "PC-01", 1, token, 60, "guest1", pcSessionId: 501);

        typeof(ScreenScene).GetMethod("QueueSessionLogUpload", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scene, new object[] { "user" });

        // Uploaded: the uploader has moved the bundle to its spool's "uploaded" folder.
        var uploaded = Path.Combine(AppContext.BaseDirectory, "log", "spool", "uploaded");
        SessionLogBundleManifest? Sent() => Directory.Exists(uploaded)
            ? Directory.GetDirectories(uploaded).Select(d => SessionLogBundleBuilder.ReadUtf8Json<SessionLogBundleManifest>(Path.Combine(d, "manifest.json")))
                .FirstOrDefault(m => m?.SessionToken == token)
            : null;
        Assert.True(SpinWait.SpinUntil(() => Sent() != null, HostFixture.Timeout));
        var stored = Path.Combine(_site.StoreDirectory, "session-logs", Sent()!.BundleId);
        using var zip = ZipFile.OpenRead(Path.Combine(stored, "bundle.zip"));
        using var sentLog = new StreamReader(Assert.Single(zip.Entries).Open());
        Assert.Equal(File.ReadAllText(_log), sentLog.ReadToEnd());
    }
}

/// <summary>
/// A bundle left in the spool with its state file cut short, as a crash while writing it leaves it, is sent when
/// Program starts its services again (ProgramServices), and the start goes on past it.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class PendingSessionLogTests(GuestSite site)
{
    [Fact]
    public void ABundleWhoseStateFileWasCutShortIsSentAtTheNextStart()
    {
        var log = Path.Combine(Path.GetTempPath(), "zt-guest-" + Guid.NewGuid().ToString("N") + ".log");
        File.WriteAllText(log, "[INFO] connected\n");
        var manifest = new SessionLogBundleManifest { BundleId = Guid.NewGuid().ToString("N"), AppName = "CalleNo" };
        var bundle = SessionLogBundleBuilder.QueueBundle(Path.Combine(AppContext.BaseDirectory, "log", "spool"), manifest, new[] { log });
        var state = Path.Combine(bundle, "state.json");
        File.WriteAllText(state, File.ReadAllText(state)[..10]);

        using var services = new ProgramServices();

        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(site.StoreDirectory, "session-logs", manifest.BundleId, "bundle.zip")), HostFixture.Timeout));
        File.Delete(log);
    }
}

/// <summary>
/// What a remote screen takes from the web site, through the scene's own code against the site stand-in that Guest3.ini
/// [Api] points it at: the admin session actions EvaluateSessionPolicy polls and feeds to ShutdownNoticeTracker, and the
/// connection welcome popup's message. The scene comes from its own constructor and is marked connected; it never connects.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class SessionSiteTests(GuestSite site)
{
    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task AdminNoticeThenDisconnectAndTheWelcomeMessageComeFromTheSite()
    {
        var token = Guid.NewGuid().ToString("N");
        var app = new ImGuiApp();
        var scene = new ScreenScene(app.SceneManager, "127.0.0.1", 8555, app, null, 7001, "PC-01", 1, token, 60, "guest1", pcSessionId: 501);
        typeof(ScreenScene).GetField("isConnected", Instance)!.SetValue(scene, true);
        var tracker = (ShutdownNoticeTracker)typeof(ScreenScene).GetField("sessionPolicy", Instance)!.GetValue(scene)!;
        var evaluate = typeof(ScreenScene).GetMethod("EvaluateSessionPolicy", Instance)!;
        bool Poll()
        {
            typeof(ScreenScene).GetField("sessionPolicyPolledUtc", Instance)!.SetValue(scene, DateTime.MinValue);   // the poll interval has passed
            Assert.False((bool)evaluate.Invoke(scene, null)!);   // sends the request
            Assert.True(((Task)typeof(ScreenScene).GetField("sessionPolicyTask", Instance)!.GetValue(scene)!).Wait(HostFixture.Timeout));
            return (bool)evaluate.Invoke(scene, null)!;          // applies the answer
        }

        var actions = Path.Combine(site.DataDirectory, "admin-actions.json");
        File.WriteAllText(actions, $$"""{ "{{token}}": { "noticeId": "n1", "noticeMessage": "서버 점검 안내" } }""");
        Assert.False(Poll());
        Assert.Equal("긴급 공지\n서버 점검 안내", typeof(ScreenScene).GetField("toastText", Instance)!.GetValue(scene));
        Assert.False(tracker.ShouldDisconnect);

        File.WriteAllText(actions, $$"""{ "{{token}}": { "noticeId": "n1", "noticeMessage": "서버 점검 안내", "shouldDisconnect": true } }""");
        Assert.True(Poll());
        Assert.True(tracker.ShouldDisconnect);

        var welcomeFile = Path.Combine(site.DataDirectory, "welcome.json");
        var loadWelcome = typeof(ScreenScene).GetMethod("LoadGuestConnectionMessageOverrideAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        File.WriteAllText(welcomeFile, """{ "title": "점검 안내", "message": "오늘 밤 11시에 점검이 있습니다." }""");
        var welcome = await (Task<WelcomePopupText>)loadWelcome.Invoke(null, null)!;
        Assert.Equal(("점검 안내", "오늘 밤 11시에 점검이 있습니다."), (welcome.Title, welcome.Message));

        File.Delete(welcomeFile);   // the site answers an error
        welcome = await (Task<WelcomePopupText>)loadWelcome.Invoke(null, null)!;
        Assert.Equal(typeof(ScreenScene).GetField("WelcomeMessage", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null), welcome.Message);
    }
}

/// <summary>
/// The host closes the connection and the scene is left (its OnExit ends the auto-reconnect generation) before the
/// main thread runs the reconnect the close queued: that stale reconnect leaves the scene and Program alone.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class ScreenSceneReconnectTests
{
    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public void AReconnectQueuedBeforeTheSceneWasLeftDoesNotEndTheSession()
    {
        var app = new ImGuiApp();
        var scene = new ScreenScene(app.SceneManager, "127.0.0.1", 8555, app, null, 7001, "PC-01", 1, Guid.NewGuid().ToString("N"), 60, "guest1", pcSessionId: 501);
        typeof(ScreenScene).GetField("isConnected", Instance)!.SetValue(scene, true);

        typeof(ScreenScene).GetMethod("OnRemoteConnectionClosed", Instance)!.Invoke(scene, null);
        typeof(ScreenScene).GetMethod("InvalidateAutoReconnect", Instance)!.Invoke(scene, new object[] { "screen_exit:user" });
        var mainThread = (ConcurrentQueue<Action>)typeof(ImGuiApp).GetField("mainThreadActions", Instance)!.GetValue(app)!;
        mainThread.Last()();   // the reconnect the close queued

        Assert.False((bool)typeof(ScreenScene).GetField("disconnecting", Instance)!.GetValue(scene)!);
    }
}
