/*
 * Whether market purchase is unconfirmed, seen as possible, or locked.
 */
namespace StashLens.Recognition;

public enum MarketAvailability
{
  Unconfirmed,
  PurchaseVisible,
  Locked
}
