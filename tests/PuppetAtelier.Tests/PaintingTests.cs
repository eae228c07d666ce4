using PuppetAtelier;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Engine")]
public class PaintingTests
{
    // Points on the Player's figure, in the puppet's own space: the head's, the body's and the left arm's front.
    static readonly Vector3 Head = new Vector3(-0.1f, 1.5f, -0.38f), Body = new Vector3(0f, 0.6f, -0.28f);
    static readonly Vector3 Arm = new Vector3(0.43f, 0.5f, -0.13f), ArmUp = new Vector3(0.43f, 0.8f, -0.13f);

    [Fact]
    public void EachToolMirrorAndRegionLockLayOneUndoStepAndCountTheirMarks()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        var history = app.Canvas.History;
        var creation = app.Creation;
        void Counted(int steps, int front, int back)
        {
            Assert.Equal(steps, history.UndoCount);
            // Every undo step also counts as one stroke in the creation.
            Assert.Equal(steps, creation.strokes);
            Assert.Equal((front, back), (creation.frontMarks, creation.backMarks));
        }

        game.Stroke();
        Counted(1, 1, 0);
        Assert.Equal(new[] { ColorUtility.ToHtmlStringRGB(app.Brush.color) }, creation.usedColors);

        long before = history.AllocatedBytes;
        game.Stroke(Arm, ArmUp);
        // The bytes the unmirrored arm stroke's step holds, used as a baseline for the mirrored
        // one.
        long plain = history.AllocatedBytes - before;
        Counted(2, 2, 0);
        // Mirrored, the same stroke also paints the other arm: its step keeps both arms' cells, so it weighs more.
        string mirror = Loc.T("brush.mirror.tip", "key", app.Input.Label(PaintInput.Shortcut.Mirror));
        game.Press("switch-row", mirror);
        before = history.AllocatedBytes;
        game.Stroke(Arm, ArmUp);
        Assert.True(history.AllocatedBytes - before > plain, "the mirrored half is not in the step");
        Counted(3, 3, 0);
        // A second press turns mirror off again.
        game.Press("switch-row", mirror);

        // Locked, a stroke is held to the part where it began, until the drag lets go, and the lock row
        // names that part while the pointer is over another: head down to the body, then body up to the head.
        void Held(Vector3 from, Vector3 to, string part) => game.Stroke(from, to, () =>
        {
            // One frame inside the drag lets the lock row update before it is read.
            game.Frames(1);
            Assert.Equal(part, app.UI.PartLine);
        });
        game.Press("lock-to-part");
        Held(Head, Body, "Head");
        Held(Body, Head, "Body");
        Counted(5, 5, 0);
        game.Press("lock-to-part");

        game.Press("tool-tile", Loc.T("tool.fill"));
        game.Press("Color 4D96FF");
        // A press and release on the same point, enough for a fill.
        game.Stroke(Head, Head);
        Counted(6, 6, 0);

        // From behind: the eraser leaves a back mark and uses no colour; a stamp counts as a stamp.
        game.Press("view-cell", Loc.T("view.back.tip"));
        // Twenty frames let the eased turn to the back view finish before painting.
        game.Frames(20);
        game.Press("Color F15BB5");
        game.Press("tool-tile", Loc.T("tool.eraser"));
        // Positive z is the back of the head.
        game.Stroke(new Vector3(0.1f, 1.5f, 0.38f), new Vector3(-0.1f, 1.5f, 0.38f));
        Counted(7, 6, 1);
        Assert.DoesNotContain("F15BB5", creation.usedColors);
        game.Press("tool-tile", Loc.T("tool.stamp"));
        game.Press("Stamp flower");
        game.Stroke(new Vector3(0f, 0.6f, 0.28f), new Vector3(0f, 0.6f, 0.28f));
        Counted(8, 6, 2);
        Assert.Equal((1, 1), (creation.stampCount, creation.flowerStamps));
    }

    [Fact]
    public void UndoAndRedoFromTheActionBarAndTheKeyboardShortcut()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        var history = app.Canvas.History;
        string key = app.Input.Label(PaintInput.Shortcut.Undo);
        game.Stroke();
        game.Stroke(Arm, ArmUp);
        game.Frames(1);// the bar enables its undo button on its next tick
        // The redo tip is built with the undo shortcut's key label, as the undo tip is.
        game.Press("raised", Loc.T("atelier.undo.tip", "key", key));
        Assert.Equal((1, 1), (history.UndoCount, history.RedoCount));
        game.Press("raised", Loc.T("atelier.redo.tip", "key", key));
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
        // Z is released first, so the Z press below is a new press made with Ctrl and Shift held.
        Keys(1, 1, 0);
        Keys(1, 1, 1);
        Assert.Equal((2, 0), (history.UndoCount, history.RedoCount));
        // All keys are released first, so Z alone is pressed on its own.
        Keys(0, 0, 0);
        Keys(0, 0, 1);
        Assert.Equal((2, 0), (history.UndoCount, history.RedoCount));
    }
}
