/*
 * Indexes item names by their normalized forms for exact lookup. Full and short names are mapped
 * only when the key belongs to one item id, while FullNames keeps full names that are unique among
 * items. WordSets and RecoveryNames break names into tokens and digits.
 */
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

public sealed class ItemNameIndex
{
    internal IReadOnlyList<ItemQuote> Items { get; }
    internal Dictionary<string, (ItemQuote Item, bool Full)> Names { get; }
    internal Dictionary<string, ItemQuote> FullNames { get; }
    internal (string Id, HashSet<string> Words)[] WordSets { get; }
    internal (ItemQuote Item, string Name, string Digits, string[] Tokens)[] RecoveryNames { get; }

    internal static HashSet<string> Tokens(string name) =>
        Regex.Split(name, @"\s+").Select(ItemRecognition.Normalize).Where(t => t.Length > 0).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The match succeeds for a full name, or for a short name whose text contains a digit.
    /// </summary>
    public bool IsFullNameOrNumberedLabel(string nativeText)
    {
        var n = ItemRecognition.Normalize(nativeText);
        return Names.TryGetValue(n, out var match) && (match.Full || n.Any(char.IsDigit));
    }

    /// <summary>
    /// A key is kept if it has three or more characters, or exactly two that mix a letter and a
    /// digit. Keys shared by different item ids are dropped, and Full is true if any entry for the
    /// key is a full name.
    /// </summary>
    internal static Dictionary<string, (ItemQuote Item, bool Full)> BuildNames(IReadOnlyList<ItemQuote> items) =>
        items.SelectMany(i => new[] { (Normalized: ItemRecognition.Normalize(i.Name), Item: i, Full: true),
                (Normalized: ItemRecognition.Normalize(i.ShortName), Item: i, Full: false) })
            .Where(v => v.Normalized.Length >= 3 || v.Normalized.Length == 2 && v.Normalized.Any(char.IsLetter) && v.Normalized.Any(char.IsDigit))
            .GroupBy(v => v.Normalized).Where(g => g.Select(v => v.Item.Id).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => (g.First().Item, g.Any(v => v.Full)), StringComparer.Ordinal);

    public ItemNameIndex(IReadOnlyList<ItemQuote> items)
    {
        Items = items;
        Names = BuildNames(items);
        FullNames = items.GroupBy(i => ItemRecognition.Normalize(i.Name)).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        WordSets = items.Select(i => (i.Id, Tokens(i.Name))).ToArray();
        // Each entry holds the item, its normalized name, that name's digits, and its tokens in
        // order, unlike the set that Tokens returns.
        RecoveryNames = FullNames.Select(p => (p.Value, p.Key,
            new string(p.Key.Where(char.IsDigit).ToArray()),
            Regex.Split(p.Value.Name, @"\s+").Select(ItemRecognition.Normalize).Where(t => t.Length > 0).ToArray())).ToArray();
    }
}
