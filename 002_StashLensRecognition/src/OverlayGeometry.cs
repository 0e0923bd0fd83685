/*
 * Converts pixel rectangles into device-independent overlay rectangles, and maps overlay modes to
 * the decisions they draw and to their legend text.
 */
using System;
using System.Drawing;
using StashLens.Models;

namespace StashLens.Recognition
{
    public sealed record OverlayRect(double Left, double Top, double Width, double Height);

    public static class OverlayGeometry
    {
        /// <summary>
        /// The origin is moved in by 2 pixels before scaling, and the size is shrunk by 5 after
        /// scaling, with a floor of 1. For example, (10,20,100,50) at scale 2 gives left 6, top 11,
        /// width 45 and height 20.
        /// </summary>
        public static OverlayRect ToDip(Rectangle pixels, double scaleX, double scaleY)
        {
            if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0)
                throw new ArgumentOutOfRangeException(nameof(scaleX));
            return new OverlayRect(
                (pixels.X + 2) / scaleX,
                (pixels.Y + 2) / scaleY,
                Math.Max(1, pixels.Width / scaleX - 5),
                Math.Max(1, pixels.Height / scaleY - 5));
        }
    }

    public static class OverlayModes
    {
        /// <summary>
        /// Every non-Off mode goes to Off and Off goes to RedGreenOrange, so toggling never reaches
        /// Red or RedGreen.
        /// </summary>
        public static OverlayMode Next(OverlayMode mode) => mode != OverlayMode.Off ? OverlayMode.Off : OverlayMode.RedGreenOrange;

        /// <summary>
        /// Empty slots and Off never draw. Sell draws in every other mode, Keep in RedGreen and
        /// RedGreenOrange, and Unknown only in RedGreenOrange.
        /// </summary>
        public static bool Includes(OverlayMode mode, AmmoDecision decision, bool empty = false)
            => !empty && mode != OverlayMode.Off && decision switch
            {
                AmmoDecision.Sell => true,
                AmmoDecision.Keep => mode is OverlayMode.RedGreen or OverlayMode.RedGreenOrange,
                AmmoDecision.Unknown => mode == OverlayMode.RedGreenOrange,
                _ => false
            };

        public static string Label(OverlayMode mode) => mode switch
        {
            OverlayMode.Red => "Red: SELL",
            OverlayMode.RedGreen => "Red: SELL · Green: KEEP",
            OverlayMode.RedGreenOrange => "Red: SELL · Green: KEEP · Orange: uncertain",
            _ => "Off"
        };
    }
}
