/*
 * Confirms an item's identity from tooltip lines read by more than one native OCR input, reads the
 * latest Goons sighting from a fetched page, and decides when a resting cursor should trigger a
 * hover lookup. Match groups reads by normalized line text and accepts a group only when it is a
 * long full catalogue name seen by two inputs. HasConflict can then veto it, and a unique short
 * name or overlapping decisive words must confirm it. HoverLookupPolicy keeps state across calls,
 * so ShouldLookup must see each cursor sample, followed by Complete or CancelAttempt after each
 * granted lookup.
 */
using System.Drawing;

namespace StashLens.Recognition;
/// <summary>
/// One OCR line together with the words read inside it, each carrying its own confidence.
/// </summary>
public sealed record TooltipNativeRead(MarketWord Line,IReadOnlyList<MarketWord> Words);

public static class FullTooltipRecognition
{
 /// <summary>
 /// A read that equals the item's name never conflicts. A confident line (at least .85) conflicts
 /// when it extends the item name or equals another item's name. A read also conflicts when all of
 /// its digit-bearing words are confident and its digits differ from the name's, even at low line
 /// confidence.
 /// </summary>
 public static bool HasConflict(ItemQuote item,IReadOnlyList<TooltipNativeRead> reads,IReadOnlyList<ItemQuote> items)
  => reads.Any(r=>{ var text=ItemRecognition.Normalize(r.Line.Text); if(text==ItemRecognition.Normalize(item.Name))return false; var digitWords=r.Words.Where(w=>DigitsOf(w.Text).Length>0).ToArray(); return r.Line.Confidence>=.85&&((text.StartsWith(ItemRecognition.Normalize(item.Name),StringComparison.Ordinal)&&text.Length>ItemRecognition.Normalize(item.Name).Length)||items.Any(i=>i.Id!=item.Id&&ItemRecognition.Normalize(i.Name)==text))||digitWords.Length>0&&digitWords.All(w=>w.Confidence>=.85)&&DigitsOf(text)!=DigitsOf(ItemRecognition.Normalize(item.Name)); });
 public static ItemMatch Match(IReadOnlyList<TooltipNativeRead> reads,IReadOnlyList<ItemQuote> items,ItemNameIndex? index=null)
 {
  // The index must be built over this exact list instance, since a matched item is compared by Id
  // against the same catalogue.
  if(index is not null&&!ReferenceEquals(index.Items,items))throw new ArgumentException("Item name index belongs to another catalogue",nameof(index));
  index??=new(items);var full=index.FullNames;
  foreach(var g in reads.GroupBy(r=>ItemRecognition.Normalize(r.Line.Text)))
   if(full.TryGetValue(g.Key,out var item)&&g.Key.Length>=12)
    if(g.Select(r=>r.Line.InputIdentity).Distinct().Count()>=2)
     {
      // A read is decisive when at least two confident words fit exactly one canonical word set
      // and all belong to this item's name. A conflict anywhere in the reads skips the whole
      // group.
      var shortName=ItemRecognition.Normalize(item.ShortName);var canonical=index.WordSets;var decisive=g.Where(r=>{var strong=r.Words.Where(w=>w.Confidence>=.85).Select(w=>ItemRecognition.Normalize(w.Text)).Where(t=>t.Length>=2).ToHashSet(StringComparer.Ordinal);return strong.Count>=2&&canonical.Count(c=>strong.IsSubsetOf(c.Words))==1&&strong.IsSubsetOf(ItemNameIndex.Tokens(item.Name));}).ToArray();if(HasConflict(item,reads,items))continue;
      // Keeps at most one confident short-name word per input, the highest-confidence one. The
      // short name must map back to this same item.
      var shortWords=g.SelectMany(r=>r.Words.Where(w=>ItemRecognition.Normalize(w.Text)==shortName&&w.Confidence>=.85).Select(w=>w with{InputIdentity=r.Line.InputIdentity,Scope="item-title"})).GroupBy(w=>w.InputIdentity).Select(w=>w.MaxBy(w=>w.Confidence)).ToArray();if(shortName.Length>=2&&index.Names.TryGetValue(shortName,out var canon)&&canon.Item.Id==item.Id)
      {
       var attributed=ItemRecognition.Match(shortWords,items,g.First().Line.Bounds.Location,false,index).Item;
       if(attributed?.Id==item.Id)return new(item,"Two complete native tooltip names with a confident unique native name component",g.First().Line.Bounds);
      }
      // Decisive reads from two different inputs must have overlapping bounds, so both describe
      // the same tooltip region.
      if(decisive.Any(a=>decisive.Any(b=>a.Line.InputIdentity!=b.Line.InputIdentity&&a.Line.Bounds.IntersectsWith(b.Line.Bounds))))return new(item,"Two complete native tooltip names with independently decisive native words",g.First().Line.Bounds);
    }
  return new(null,"Tooltip components do not confirm a complete identity",Rectangle.Empty);
 }
 /// <summary>
 /// Keeps only the characters 0-9 of the normalized text, so a normalized "ak 74n" yields "74".
 /// </summary>
 internal static string DigitsOf(string text)=>System.Text.RegularExpressions.Regex.Replace(ItemRecognition.Normalize(text),"[^0-9]","");
}
/// <summary>
/// ReportedAt is null when only the page heading named a map and no sighting time was found.
/// </summary>
public sealed record GoonReport(string Map,DateTimeOffset? ReportedAt,DateTimeOffset CheckedAt);
public static class GoonTracking
{
 public const string Source="https://www.tarkov-goon-tracker.com/";
 /// <summary>
 /// Parse returns these exact spellings, whatever the page's casing, so IsValid's case-sensitive
 /// Contains accepts its results.
 /// </summary>
 static readonly string[]Maps=["Woods","Customs","Shoreline","Lighthouse"];
 public static readonly TimeSpan RefreshInterval=TimeSpan.FromMinutes(5);
 public static GoonReport? Parse(string html,DateTimeOffset checkedAt)
 {
  // Inputs over 2 MiB are rejected before any regex or JSON work.
  if(html.Length>2097152)throw new System.IO.InvalidDataException("Goons response exceeds size limit.");
  var next=System.Text.RegularExpressions.Regex.Match(html,"<script\\b[^>]*\\bid=[\"']__NEXT_DATA__[\"'][^>]*>(.*?)</script>",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.Singleline,TimeSpan.FromSeconds(1));
  // Walks props.pageProps.trackings and keeps entries whose map is known and whose currentDate is
  // at most two minutes after checkedAt. Dates without an offset count as UTC. Once the array
  // exists, its newest entry or null is returned, and the heading is never consulted.
  if(next.Success){using var json=System.Text.Json.JsonDocument.Parse(next.Groups[1].Value);if(json.RootElement.TryGetProperty("props",out var props)&&props.TryGetProperty("pageProps",out var page)&&page.TryGetProperty("trackings",out var trackings)&&trackings.ValueKind==System.Text.Json.JsonValueKind.Array){var reports=new List<GoonReport>();foreach(var tracking in trackings.EnumerateArray())if(tracking.TryGetProperty("map",out var map)&&map.ValueKind==System.Text.Json.JsonValueKind.Object&&map.TryGetProperty("name",out var name)&&name.ValueKind==System.Text.Json.JsonValueKind.String&&tracking.TryGetProperty("currentDate",out var date)&&date.ValueKind==System.Text.Json.JsonValueKind.String){var knownMap=Maps.FirstOrDefault(m=>string.Equals(m,name.GetString(),StringComparison.OrdinalIgnoreCase));if(knownMap!=null&&DateTimeOffset.TryParse(date.GetString(),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var reported)&&reported<=checkedAt.AddMinutes(2))reports.Add(new(knownMap,reported,checkedAt));}return reports.OrderByDescending(r=>r.ReportedAt).FirstOrDefault();}}
  // This fallback runs only when the script tag or the JSON path is missing.
  var heading=System.Text.RegularExpressions.Regex.Match(html,"The Goons were last seen on:\\s*(?:<!--.*?-->\\s*)?<span\\b[^>]*>\\s*([^<]+)\\s*</span>",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.Singleline,TimeSpan.FromSeconds(1));
  return heading.Success&&Maps.FirstOrDefault(m=>string.Equals(m,System.Net.WebUtility.HtmlDecode(heading.Groups[1].Value).Trim(),StringComparison.OrdinalIgnoreCase))is{}title?new(title,null,checkedAt):null;
 }
 /// <summary>
 /// Allows two minutes of clock skew into the future for both timestamps.
 /// </summary>
 public static bool IsValid(GoonReport report,DateTimeOffset now)=>Maps.Contains(report.Map)&&report.CheckedAt<=now.AddMinutes(2)&&(report.ReportedAt is null||report.ReportedAt<=now.AddMinutes(2));
 /// <summary>
 /// Age is clamped to zero and measured from ReportedAt, or from CheckedAt prefixed with "checked".
 /// For example, 150 minutes gives "2h ago" and 3000 minutes gives "2d ago".
 /// </summary>
 public static string Label(GoonReport report,DateTimeOffset now,bool unavailable=false){var minutes=Math.Max(0,(now-(report.ReportedAt??report.CheckedAt)).TotalMinutes);string age=minutes<1?"just now":minutes<60?$"{(int)minutes}m ago":minutes<1440?$"{(int)(minutes/60)}h ago":$"{(int)(minutes/1440)}d ago";return $"Goons last reported: {report.Map} · {(report.ReportedAt is null?"checked ":"")}{age}"+(unavailable?" · offline":"");}
}
public sealed class HoverLookupPolicy
{
 /// <summary>
 /// _attemptedAt survives Reset and cursor moves, so lookups stay at least two seconds apart
 /// everywhere.
 /// </summary>
 Point? _anchor;TimeSpan _movedAt;bool _attempted;TimeSpan _attemptedAt=TimeSpan.MinValue;
  public int Attempt{get;private set;}
 public void Reset(){_anchor=null;_attempted=false;Attempt=0;}
 /// <summary>
 /// An unconfirmed lookup re-arms the policy only while fewer than three attempts were made. A
 /// confirmed one stays blocked until the cursor moves.
 /// </summary>
 public void Complete(bool confirmed){if(!confirmed&&Attempt<3)_attempted=false;}
 public void CancelAttempt(){Attempt=Math.Max(0,Attempt-1);_attempted=false;}
 /// <summary>
 /// Compares each axis separately, so the tolerance is an 8-pixel square, not a circle.
 /// </summary>
 public static bool SamePlace(Point a,Point b)=>Math.Abs(a.X-b.X)<=8&&Math.Abs(a.Y-b.Y)<=8;
 public bool ShouldLookup(Point cursor,TimeSpan now)
  {if(_anchor is null||!SamePlace(_anchor.Value,cursor)){_anchor=cursor;_movedAt=now;_attempted=false;Attempt=0;return false;}
    if(_attempted||now-_movedAt<TimeSpan.FromSeconds(1)||(_attemptedAt!=TimeSpan.MinValue&&now-_attemptedAt<TimeSpan.FromSeconds(2)))return false;
    _attempted=true;_attemptedAt=now;Attempt++;return true;}
}
public sealed record OcrReading(string Text,float Confidence,string Pass,string?InputIdentity=null,string?ReaderModel=null,string?PriorText=null,float? PriorConfidence=null,string?RawText=null,IReadOnlyList<OcrReading>?Parts=null);
