using System;
using System.IO;
using PuppetAtelier;
using PuppetAtelier.Player;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Starts the game as the Player does (initializers, the scene, frames), on a machine of its own:
/// prefs under a temporary XDG_CONFIG_HOME, the store under AtelierApp.IsolatedRoot.</summary>
sealed class Game
{
    public readonly string Home = Path.Combine(Path.GetTempPath(), "atelier-game-" + Path.GetRandomFileName());
    public AtelierApp App { get; private set; }
    public VisualElement Root => App.UI.document.rootVisualElement;

    public Game Start()
    {
        PlayerLoop.Reset();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        AtelierApp.IsolatedRoot = Path.Combine(Home, "saves");
        PlayerLoop.FixedStep = 1f / 30f;
        PlayerLoop.RunInitializers(typeof(AtelierApp).Assembly);
        App = Scene.Build();
        Frames(3);
        return this;
    }

    /// <summary>Quits as the player does (OnApplicationQuit, prefs written), then starts again on the same machine.</summary>
    public Game Restart()
    {
        Application.Quit();
        Frames(1);
        return Start();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Frame();
    }

    /// <summary>Presses a control as the harness does: a submit event, then a frame.</summary>
    public void Press(string name)
    {
        var control = Root.Q(name) ?? throw new InvalidOperationException("No control named " + name);
        using (var e = NavigationSubmitEvent.GetPooled())
        {
            e.target = control;
            control.SendEvent(e);
        }
        Frames(1);
    }
}
