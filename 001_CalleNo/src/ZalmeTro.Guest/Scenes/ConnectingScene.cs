/*
 * Draws a full-screen, borderless, fixed overlay with an animated title card while the guest
 * waits. Every frame it reads the connection flag, server name and PC number from Program, so the
 * card reflects changes without any state kept in the scene.
 */
using System.Numerics;
using CalleNo;
using ImGuiNET;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes;

public sealed class ConnectingScene : IScene
{
    private readonly SceneManager _sceneManager;
    private readonly ImGuiApp _app;

    public string Name => "ConnectingScene";
    public bool RequiresContinuousRendering => true;

    public ConnectingScene(SceneManager sceneManager, ImGuiApp app)
    {
        _sceneManager = sceneManager;
        _app = app;
    }

    public void OnEnter()
    {
        _app.SetWindowTitle("ObneFen");
    }

    public void OnRender(float deltaTime)
    {
        var displaySize = ImGui.GetMainViewport().Size;
        ImGui.SetNextWindowPos(Vector2.Zero);
        ImGui.SetNextWindowSize(displaySize);
        // Both pushes are undone by PopStyleVar(2) after End, so the count there must change if a
        // push is added or removed.
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
        ImGui.Begin(
            "##ConnectingOverlay",
            ImGuiWindowFlags.NoTitleBar
            | ImGuiWindowFlags.NoResize
            | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoScrollbar
            | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoBringToFrontOnFocus);
        var time = (float)ImGui.GetTime();
        var dots = new[] { "", ".", "..", "..." };
        // Doubling the time gives two steps per second, so the dot suffix cycles through all four
        // states every two seconds; at 1.7 s, (int)3.4 % 4 = 3 picks three dots.
        int dotIndex = (int)(time * 2f) % dots.Length;
        bool reconnecting = Program.IsRemoteConnecting;
        var name = Program.CurrentServerName;
        int number = Program.CurrentPcNumber;
        // A blank name falls back to the PC number, or to a placeholder when the number is zero or
        // less; a name with a positive number shows both, joined by a middle dot.
        var identity = string.IsNullOrWhiteSpace(name)
            ? number > 0 ? $"PC #{number}" : "접속 정보 확인 중"
            : number > 0 ? $"{name} · PC #{number}" : name;
        // The last argument is null where LoadingScene passes a button label, and the returned
        // value is not used here.
        TitleCardRenderer.DrawTitleCard(
            Vector2.Zero,
            displaySize,
            time * 0.18f,
            reconnecting ? "SESSION STANDBY" : "CALLENO",
            reconnecting ? "원격 화면 준비 중" : "대기 중",
            identity,
            reconnecting ? "곧 원격 화면이 시작됩니다" + dots[dotIndex] : "트레이에서 실행 중입니다" + dots[dotIndex], null);
        ImGui.End();
        ImGui.PopStyleVar(2);
    }

    public void OnExit()
    {
        // No cleanup needed
    }
}
