namespace StashLens.Recognition
{
    /// <summary>
    /// Each mode after Off shows the previous mode's colours plus one more.
    /// </summary>
    public enum OverlayMode
    {
        Off,
        Red,
        RedGreen,
        RedGreenOrange
    }
}
