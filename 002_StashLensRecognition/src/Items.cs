/*
 * Small shared ammo types: a stack's ruble total with its quantity, a preference mode serialized
 * through its own JSON converter, and a keep-or-sell decision.
 */
using System.Text.Json.Serialization;

namespace StashLens.Recognition
{
  internal readonly record struct TraderStackPrice(int Rubles,int Quantity);

  [JsonConverter(typeof(AmmoPreferenceModeConverter))]
  public enum AmmoPreferenceMode
  {
    Default,
    Whitelist,
    Blacklist
  }
}

namespace StashLens.Models
{
  public enum AmmoDecision{Keep,Sell,Unknown}
}
