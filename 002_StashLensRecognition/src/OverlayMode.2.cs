namespace StashLens.Recognition;

public enum OverlayMode
{
  /// <summary>
  /// Off is the zero value and so the default.
  /// </summary>
  Off,
  Red,
  RedGreen,
  RedGreenOrange
}
