namespace PuppetAtelier
{
    /// <summary>Text sizes the player can pick, as the percentage Prefs keeps (see Prefs.ValidTextSize).</summary>
    public enum TextSize
    {
        Standard = 100,
        Larger = 150,
    }
}
