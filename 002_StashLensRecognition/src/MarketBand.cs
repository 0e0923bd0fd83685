/*
 * Market price bands, with Check as a band of its own.
 */
namespace StashLens.Recognition;

public enum MarketBand
{
  Check,
  Low,
  Middle,
  High
}
