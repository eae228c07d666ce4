namespace PuppetAtelier
{
    /// <summary>The text size the player picked, as a percentage kept in prefs; System follows the device.</summary>
    public enum TextSize
    {
        System = 0,
        Standard = 100,
        Large = 125,
        Larger = 150,
    }
}
