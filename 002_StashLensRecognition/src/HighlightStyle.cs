/*
 * Line widths for drawn item outlines, one for normal highlights and a thinner one for
 * diagnostics.
 */
namespace StashLens.Recognition;

public static class HighlightStyle
{
  public const double OutlineThickness=1.5;
  public const double DiagnosticOutlineThickness=0.5;
}
