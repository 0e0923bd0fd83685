/*
 * Works out which whole-percent trader sell rates fit published base prices, then checks observed
 * stack prices against them. The constructor validates each trusted loose 1x1 round against its
 * library row, records its base price and stack limit, and gathers ruble quotes per seller. Rates
 * holds every percentage that reproduces all quotes of a qualifying seller, and Matches tests one
 * item's stack total at one rate.
 */
using StashLens.Models;

namespace StashLens.Recognition;
internal sealed class TraderSellPriceTable
{
  public IReadOnlyList<int> Rates { get; }

  public TraderSellPriceTable(AmmoLibrary library, IReadOnlyList<VerifiedAmmoItem> trustedItems)
  {
    var rows=library.Rounds.ToDictionary(row=>row.ItemId, StringComparer.Ordinal);
    var observations=new List<(string Seller, int BasePrice, int Rubles)>();
    var loose=trustedItems.Where(item=>!item.IsPack && item.Width==1 && item.Height==1).Distinct().ToArray();
    // Set before the loop so any early return below leaves Rates empty.
    Rates=[];
    foreach(var item in loose)
    {
      // Any of these ends the constructor at once: a calibre or normalized code that differs from
      // the library row, a missing or non-positive base price, a stack limit outside 1 to 1000, a
      // repeated item id, or no sellToTrader array.
      if(!rows.TryGetValue(item.ItemId, out var row) || row.Calibre!=item.Calibre || AmmoCatalog.Normalize(row.Code)!=AmmoCatalog.Normalize(item.Code) || !ReadInt(row.Market,"basePrice",out var basePrice) || basePrice<=0 || !ReadInt(row.Stats,"stackMaxSize",out var limit) || limit is<1 or>1000 || !_rounds.TryAdd(item.ItemId,new(basePrice,limit)) || !row.Market.TryGetProperty("sellToTrader",out var quotes) || quotes.ValueKind!=System.Text.Json.JsonValueKind.Array)return;
      var sellers=new HashSet<string>(StringComparer.Ordinal);
      foreach(var quote in quotes.EnumerateArray())
      {
        if(quote.ValueKind!=System.Text.Json.JsonValueKind.Object || !quote.TryGetProperty("currency",out var currency) || currency.ValueKind!=System.Text.Json.JsonValueKind.String || currency.GetString()!="RUB")continue;
        // A quote without a 24-character trader id, a second quote from the same seller for this
        // item, or a negative or unreadable price also ends the constructor, while quotes in other
        // currencies are only skipped.
        if(!quote.TryGetProperty("trader",out var trader) || trader.ValueKind!=System.Text.Json.JsonValueKind.String || trader.GetString() is not {Length:24} seller || !sellers.Add(seller) || !ReadInt(quote,"price",out var rubles) || rubles<0)return;
        observations.Add((seller,basePrice,rubles));
      }
    }
    // A seller counts only if it quoted every loose item and those items span at least 8 distinct
    // base prices. A rate fits when integer division reproduces each quote: base 200 at rate 60
    // gives 200*60/100 = 120 rubles, while rate 61 gives 122.
    Rates=observations.GroupBy(quote=>quote.Seller, StringComparer.Ordinal).Where(group=>group.Count()==loose.Length && group.Select(quote=>quote.BasePrice).Distinct().Count()>=8).SelectMany(group=>Enumerable.Range(1,100).Where(rate=>group.All(quote=>(long)quote.BasePrice*rate/100==quote.Rubles))).Distinct().Order().ToArray();
  }
  /// <summary>
  /// Multiplies by quantity before dividing, in long, so base 200 at rate 60 for 30 rounds must
  /// equal exactly 3600 rubles. Unknown items and stacks above the limit never match.
  /// </summary>
  public bool Matches(string itemId, TraderStackPrice stack, int rate)=>_rounds.TryGetValue(itemId, out var round) && stack.Quantity<=round.StackLimit && (long)round.BasePrice*rate*stack.Quantity/100==stack.Rubles;
  static bool ReadInt(System.Text.Json.JsonElement node,string property,out int number)
  {
    // Reports 0 whenever the node is not an object or the property is not an Int32 number.
    number=0;
    return node.ValueKind==System.Text.Json.JsonValueKind.Object && node.TryGetProperty(property,out var value) && value.ValueKind==System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out number);
  }
  readonly Dictionary<string,RoundPrice> _rounds=new(StringComparer.Ordinal);
  sealed record RoundPrice(int BasePrice,int StackLimit);
}
