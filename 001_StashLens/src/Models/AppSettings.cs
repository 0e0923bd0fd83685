/*
 * Holds user preferences that are saved as indented JSON under the local application data folder.
 * Several setters clamp or reset values, so a hand-edited or old file cannot push them out of
 * range. Load falls back to defaults for a missing, null or unreadable file. Save writes a
 * uniquely named temporary file and moves it over the real one. Legacy properties accept older
 * JSON keys on read but always return null, so they are dropped on write. Snapshot builds a second
 * instance by passing each value back through its setter and rebuilding the regions.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using StashLens.Recognition;

namespace StashLens.Models;

public enum ItemOverlayAnimation { Smooth, Fade, None }

public sealed class AppSettings
{
    private ItemOverlayAnimation _itemOverlayMotion;
    /// <summary>
    /// Bounds for TraderPopupSeconds: a stored 45 loads as 30 and a 0 loads as 1.
    /// </summary>
    public const int DefaultTraderPopupSeconds = 4;
    public const int MinTraderPopupSeconds = 1;
    public const int MaxTraderPopupSeconds = 30;
    public const double DefaultTraderVolume = .5;
    public string Hotkey { get; set; } = "F10";
    public string ItemLookupHotkey { get; set; } = "F8";
    public ScanTarget ScanTarget { get; set; }
    /// <summary>
    /// Assigning this marks the current key as present, so the legacy key below can no longer
    /// overwrite it whichever comes first in the JSON.
    /// </summary>
    public int MinimumPenetration
    {
        get => _minimumPenetration;
        set { _minimumPenetration = value; _hasInclusivePenetration = true; }
    }
    // Alias of MinimumPenetration; it is never written out.
    [JsonIgnore] public int MinimumPenetrationExclusive { get => MinimumPenetration; set => MinimumPenetration = value; }
    /// <summary>
    /// Reads the old key name; the alias above is JsonIgnore'd, otherwise two properties would
    /// claim the same JSON name and the serializer would reject the type.
    /// </summary>
    [JsonPropertyName("MinimumPenetrationExclusive"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyMinimumPenetrationExclusive
    {
        get => null;
        // Applies the old value only if MinimumPenetration has not been assigned yet; if the new
        // key appears later, its setter overwrites this.
        set { if (!_hasInclusivePenetration && value.HasValue) _minimumPenetration = value.Value; }
    }
    public bool ItemInspectionMode { get; set; }
    public bool AutoItemLookup { get; set; } = true;
    public int ItemDetectionMode { get; set; }
    public int ItemOverlayMode { get; set; }
    private double _itemPriceSeconds = 2;
    public double ItemPriceSeconds
    {
        get => _itemPriceSeconds;
        // NaN or infinity falls back to 2 seconds; 0.1 becomes 0.5 and 45 becomes 30.
        set => _itemPriceSeconds = double.IsFinite(value) ? Math.Clamp(value, .5, 30) : 2;
    }
    public string ItemImageFolder { get; set; } = "";
    // Compatibility for settings saved under the older key. Only populate the
    // current path when the new setting has not been configured already.
    [JsonPropertyName("RatEyeImageFolder"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyItemImageFolder { get => null; set { if (string.IsNullOrEmpty(ItemImageFolder) && value is not null) ItemImageFolder = value; } }
    public bool DetailedItemDiagnostics { get; set; } = true;
    public bool AutoHoverScan { get; set; }
    public bool AutoInspectionScan { get; set; } = true;
    public bool ScanRotatedItemIcons { get; set; } = true;
    public bool CacheItemTemplates { get; set; } = true;
    public bool ItemClickRequiresShift { get; set; } = true;
    public int ItemInputProfile { get; set; }
    public int ItemHomeMode { get; set; }
    public double CursorPriceOpacity { get; set; } = 1;
    public double PinnedPriceOpacity { get; set; } = 1;
    public double ItemOverlayBackdrop { get; set; }
    public double ItemOverlayTextSize { get; set; } = 14;
    private ItemValueThresholds _valueThresholds = ItemValueThresholds.Default;
    /// <summary>
    /// A null or invalid thresholds object is replaced by the defaults instead of being stored.
    /// </summary>
    public ItemValueThresholds ValueThresholds { get => _valueThresholds; set => _valueThresholds = value is not null && value.IsValid ? value : ItemValueThresholds.Default; }
    /// <summary>
    /// An undefined numeric value from JSON, such as 7, becomes Smooth.
    /// </summary>
    public ItemOverlayAnimation ItemOverlayMotion { get => _itemOverlayMotion; set => _itemOverlayMotion = Enum.IsDefined(value) ? value : ItemOverlayAnimation.Smooth; }
    public bool ItemPanelLocked { get; set; }
    public int? ItemPanelX { get; set; }
    public int? ItemPanelY { get; set; }
    public bool TraderWatchPopups { get; set; } = true;
    public bool TraderWatchSound { get; set; }
    public bool TraderWatchGameOnly { get; set; }
    private int _traderPopupSeconds = DefaultTraderPopupSeconds;
    public int TraderPopupSeconds
    {
        get => _traderPopupSeconds;
        set => _traderPopupSeconds = Math.Clamp(value, MinTraderPopupSeconds, MaxTraderPopupSeconds);
    }
    private double _traderWatchVolume = DefaultTraderVolume;
    public double TraderWatchVolume
    {
        get => _traderWatchVolume;
        // NaN or infinity falls back to the default 0.5; 1.7 becomes 1 and -0.2 becomes 0.
        set => _traderWatchVolume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : DefaultTraderVolume;
    }
    private List<TraderCountdown> _traderWatches = [];
    /// <summary>
    /// Stores whatever TraderWatch.Copy returns rather than the list handed in.
    /// </summary>
    public List<TraderCountdown> TraderWatches { get => _traderWatches; set => _traderWatches = TraderWatch.Copy(value); }
    public int CellSize { get; set; } = 63;
    public double MinimumOcrConfidence { get; set; } = .68;
    public bool ShowSellHighlights { get; set; }
    public bool ShowPrices { get; set; } = true;
    public bool ShowArmorRatings { get; set; }
    private int _targetArmorClass = 4;
    /// <summary>
    /// Armor class is kept within 1 to 6: 0 becomes 1 and 9 becomes 6.
    /// </summary>
    public int TargetArmorClass { get => _targetArmorClass; set => _targetArmorClass = Math.Clamp(value, 1, 6); }
    private List<AmmoPreference> _ammoPreferences = [];
    /// <summary>
    /// Stores whatever AmmoPreferenceRules.Copy returns rather than the list handed in.
    /// </summary>
    public List<AmmoPreference> AmmoPreferences { get => _ammoPreferences; set => _ammoPreferences = AmmoPreferenceRules.Copy(value); }
    public List<ScanRegion> Regions { get; set; } = [];
    /// <summary>
    /// Set only by the MinimumPenetration setter and read only by the legacy setter.
    /// </summary>
    private bool _hasInclusivePenetration;
    private int _minimumPenetration = 34;

    /// <summary>
    /// Because Snapshot assigns MinimumPenetration through its setter, the result counts as having
    /// the current key, and the range checks run again on the copied values.
    /// </summary>
    public AppSettings Snapshot() => new()
    {
        Hotkey = Hotkey, ScanTarget = ScanTarget, MinimumPenetration = MinimumPenetration,
        ItemLookupHotkey = ItemLookupHotkey, ItemInspectionMode = ItemInspectionMode,
        AutoItemLookup = AutoItemLookup, ItemDetectionMode = ItemDetectionMode,
        ItemOverlayMode = ItemOverlayMode, ItemPriceSeconds = ItemPriceSeconds,
        ItemImageFolder = ItemImageFolder, DetailedItemDiagnostics = DetailedItemDiagnostics,
        AutoHoverScan = AutoHoverScan, AutoInspectionScan = AutoInspectionScan,
        ScanRotatedItemIcons = ScanRotatedItemIcons, CacheItemTemplates = CacheItemTemplates,
        ItemClickRequiresShift = ItemClickRequiresShift, ItemInputProfile = ItemInputProfile,
        ItemHomeMode = ItemHomeMode, CursorPriceOpacity = CursorPriceOpacity,
        PinnedPriceOpacity = PinnedPriceOpacity, ItemOverlayBackdrop = ItemOverlayBackdrop,
        ItemOverlayTextSize = ItemOverlayTextSize, ItemOverlayMotion = ItemOverlayMotion, ValueThresholds = ValueThresholds,
        ItemPanelLocked = ItemPanelLocked, ItemPanelX = ItemPanelX, ItemPanelY = ItemPanelY,
        TraderWatchPopups = TraderWatchPopups, TraderWatchSound = TraderWatchSound,
        TraderWatchGameOnly = TraderWatchGameOnly, TraderWatches = TraderWatch.Copy(TraderWatches),
        TraderPopupSeconds = TraderPopupSeconds, TraderWatchVolume = TraderWatchVolume,
        CellSize = CellSize, MinimumOcrConfidence = MinimumOcrConfidence,
        ShowSellHighlights = ShowSellHighlights, ShowPrices = ShowPrices, ShowArmorRatings = ShowArmorRatings,
        TargetArmorClass = TargetArmorClass, AmmoPreferences = AmmoPreferenceRules.Copy(AmmoPreferences),
        Regions = Regions.Select(r => new ScanRegion { MonitorDevice = r.MonitorDevice, X = r.X, Y = r.Y, Width = r.Width, Height = r.Height }).ToList()
    };

    public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StashLens", "settings.json");

    public static AppSettings Load()
    {
        // A file holding the JSON literal null yields defaults through the ?? fallback; any read
        // or parse exception also yields defaults, while the bad file stays on disk until the next
        // Save.
        try { return File.Exists(SettingsFile) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new() : new(); }
        catch (Exception) { return new(); }
    }

    public void Save()
    {
        // CreateDirectory does nothing when the folder already exists.
        var file = SettingsFile; Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The GUID suffix gives each save its own temporary name, so two saves never write to the
        // same temporary file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Serialize runs before the file is opened, so a serialization error leaves the old
        // settings untouched; the overwriting move replaces the file only once the full text is
        // written.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, file, true); }
        finally { File.Delete(temporary); }
    }
}

public sealed class ScanRegion
{
    /// <summary>
    /// Identifies the monitor; the rectangle fields carry no range checks.
    /// </summary>
    public string MonitorDevice { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
