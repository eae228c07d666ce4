using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PuppetAtelier;
using PuppetAtelier.Player;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Starts the game as the Player does (initializers, the scene, frames), on a machine of its own:
/// prefs under a temporary XDG_CONFIG_HOME, the store under AtelierApp.IsolatedRoot.</summary>
sealed class Game
{
    /// <summary>
    /// A random folder per instance holds both prefs and saves for this game.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "atelier-game-" + Path.GetRandomFileName());
    public AtelierApp App { get; private set; }
    public VisualElement Root => App.UI.document.rootVisualElement;

    /// <summary>A creation's paint at 1024, this red all over, as the store keeps it.</summary>
    public static readonly Color32 Red = new Color32(200, 40, 40, 255);
    /// <summary>
    /// Encoded once on first use and shared, since encoding a 1024x1024 PNG is slow.
    /// </summary>
    static byte[] redPaint;
    public static byte[] RedPaint => redPaint ??= Paint(Red);

    static byte[] Paint(Color32 colour)
    {
        // No mip chain and a linear texture, so the pixels encode as set.
        var paint = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
        paint.SetPixels32(Enumerable.Repeat(colour, 1024 * 1024).ToArray());
        return paint.EncodeToPNG();
    }

    public Game Start()
    {
        // Reset comes first, so each Start, Restart included, begins from empty engine state.
        PlayerLoop.Reset();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        AtelierApp.IsolatedRoot = Path.Combine(Home, "saves");
        PlayerLoop.FixedStep = 1f / 30f;
        PlayerLoop.RunInitializers(typeof(AtelierApp).Assembly);
        App = Scene.Build();
        // Three frames let startup work finish before a test looks at the screen.
        Frames(3);
        return this;
    }

    /// <summary>Quits as the player does (OnApplicationQuit, prefs written), then starts again on the same machine.</summary>
    public Game Restart()
    {
        // One frame after Quit lets the quit handlers write prefs before Start resets everything.
        Application.Quit();
        Frames(1);
        return Start();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Frame();
    }

    /// <summary>Presses a control as the harness does: a submit event, then a frame.</summary>
    public void Press(string name) => Press(Root.Q(name) ?? throw new InvalidOperationException("No control named " + name));

    /// <summary>Presses a control that has no name: the first of its class whose tip begins with the text.</summary>
    public void Press(string className, string tip) =>
        Press(Root.Query(className: className).ToList().First(e => e.tooltip?.StartsWith(tip) == true));

    public void Press(VisualElement control)
    {
        // The pooled event goes back to its pool when the using block ends.
        using (var e = NavigationSubmitEvent.GetPooled())
        {
            e.target = control;
            control.SendEvent(e);
        }
        // A frame after each press lets the UI apply its result before the next step.
        Frames(1);
    }

    /// <summary>The switch that carries this label.</summary>
    public ToySwitch Switch(string label) =>
        Root.Query<ToySwitch>().ToList().First(s => s.Q<Label>(className: "switch-label").text == label);

    /// <summary>A press on a slider given a width (there is no layout here), at a fraction of its track.</summary>
    public void Slide(ToySlider slider, float fraction)
    {
        // With a fixed 200 px width, a fraction maps to pixels: 0.25 presses at 50 px along the
        // track.
        slider.style.width = 200f;
        var at = slider.worldBound.position + new Vector2(200f * fraction, 5f);
        using (var down = PointerDownEvent.GetPooled()) { down.position = at; down.target = slider; slider.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled()) { up.position = at; up.target = slider; slider.SendEvent(up); }
        Frames(1);
    }

    /// <summary>Types the parental gate's answer (or a wrong one) on its pad and checks it.</summary>
    public void Answer(bool right = true)
    {
        // A wrong answer adds 1: for an answer of 12 the keys pressed are 1 then 3; invariant
        // culture keeps the digits ASCII.
        foreach (char digit in (App.UI.Gate.Answer + (right ? 0 : 1)).ToString(CultureInfo.InvariantCulture)) Press("gate-key-" + digit);
        Press("gate-check");
    }

    /// <summary>From the menu to the bench with a fresh puppet, its landing hop over, at the smaller canvas the
    /// settings offer so each save stays quick.</summary>
    public Game Bench()
    {
        // Set before choosing the puppet, so the new creation takes the smaller canvas.
        App.NewResolution = 1024;
        Press("choose-blank");
        Press("start-painting");
        // Thirty frames at a 1/30 s fixed step is one second, enough for the landing hop.
        Frames(30);
        return this;
    }

    /// <summary>A file where the creation's folder belongs makes every write of it throw (as PlayerSmoke's
    /// SaveFailure does).</summary>
    public string Block()
    {
        var folder = Path.Combine(App.Store.Root, App.Creation.id);
        // A file at the folder's own path makes any attempt to create or write the folder fail.
        File.WriteAllText(folder, "in the way");
        return folder;
    }

    /// <summary>A short stroke across the front of the puppet's head.</summary>
    public void Stroke() => Stroke(new Vector3(-0.1f, 1.5f, -0.38f), new Vector3(0.1f, 1.5f, -0.38f));

    /// <summary>A press, a drag and a release, from one point of the puppet (in its own space) to another;
    /// <paramref name="held"/> runs before the release.</summary>
    public void Stroke(Vector3 from, Vector3 to, Action held = null)
    {
        // From the puppet's space to the world, then to the screen point the input expects.
        Vector2 start = App.View.WorldToScreenPoint(App.Canvas.Transform.TransformPoint(from));
        Vector2 end = App.View.WorldToScreenPoint(App.Canvas.Transform.TransformPoint(to));
        // Press at the start, drag to the end, then release there, with held run before the
        // release.
        App.Input.ProcessPaint(start, true, true, false);
        App.Input.ProcessPaint(end, false, true, false);
        held?.Invoke();
        App.Input.ProcessPaint(end, false, false, false);
    }
}
