/*
 * Chooses whether a scan runs over the inventory or the market.
 */
namespace StashLens.Recognition;

public enum ScanTarget
{
  Inventory,
  Market
}
