/*
 * Tests the UI widgets with pointer and navigation events and stepped frames: sliders, a switch, a
 * colour picker, a holed veil, a sinking button, motion tweens and a palette override. Sized fixes
 * an element's size so pointer x and y map to fractions of it, and Point sends a pooled pointer
 * event of the given type at a position.
 */
using System.Linq;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// Runs frames on the engine's shared loop and panels, so it runs apart from other such tests.
[Collection("Engine")]
public class WidgetTests
{
    // A fresh loop stepping 50 ms a frame, and a document root on a panel.
    static VisualElement Root()
    {
        PlayerLoop.Reset();
        PlayerLoop.FixedStep = 0.05f;
        var document = new GameObject("ui").AddComponent<UIDocument>();
        document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        return document.rootVisualElement;
    }

    static T Sized<T>(T e, float width, float height) where T : VisualElement
    {
        e.style.width = width;
        e.style.height = height;
        return e;
    }

    static void Point<T>(VisualElement e, float x, float y = 0f) where T : PointerEventBase<T>, new()
    {
        // The pooled event goes back to its pool when the using block disposes it.
        using var evt = EventBase<T>.GetPooled();
        evt.position = new Vector2(x, y);
        e.SendEvent(evt);
    }

    [Fact]
    public void SliderTakesItsValueFromWherePressedAndFollowsTheDragUntilReleased()
    {
        PlayerLoop.Reset();
        float reported = -1;
        var released = 0;
        var slider = Sized(new ToySlider(0, 10, 5, v => v.ToString("0.0"), v => reported = v, false), 200, 20);
        slider.Released += () => released++;

        Point<PointerDownEvent>(slider, 50);
        // A press at 50 of 200 pixels gives 50/200 × 10 = 2.5, which is reported to the callback
        // and shown with one decimal.
        Assert.Equal(2.5f, slider.Value, 3);
        Assert.Equal(2.5f, reported, 3);
        Assert.Equal("2.5", slider.Q<Label>(className: "slider-value").text);

        // 260 lies past the 200-pixel width, so the value clamps at the maximum 10; after release,
        // moves no longer change it.
        Point<PointerMoveEvent>(slider, 260);
        Assert.Equal(10f, slider.Value, 3);
        Point<PointerUpEvent>(slider, 260);
        Assert.Equal(1, released);

        Point<PointerMoveEvent>(slider, 0);
        Assert.Equal(10f, slider.Value, 3);
    }

    [Fact]
    public void LogarithmicSliderPutsTheGeometricMeanMidwayAndNeverGoesBelowItsFloor()
    {
        PlayerLoop.Reset();
        // Logarithmic over 1–100: halfway, at 50 of 100 pixels, gives the geometric mean √(1 ×
        // 100) = 10.
        var slider = Sized(new ToySlider(1, 100, 1, v => "", _ => { }, true, logarithmic: true), 100, 20);
        Point<PointerDownEvent>(slider, 50);
        Assert.Equal(10f, slider.Value, 3);

        // Raising the floor to 20 lifts the current 10 to 20, and a drag to the far left stops at
        // the floor.
        slider.Floor = 20;
        Assert.Equal(20f, slider.Value, 3);
        Point<PointerMoveEvent>(slider, 0);
        Assert.Equal(20f, slider.Value, 3);
    }

    [Fact]
    public void SwitchFlipsAndReportsOnEachPressButNotWhenShown()
    {
        var reports = new System.Collections.Generic.List<bool>();
        var toggle = new ToySwitch(new VisualElement(), "Music", false, reports.Add);
        var track = toggle.Q(className: "switch");

        using (var submit = NavigationSubmitEvent.GetPooled()) toggle.SendEvent(submit);
        Assert.True(toggle.On);
        Assert.True(track.ClassListContains("on"));
        using (var submit = NavigationSubmitEvent.GetPooled()) toggle.SendEvent(submit);
        Assert.False(toggle.On);

        // Show sets the state without calling back, so reports holds only the two presses.
        toggle.Show(true);
        Assert.True(track.ClassListContains("on"));
        Assert.Equal(new[] { true, false }, reports);
    }

    [Fact]
    public void PickerFieldPicksSaturationAndValueTheStripPicksHueAndAGreyKeepsTheHue()
    {
        PlayerLoop.Reset();
        Color picked = default;
        var picker = new ColorPicker(Color.red, c => picked = c);
        var field = Sized(picker.Q(className: "sv-field"), 100, 100);
        var strip = Sized(picker.Q(className: "hue-strip"), 200, 20);

        // 100 of 200 pixels on the strip gives hue 0.5.
        Point<PointerDownEvent>(strip, 100);
        Assert.Equal(0.5f, picker.Hue, 3);
        Point<PointerUpEvent>(strip, 100);
        // On the 100 × 100 field, x 25 gives saturation 0.25, and y 40 from the top gives value 1
        // − 0.4 = 0.6.
        Point<PointerDownEvent>(field, 25, 40);
        Assert.Equal(0.25f, picker.Saturation, 3);
        Assert.Equal(0.6f, picker.Value, 3);
        Assert.Equal(ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(0.5f, 0.25f, 0.6f)), picker.Code);
        Assert.Equal(picker.Code, ColorUtility.ToHtmlStringRGB(picked));

        // A grey has no hue of its own, so the picker keeps 0.5 and only the saturation drops to
        // 0.
        picker.Show(new Color(0.5f, 0.5f, 0.5f));
        Assert.Equal(0.5f, picker.Hue, 3);
        Assert.Equal(0f, picker.Saturation);
        ColorPicker.Release();
    }

    [Fact]
    public void VeilLetsPressesThroughItsRoundedHoleOnly()
    {
        var root = Root();
        var below = Sized(new Button(), 400, 300);
        root.Add(below);
        var veil = Sized(new SpotlightVeil(), 400, 300);
        root.Add(veil);
        // The hole spans x 100–200 and y 100–160 with corner radius 20. (150, 130) is inside it
        // and reaches the button, (102, 102) lies in a rounded-off corner, and (50, 50) is
        // outside.
        veil.SetHole(new Rect(100, 100, 100, 60), 20);

        Assert.Same(below, root.panel.Pick(new Vector2(150, 130)));
        Assert.Same(veil, root.panel.Pick(new Vector2(102, 102)));
        Assert.Same(veil, root.panel.Pick(new Vector2(50, 50)));
    }

    [Fact]
    public void RaisedButtonSinksAlongItsEaseAndSpringsBackToRest()
    {
        var root = Root();
        var button = Sized(new ToyButton(() => { }), 100, 40);
        button.style.borderBottomWidth = 6;
        root.Add(button);

        button.Down();
        PlayerLoop.Frame();
        // One 50 ms frame moves the sink along EaseOut of 50 over the press duration toward its
        // full 5, and the bottom margin matches it; while sunk, a point just above the top still
        // hits.
        Assert.Equal(5 * Motion.EaseOut(50 / ToyButton.DownMilliseconds), button.Sunk, 3);
        Assert.Equal(button.Sunk, button.style.marginBottom.value.value, 3);
        Assert.True(button.ContainsPoint(new Vector2(50, -1)));
        for (var i = 0; i < 3; i++) PlayerLoop.Frame();
        Assert.Equal(5f, button.Sunk, 3);

        button.Up();
        PlayerLoop.Frame();
        // One frame after release the button lies between rest and full sink. Five more frames
        // bring it to rest, clear the margin style and stop the point above from hitting.
        Assert.InRange(button.Sunk, 0.01f, 4.99f);
        for (var i = 0; i < 5; i++) PlayerLoop.Frame();
        Assert.Equal(0f, button.Sunk);
        Assert.Equal(StyleKeyword.Null, button.style.marginBottom.keyword);
        Assert.False(button.ContainsPoint(new Vector2(50, -1)));

        // This button has no bottom border set, and Down leaves it unpressed.
        var flat = Sized(new ToyButton(() => { }), 100, 40);
        root.Add(flat);
        flat.Down();
        Assert.False(flat.Pressed);
    }

    [Fact]
    public void MotionWaitsItsDelayEasesAndMirrorsOntoAFollower()
    {
        var root = Root();
        var bar = new VisualElement();
        root.Add(bar);
        // After four frames (200 ms) the width is still 0, after sixteen (800 ms) it is at half
        // the eased growth, and after thirty (1.5 s) it is the full 80.
        Motion.Grow(bar, 80);
        for (var i = 0; i < 4; i++) PlayerLoop.Frame();
        Assert.Equal(0f, bar.style.width.value.value);
        for (var i = 0; i < 12; i++) PlayerLoop.Frame();
        Assert.Equal(80 * Motion.EaseOut(0.5f), bar.style.width.value.value, 1);
        for (var i = 0; i < 14; i++) PlayerLoop.Frame();
        Assert.Equal(80f, bar.style.width.value.value);

        var piece = new VisualElement();
        var plate = new VisualElement();
        root.Add(plate);
        root.Add(piece);
        // The plate follows the piece, so fading the piece gives the plate the same opacity,
        // between 0.3 and 0.5 after two frames.
        Motion.Follow(piece, plate);
        Motion.Fade(piece);
        for (var i = 0; i < 2; i++) PlayerLoop.Frame();
        Assert.InRange(plate.resolvedStyle.opacity, 0.3f, 0.5f);
        Assert.Equal(piece.resolvedStyle.opacity, plate.resolvedStyle.opacity);
        Motion.Forget();
    }

    [Fact]
    public void PaletteReadsBackTheRootColoursOfAnOverride()
    {
        PlayerLoop.Reset();
        // Override builds a sheet from token and colour pairs; Tokens reads them back in the same
        // order.
        var sheet = Palette.Override(new[] { ("ink", Color.red), ("paper", new Color(1f, 0.5f, 0f)) });
        Assert.Equal(new[] { ("ink", Color.red), ("paper", new Color(1f, 0.5f, 0f)) }, Palette.Tokens(sheet).ToArray());
    }
}
