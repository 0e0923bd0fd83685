// Stands in for RatStash, the outside item database library (no registry serves it): holds the
// items it is given and looks them up by id.
namespace RatStash;

public sealed class Item
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    /// <summary>Footprint in inventory cells.</summary>
    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;
}

public sealed class Database
{
    readonly Dictionary<string, Item> _items;

    Database(IEnumerable<Item> items) => _items = items.DistinctBy(i => i.Id).ToDictionary(i => i.Id);

    /// <summary>A database of the given items; of items sharing an id, the first is kept.</summary>
    public static Database FromItems(IEnumerable<Item> items) => new(items);

    public Item? GetItem(string id) => _items.GetValueOrDefault(id);

    public IEnumerable<Item> GetItems() => _items.Values;
}
