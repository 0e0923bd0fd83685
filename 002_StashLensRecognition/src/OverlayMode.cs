/*
 * Overlay modes, from nothing drawn up to sell, keep and uncertain colours.
 */
namespace StashLens.Recognition
{
    public enum OverlayMode
    {
        Off,
        Red,
        RedGreen,
        RedGreenOrange
    }
}
