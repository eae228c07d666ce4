using System.Linq;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class PaintingTests
{
    // Points on the Player's figure, in the puppet's own space: the head's front and the left arm's front.
    static readonly Vector3 Head = new Vector3(-0.1f, 1.5f, -0.38f), HeadRight = new Vector3(0.1f, 1.5f, -0.38f);
    static readonly Vector3 Arm = new Vector3(0.43f, 0.5f, -0.13f), ArmUp = new Vector3(0.43f, 0.8f, -0.13f);

    /// <summary>A fresh blank on the bench, its landing hop over.</summary>
    static Game Atelier()
    {
        var game = new Game().Start();
        game.Press("choose-blank");
        game.Press("start-painting");
        game.Frames(30);
        return game;
    }

    /// <summary>A press, a drag and a release, from one point of the puppet to another.</summary>
    static void Stroke(AtelierApp app, Vector3 from, Vector3 to)
    {
        Vector2 start = app.View.WorldToScreenPoint(app.Canvas.Transform.TransformPoint(from));
        Vector2 end = app.View.WorldToScreenPoint(app.Canvas.Transform.TransformPoint(to));
        app.Input.ProcessPaint(start, true, true, false);
        app.Input.ProcessPaint(end, false, true, false);
        app.Input.ProcessPaint(end, false, false, false);
    }

    /// <summary>Presses an unnamed control as Game.Press does: the first of its class whose tip begins with the text.</summary>
    static void Tap(Game game, string className, string tip)
    {
        var control = game.Root.Query(className: className).ToList().First(e => e.tooltip?.StartsWith(tip) == true);
        using (var e = NavigationSubmitEvent.GetPooled())
        {
            e.target = control;
            control.SendEvent(e);
        }
        game.Frames(1);
    }

    [Fact]
    public void EachToolMirrorAndRegionLockLayOneUndoStepAndCountTheirMarks()
    {
        var game = Atelier();
        var app = game.App;
        var history = app.Canvas.History;
        var creation = app.Creation;
        void Counted(int steps, int front, int back)
        {
            Assert.Equal(steps, history.UndoCount);
            Assert.Equal(steps, creation.strokes);
            Assert.Equal((front, back), (creation.frontMarks, creation.backMarks));
        }

        Stroke(app, Head, HeadRight);
        Counted(1, 1, 0);
        Assert.Equal(new[] { ColorUtility.ToHtmlStringRGB(app.Brush.color) }, creation.usedColors);

        long before = history.AllocatedBytes;
        Stroke(app, Arm, ArmUp);
        long plain = history.AllocatedBytes - before;
        Counted(2, 2, 0);
        // Mirrored, the same stroke also paints the other arm: its step keeps both arms' cells, so it weighs more.
        string mirror = Loc.T("brush.mirror.tip", "key", app.Input.Label(PaintInput.Shortcut.Mirror));
        Tap(game, "switch-row", mirror);
        before = history.AllocatedBytes;
        Stroke(app, Arm, ArmUp);
        Assert.True(history.AllocatedBytes - before > plain, "the mirrored half is not in the step");
        Counted(3, 3, 0);
        Tap(game, "switch-row", mirror);

        // Locked, a stroke that runs from the head down the body is held to the head, where it began,
        // and the lock row names it.
        game.Press("lock-to-part");
        Stroke(app, Head, new Vector3(0f, 0.6f, -0.28f));
        game.Frames(1);
        Assert.Equal("Head", app.UI.PartLine);
        Counted(4, 4, 0);
        game.Press("lock-to-part");

        Tap(game, "tool-tile", Loc.T("tool.fill"));
        game.Press("Color 4D96FF");
        Stroke(app, Head, Head);
        Counted(5, 5, 0);

        // From behind: the eraser leaves a back mark and uses no colour; a stamp counts as a stamp.
        Tap(game, "view-cell", Loc.T("view.back.tip"));
        game.Frames(20);
        game.Press("Color F15BB5");
        Tap(game, "tool-tile", Loc.T("tool.eraser"));
        Stroke(app, new Vector3(0.1f, 1.5f, 0.38f), new Vector3(-0.1f, 1.5f, 0.38f));
        Counted(6, 5, 1);
        Assert.DoesNotContain("F15BB5", creation.usedColors);
        Tap(game, "tool-tile", Loc.T("tool.stamp"));
        game.Press("Stamp flower");
        Stroke(app, new Vector3(0f, 0.6f, 0.28f), new Vector3(0f, 0.6f, 0.28f));
        Counted(7, 5, 2);
        Assert.Equal((1, 1), (creation.stampCount, creation.flowerStamps));
    }

    [Fact]
    public void UndoAndRedoFromTheActionBarAndTheKeyboardShortcut()
    {
        var game = Atelier();
        var app = game.App;
        var history = app.Canvas.History;
        string key = app.Input.Label(PaintInput.Shortcut.Undo);
        Stroke(app, Head, HeadRight);
        Stroke(app, Arm, ArmUp);
        game.Frames(1);// the bar enables its undo button on its next tick
        Tap(game, "raised", Loc.T("atelier.undo.tip", "key", key));
        Assert.Equal((1, 1), (history.UndoCount, history.RedoCount));
        Tap(game, "raised", Loc.T("atelier.redo.tip", "key", key));
        Assert.Equal((2, 0), (history.UndoCount, history.RedoCount));

        // Ctrl+Z undoes, Ctrl+Shift+Z redoes; Z alone is no shortcut.
        var keyboard = InputSystem.AddDevice<Keyboard>();
        void Keys(float ctrl, float shift, float z)
        {
            keyboard[Key.LeftCtrl].QueueValue(ctrl);
            keyboard[Key.LeftShift].QueueValue(shift);
            keyboard[Key.Z].QueueValue(z);
            game.Frames(1);
        }
        Keys(1, 0, 1);
        Assert.Equal((1, 1), (history.UndoCount, history.RedoCount));
        Keys(1, 1, 0);
        Keys(1, 1, 1);
        Assert.Equal((2, 0), (history.UndoCount, history.RedoCount));
        Keys(0, 0, 0);
        Keys(0, 0, 1);
        Assert.Equal((2, 0), (history.UndoCount, history.RedoCount));
    }
}
