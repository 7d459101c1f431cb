using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// ShutdownNoticeTracker (001): what ScreenScene shows from the admin session actions it polls during a session
/// (times in seconds: the server's epoch in the snapshot, the local clock as <c>now</c>).
/// </summary>
public class ShutdownNoticeTrackerTests
{
    [Fact]
    public void NoticesAreShownOnceAWithdrawnDeadlineIsAnnouncedAndDisconnectIsPassedOn()
    {
        var tracker = new ShutdownNoticeTracker();

        Assert.Equal("긴급 공지\n서버 점검 안내", tracker.ProcessSnapshot(new(1_000, "n1", "서버 점검 안내", "t1", "저장하세요", 1_600, false), 0));
        // The next poll carries the same notice: not shown again.
        Assert.Null(tracker.ProcessSnapshot(new(1_005, "n1", "서버 점검 안내", "t1", "저장하세요", 1_600, false), 5));

        // The admin withdraws the deadline while posting a new notice: both, the notice first.
        Assert.Equal("긴급 공지\n연장되었습니다\n\n" + SessionNoticeTexts.ScheduledDisconnectCancelled,
            tracker.ProcessSnapshot(new(1_010, "n2", "연장되었습니다", null, null, null, false), 10));
        Assert.Null(tracker.GetRemainingSeconds(10));
        Assert.Null(tracker.BuildCountdownMessage(10));
        Assert.False(tracker.ShouldDisconnect);

        Assert.Null(tracker.ProcessSnapshot(new(1_020, "n2", "연장되었습니다", null, null, null, true), 20));
        Assert.True(tracker.ShouldDisconnect);
    }

    [Fact]
    public void CountdownIsAnnouncedOncePerMinuteStepAndAfreshForANewTimer()
    {
        var tracker = new ShutdownNoticeTracker();
        // Deadline 150 s after the server's clock (epoch 1150 = 09:19:10 KST), snapshot taken at local second 100.
        tracker.ProcessSnapshot(new(1_000, null, null, "t1", "작업을 저장하세요", 1_150, false), 100);

        Assert.Equal(90, tracker.GetRemainingSeconds(160));
        Assert.Equal("관리자 예약 종료 · 09:19:10 (한국시간), 약 3분 남았습니다.\n작업을 저장하세요", tracker.BuildCountdownMessage(100));
        Assert.Null(tracker.BuildCountdownMessage(120));   // 130 s left: still the third minute
        Assert.Equal("관리자 예약 종료 · 09:19:10 (한국시간), 약 2분 남았습니다.\n작업을 저장하세요", tracker.BuildCountdownMessage(131));

        // The same timer polled again keeps its announced step.
        tracker.ProcessSnapshot(new(1_035, null, null, "t1", "작업을 저장하세요", 1_150, false), 135);
        Assert.Null(tracker.BuildCountdownMessage(135));
        Assert.Null(tracker.BuildCountdownMessage(400));   // past the deadline: nothing to count

        // A new timer with a later deadline is announced from its first minute step.
        tracker.ProcessSnapshot(new(2_000, null, null, "t2", "다시 예약됨", 2_600, false), 400);
        Assert.Equal("관리자 예약 종료 · 09:43:20 (한국시간), 약 10분 남았습니다.\n다시 예약됨", tracker.BuildCountdownMessage(400));
    }
}

/// <summary>SceneManager (001): how the window switches scenes between frames.</summary>
public class SceneManagerTests
{
    private sealed class Scene(string name, List<string> log, bool continuous = false) : IScene
    {
        public string Name => name;

        public bool RequiresContinuousRendering => continuous;

        public void OnEnter() => log.Add(name + ".enter");

        public void OnRender(float deltaTime) => log.Add(name + ".render");

        public void OnExit() => log.Add(name + ".exit");
    }

    [Fact]
    public void ASwitchIsAppliedOnTheNextUpdateExitingTheOldSceneBeforeEnteringTheLastOneAsked()
    {
        var log = new List<string>();
        var scenes = new SceneManager();
        var home = new Scene("home", log);
        var screen = new Scene("screen", log);
        var lobby = new Scene("lobby", log, continuous: true);

        scenes.Update(0.016f);
        Assert.Empty(log);

        scenes.SwitchTo(home);
        Assert.Null(scenes.CurrentScene);
        scenes.Update(0.016f);
        Assert.Equal(new[] { "home.enter", "home.render" }, log);
        Assert.False(scenes.RequiresContinuousRendering());

        log.Clear();
        scenes.SwitchTo(screen);
        scenes.SwitchTo(lobby);
        Assert.Same(home, scenes.CurrentScene);
        scenes.Update(0.016f);
        Assert.Equal(new[] { "home.exit", "lobby.enter", "lobby.render" }, log);
        Assert.Same(lobby, scenes.CurrentScene);
        Assert.True(scenes.RequiresContinuousRendering());
    }
}

/// <summary>The PC name a session shows (PcNameResolver, 001).</summary>
public class PcNameTests
{
    [Fact]
    public void NamesThatAreEmptyPlaceholdersOrAddressesAreRefusedAndTheGatewayNameGetsThePcNumber()
    {
        Assert.Equal("VIP Room 3", PcNameResolver.SanitizeName("  VIP Room 3 "));
        Assert.Equal("42", PcNameResolver.SanitizeName("42"));   // IPAddress would read it as 0.0.0.42
        Assert.All(new[] { null, " ", new string('x', 101), "VIP\n3", "unknown", "pc", "192.168.0.15", "127.0.0.1:8555" },
            name => Assert.Null(PcNameResolver.SanitizeName(name)));

        Assert.Equal("VIP Room 3", PcNameResolver.ResolveName("VIP Room 3", "PC-01", 1));
        Assert.Equal("PC-01-1", PcNameResolver.ResolveName("Unknown", "PC-01", 1));
        Assert.Equal("Store-7", PcNameResolver.ResolveName(null, "Store-7", 7));
        Assert.Equal("PC #2", PcNameResolver.ResolveName(null, "192.168.0.15", 2));
        Assert.Equal("PC-01", PcNameResolver.ResolveName(null, "PC-01", 0));
    }
}
