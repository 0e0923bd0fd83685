namespace StashLens;

/// <summary>
/// Values of AppSettings.ItemOverlayMode: 0 shows the price beside the cursor, 1 only the pinned
/// panel, 2 both.
/// </summary>
internal static class ItemOverlayModes
{
    internal const int Panel = 1;
}

/// <summary>
/// Named scan states of the item price views.
/// </summary>
internal static class ScanState
{
    /// <summary>
    /// The state of a view that has shown no lookup yet, so startup messages may replace it.
    /// </summary>
    internal const PriceScanState Initial = PriceScanState.Idle;
}
