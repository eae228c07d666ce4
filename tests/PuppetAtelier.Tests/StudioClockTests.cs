using System;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// The studio's light by hour: a pure curve, no engine state.
[Collection("Engine")]
public class StudioClockTests
{
    /// <summary>
    /// Luminance weights for linear red, green and blue; the colours are scaled so this is 1,
    /// leaving hue alone.
    /// </summary>
    static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    [Fact]
    public void LampIsWarmAndBrightAtNightDimByDayAndTheWindowCarriesDaylightBetween()
    {
        var night = StudioClock.At(3f);
        // At 3 h the lamp is at 2500 K and nearly full, and the window is dark.
        Assert.Equal(2500f, night.lampKelvin, 1);
        Assert.InRange(night.lampLevel, 0.9f, 1f);
        Assert.Equal(0f, night.windowLevel);

        var noon = StudioClock.At(12f);
        Assert.Equal(3500f, noon.lampKelvin, 1);
        // At noon the lamp is at 3500 K and dimmed to 0.3, and the window carries full daylight.
        Assert.Equal(0.3f, noon.lampLevel, 3);
        Assert.Equal(StudioClock.DaylightKelvin, noon.windowKelvin, 1);
        Assert.Equal(1f, noon.windowLevel, 3);

        // Halfway from 15.5 h (3500 K) to 18.5 h (2900 K) the eased curve is at its midpoint;
        // a quarter of the way it has moved less than a quarter of the change.
        Assert.Equal(3200f, StudioClock.At(17f).lampKelvin, 1);
        Assert.InRange(StudioClock.At(16.25f).lampKelvin, 3400f, 3499f);
        // By 21 h the lamp is down to 2600 K and the window is dark again.
        Assert.Equal(2600f, StudioClock.At(21f).lampKelvin, 1);
        Assert.Equal(0f, StudioClock.At(21f).windowLevel);
    }

    [Fact]
    public void HoursWrapRoundTheDayAndADateReadsItsLocalTime()
    {
        // 25 h wraps to 1 h, and -1 h to 23 h.
        Assert.Equal(StudioClock.At(1f).lampLevel, StudioClock.At(25f).lampLevel);
        Assert.Equal(23f, StudioClock.At(-1f).hour, 3);
        // A date is read as its hour plus minutes over 60: 12:30 gives 12.5.
        Assert.Equal(12.5f, StudioClock.At(new DateTime(2026, 6, 1, 12, 30, 0)).hour, 3);
    }

    [Fact]
    public void ColoursCarryNoBrightnessAndWarmWithLowerKelvin()
    {
        var lamp = StudioClock.At(3f).LampColor;
        var window = StudioClock.At(12f).WindowColor;
        Assert.Equal(1f, Luminance(lamp), 3);
        Assert.Equal(1f, Luminance(window), 3);
        Assert.Equal(1f, Luminance(StudioClock.Kelvin(4000f)), 3);
        // Warmth rises as kelvin falls: the night lamp is warmer than the noon lamp, and daylight
        // is below 1.
        Assert.True(StudioClock.Warmth(lamp) > StudioClock.Warmth(StudioClock.At(12f).LampColor));
        Assert.True(StudioClock.Warmth(window) < 1f);
        // The lamp leans only part of the way from white towards its blackbody tint.
        Assert.InRange(StudioClock.Warmth(lamp), 1.01f, StudioClock.Warmth(StudioClock.Kelvin(2500f)) - 0.01f);
    }
}
