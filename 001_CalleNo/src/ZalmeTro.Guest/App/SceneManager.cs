using System;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Interface for ImGui scenes.
/// </summary>
public interface IScene
{
    /// <summary>
    /// Called when the scene is entered.
    /// </summary>
    void OnEnter();

    /// <summary>
    /// Called every frame to render the scene.
    /// </summary>
    void OnRender(float deltaTime);

    /// <summary>
    /// Called when the scene is exited.
    /// </summary>
    void OnExit();

    /// <summary>
    /// Gets the scene name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Whether the scene requires continuous rendering (e.g., for animations).
    /// When false, the scene only renders when explicitly triggered.
    /// </summary>
    bool RequiresContinuousRendering { get; }
}

/// <summary>
/// Manages scene transitions and rendering.
/// </summary>
public class SceneManager
{
    private IScene? currentScene;
    private IScene? pendingScene;

    public IScene? CurrentScene => currentScene;

    /// <summary>
    /// Returns whether the current scene needs continuous rendering.
    /// </summary>
    public bool RequiresContinuousRendering()
    {
        // With no scene, continuous rendering is not requested.
        return currentScene?.RequiresContinuousRendering ?? false;
    }

    /// <summary>
    /// Switches to a new scene.
    /// </summary>
    public void SwitchTo(IScene newScene)
    {
        // Only records the request; the switch happens at the start of the next Update, so a scene
        // can call this from inside its own OnRender without being torn down mid-frame. If called
        // twice before then, the later scene wins.
        pendingScene = newScene;
    }

    /// <summary>
    /// Processes scene transitions.
    /// </summary>
    public void ProcessPendingTransition()
    {
        if (pendingScene == null)
            return;

        // The old scene exits before the new one enters.
        currentScene?.OnExit();
        currentScene = pendingScene;
        currentScene.OnEnter();
        pendingScene = null;

        Console.WriteLine($"[SceneManager] Switched to: {currentScene.Name}");
    }

    /// <summary>
    /// Updates and renders the current scene.
    /// </summary>
    public void Update(float deltaTime)
    {
        // Transitions are applied before the null check, so a first scene set by SwitchTo renders
        // in this same Update.
        ProcessPendingTransition();

        if (currentScene == null)
        {
            Log.Warning("[SceneManager] No current scene to render!");
            return;
        }

        currentScene.OnRender(deltaTime);
    }
}
