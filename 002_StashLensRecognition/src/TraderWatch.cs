/*
 * Tracks trader reset countdowns against a fixed list of known traders. Copy sanitizes stored
 * timers and TryDuration parses a typed H:M:S countdown. Remaining, IsDue and Format turn a timer
 * into a clamped time left, a notification check and display text.
 */
namespace StashLens.Recognition;
public sealed record TraderIdentity(string Id,string Name);
public sealed record TraderCountdown(string TraderId,string TraderName,DateTimeOffset ResetsAt,string Source,bool Notified=false);
public static class TraderWatch
{
  public static IReadOnlyList<TraderIdentity> Traders { get; } = [new("54cb50c76803fa8b248b4571","Prapor"),new("54cb57776803fa99248b456e","Therapist"),new("58330581ace78e27b8b10cee","Skier"),new("5935c25fb3acc3127c3d8cd9","Peacekeeper"),new("5a7c2eca46aef81a7ca2145d","Mechanic"),new("5ac3b934156ae10c4430e83c","Ragman"),new("5c0647fdd443bc2504c2d371","Jaeger"),new("6617beeaa9cfa777ca915b7c","Ref"),new("579dc571d53a0658a154fbec","Fence")];
  /// <summary>
  /// Drops null entries, reset years outside 2020 to 2100 and unknown ids, then keeps the last
  /// timer per trader. It replaces the name from Traders and turns any source other than live or
  /// screen into manual. Null input yields an empty list.
  /// </summary>
  public static List<TraderCountdown> Copy(IEnumerable<TraderCountdown> values)=>(values ?? []).Where(v=>v is not null && v.ResetsAt.Year is >=2020 and <=2100 && Traders.Any(t=>t.Id==v.TraderId)).GroupBy(v=>v.TraderId).Take(Traders.Count).Select(g=>g.Last() with {TraderName=Traders.Single(t=>t.Id==g.Key).Name,Source=g.Last().Source is "live" or "screen" ? g.Last().Source : "manual"}).ToList();
  public static bool TryDuration(string text,out TimeSpan duration)
  {
    duration=default;
    var parts=text.Trim().Split(':');
    // Accepts only three all-digit fields, with hours up to 72 and minutes and seconds up to 59;
    // for example, 1:05:00 becomes 3900 seconds.
    if(parts.Length!=3 || parts.Any(p=>p.Length==0 || p.Any(c=>c is<'0' or>'9')) || !int.TryParse(parts[0],out var hours) || !int.TryParse(parts[1],out var minutes) || !int.TryParse(parts[2],out var seconds) || hours>72 || minutes>59 || seconds>59)return false;
    duration=TimeSpan.FromSeconds(hours*3600+minutes*60+seconds);
    // Zero and anything past 72 hours, such as 72:00:01, are rejected.
    return duration>TimeSpan.Zero && duration<=TimeSpan.FromHours(72);
  }
  public static TimeSpan Remaining(TraderCountdown timer,DateTimeOffset now)=>timer.ResetsAt<=now ? TimeSpan.Zero : timer.ResetsAt-now;
  /// <summary>
  /// A timer marked Notified is never due again.
  /// </summary>
  public static bool IsDue(TraderCountdown timer,DateTimeOffset now)=>!timer.Notified && now>=timer.ResetsAt;
  public static string Format(TimeSpan duration)
  {
    // Rounds up to whole seconds and clamps negatives to zero. Hours do not wrap, so 90061.2
    // seconds shows as 25:01:02.
    var totalSeconds=(long)Math.Ceiling(Math.Max(0,duration.TotalSeconds));
    return $"{totalSeconds/3600:00}:{totalSeconds%3600/60:00}:{totalSeconds%60:00}";
  }
}
