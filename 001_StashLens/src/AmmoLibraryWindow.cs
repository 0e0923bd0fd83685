/*
 * Builds a topmost window listing every round whose snapshot item is marked
 * penetration-applicable, with a lazily loaded photo, numeric stats and a graded tier against a
 * chosen armour class. The rows sit behind a ListCollectionView: the search box filters it, and a
 * list of (member, direction) pairs drives a RowComparer set as its CustomSort. Typing in the
 * search box or changing the armour class reruns the local Refresh, which regrades every row
 * through library.Rating, reapplies the filter and sort, and updates the count line. Selecting a
 * row serialises that round's captured data into the details pane.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using StashLens.Recognition;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using FlowDirection = System.Windows.FlowDirection;

namespace StashLens;

public sealed class AmmoLibraryWindow : Window
{
    internal readonly DataGrid Table;
    internal readonly TextBox SearchBox = new() { Width = 280, Margin = new Thickness(0, 0, 18, 8) };
    internal readonly ComboBox ArmorClasses;
    /// <summary>
    /// Wraps _rows, so it holds every built row; filtering and sorting only change which rows it
    /// exposes and in what order.
    /// </summary>
    private readonly ListCollectionView _view;
    private readonly Row[] _rows;
    /// <summary>
    /// Sort keys in priority order; the first entry decides and later ones only break ties.
    /// </summary>
    private readonly List<(string Member, ListSortDirection Direction)> _sorts = [];
    /// <summary>
    /// Copies the view's current filtered and sorted order into a new list on each read.
    /// </summary>
    internal IReadOnlyList<Row> VisibleRows => [.. _view.Cast<Row>()];

    public AmmoLibraryWindow(AmmoLibrary library, int armorClass)
    {
        // Ordinal set of item ids whose snapshot entry is penetration-applicable; rounds whose id
        // is absent get no row, and the title counts this set rather than the rows.
        var included = library.Snapshot.Items
            .Where(i => i.PenetrationApplicable)
            .Select(i => i.ItemId)
            .ToHashSet(StringComparer.Ordinal);
        var gallery = new ArtworkGallery(library);
        Title = $"{AppBranding.DisplayName} — ammo library ({included.Count} identities)";
        Topmost = true;
        Width = 1100;
        Height = 820;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AppTheme.Apply(this);

        var layout = new DockPanel { Margin = new Thickness(22) };
        Content = layout;
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock
        {
            Text = "AMMO LIBRARY",
            FontFamily = (FontFamily)FindResource("HeadingFont"),
            FontSize = 32,
            FontWeight = FontWeights.Bold
        });
        heading.Children.Add(new TextBlock
        {
            Text = $"PvP snapshot {library.CapturedAt:yyyy-MM-dd} · offline photos and stats · prices are dated averages",
            Foreground = AppTheme.Muted,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 16)
        });

        var filters = new WrapPanel();
        var searchPanel = new StackPanel();
        searchPanel.Children.Add(new TextBlock { Text = "Search name or calibre", Margin = new Thickness(0, 0, 0, 4) });
        searchPanel.Children.Add(SearchBox);
        filters.Children.Add(searchPanel);
        var armorPanel = new StackPanel();
        armorPanel.Children.Add(new TextBlock { Text = "Effectiveness against armour class", Margin = new Thickness(0, 0, 0, 4) });
        ArmorClasses = new ComboBox { ItemsSource = Enumerable.Range(1, 6).ToArray(), SelectedItem = armorClass, Width = 85, HorizontalAlignment = HorizontalAlignment.Left };
        armorPanel.Children.Add(ArmorClasses);
        filters.Children.Add(armorPanel);
        heading.Children.Add(filters);
        var count = new TextBlock { Foreground = AppTheme.Muted, FontSize = 14, Margin = new Thickness(0, 3, 0, 10) };
        heading.Children.Add(count);
        DockPanel.SetDock(heading, Dock.Top);
        layout.Children.Add(heading);

        var details = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            Height = 145,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "Select a round to see its captured stats and sources."
        };
        var detailPanel = new Expander { Header = "Round details & sources", Content = details, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(detailPanel, Dock.Bottom);
        layout.Children.Add(detailPanel);
        var method = new TextBlock
        {
            Text = "Tier 1 = weakest · Tier 7 = strongest against the selected armour class. Your penetration rule still decides KEEP / SELL.",
            Foreground = AppTheme.Muted,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(method, Dock.Bottom);
        layout.Children.Add(method);

        // Each row gets a closure rather than an image, so a photo is loaded only when its cell or
        // tooltip first asks for it.
        _rows = library.Rounds
            .Where(round => included.Contains(round.ItemId))
            .Select(round => new Row
            {
                Facts = round,
                PhotoLoader = () => gallery.Load(round.ItemId),
                PenValue = round.Penetration
            })
            .ToArray();
        _view = new ListCollectionView(_rows);
        // A blank or all-space query keeps every row; otherwise the trimmed text must appear,
        // ignoring case, in code, calibre and full name joined by spaces, so "5.45" matches any
        // round whose calibre contains it.
        _view.Filter = item => item is Row row && (SearchBox.Text.Trim().Length == 0 ||
            (row.Code + " " + row.Calibre + " " + row.Facts.FullName).Contains(SearchBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        Table = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserSortColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true,
            RowHeight = 76,
            ItemsSource = _view
        };
        var imageCell = new FrameworkElementFactory(typeof(Image));
        imageCell.SetBinding(Image.SourceProperty, new Binding(nameof(Row.Photo)));
        imageCell.SetValue(WidthProperty, 64d);
        imageCell.SetValue(HeightProperty, 64d);
        imageCell.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.Fant);
        imageCell.SetBinding(ToolTipProperty, new Binding(nameof(Row.PhotoTooltip)));
        var imagePanel = new FrameworkElementFactory(typeof(Grid));
        imagePanel.AppendChild(imageCell);
        var mark = new FrameworkElementFactory(typeof(TextBlock)) { Name = "NoArtwork" };
        mark.SetValue(TextBlock.TextProperty, "Image unavailable");
        mark.SetValue(TextBlock.FontSizeProperty, 11d);
        mark.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        mark.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        mark.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        mark.SetValue(VisibilityProperty, Visibility.Collapsed);
        imagePanel.AppendChild(mark);
        var imageTemplate = new DataTemplate { VisualTree = imagePanel };
        var noArtwork = new DataTrigger { Binding = new Binding(nameof(Row.Photo)), Value = null };
        noArtwork.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "NoArtwork"));
        imageTemplate.Triggers.Add(noArtwork);
        // Sorting the photo column reaches CompareField with member Photo, which compares round
        // codes.
        Table.Columns.Add(new DataGridTemplateColumn { Header = "Photo", SortMemberPath = nameof(Row.Photo), CanUserSort = true, CellTemplate = imageTemplate, Width = 88 });
        foreach (var definition in new[]
        {
            ("Calibre", nameof(Row.Calibre), 135d),
            ("Round", nameof(Row.Code), 145d),
            ("Pen", nameof(Row.Pen), 74d),
            ("Damage", nameof(Row.Damage), 95d),
            ("m/s", nameof(Row.Speed), 90d),
            ("Avg ₽ / rd", nameof(Row.Price), 110d)
        })
            Table.Columns.Add(new DataGridTextColumn
            {
                Header = definition.Item1,
                Binding = new Binding(definition.Item2),
                SortMemberPath = definition.Item2,
                CanUserSort = true,
                Width = definition.Item3
            });
        var grade = new FrameworkElementFactory(typeof(TextBlock));
        grade.SetBinding(TextBlock.TextProperty, new Binding(nameof(Row.Grade)));
        grade.SetBinding(TextBlock.BackgroundProperty, new Binding(nameof(Row.GradeBrush)));
        grade.SetValue(TextBlock.PaddingProperty, new Thickness(8, 3, 8, 3));
        grade.SetBinding(ToolTipProperty, new Binding(nameof(Row.GradeDescription)));
        // The header's class number is rewritten by Refresh, which runs before the window is
        // shown.
        Table.Columns.Add(new DataGridTemplateColumn { Header = "Tier vs class 4", SortMemberPath = nameof(Row.Grade), CanUserSort = true, CellTemplate = new DataTemplate { VisualTree = grade }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 100 });
        Table.Sorting += (_, e) =>
        {
            // Marking the event handled stops the DataGrid's built-in sort, so only the CustomSort
            // set by SortBy decides the order.
            e.Handled = true;
            // A column that is currently ascending flips to descending; one that is descending or
            // unsorted becomes ascending. Holding Shift adds the column to the existing keys
            // instead of replacing them.
            SortBy(e.Column.SortMemberPath, e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        };
        layout.Children.Add(Table);
        // Default order is calibre A to Z, then highest penetration first within each calibre.
        SortBy("Calibre", ListSortDirection.Ascending);
        SortBy("Pen", ListSortDirection.Descending, additive: true);
        SearchBox.TextChanged += (_, _) => Refresh();
        ArmorClasses.SelectionChanged += (_, _) => Refresh();
        Table.SelectionChanged += (_, _) =>
        {
            if (Table.SelectedItem is not Row row)
            {
                detailPanel.Header = "Round details & sources";
                details.Text = "Select a round to see its captured stats and sources.";
                return;
            }
            detailPanel.Header = $"{row.Facts.FullName} · details & sources";
            details.Text = JsonSerializer.Serialize(new
            {
                row.Facts.ItemId,
                row.Facts.FullName,
                Snapshot = library.CapturedAt,
                row.Facts.Stats,
                row.Facts.Market,
                row.Facts.Eft,
                row.Facts.Kappa
            }, HybridRecognizer.JsonOptions);
        };
        void Refresh()
        {
            // Falls back to class 4 when the combo box holds no integer selection.
            var armorClass = ArmorClasses.SelectedItem is int value ? value : 4;
            Table.Columns.Single(c => c.SortMemberPath == nameof(Row.Grade)).Header = $"Tier vs class {armorClass}";
            foreach (var row in _rows)
                row.UpdateGrade(library.Rating(row.Code, row.Calibre, row.Facts.Penetration, armorClass));
            // Re-runs the filter and CustomSort, so the rows regroup by their new grades and
            // _view.Count reflects the current search.
            _view.Refresh();
            count.Text = $"{_view.Count} rounds · click a header to sort; Shift-click adds a sort · photo sorts by round name";
        }
        Refresh();
    }

    internal void SortBy(string member, ListSortDirection direction, bool additive = false)
    {
        // Only a column's SortMemberPath is accepted, so callers must pass a member name such as
        // "Pen", not a header text such as "m/s".
        if (!Table.Columns.Any(c => c.SortMemberPath == member)) throw new ArgumentException("Unknown library column", nameof(member));
        // Without additive the new key replaces all others; with it, the member's old entry is
        // dropped and the key is appended as the lowest priority.
        if (!additive) _sorts.Clear();
        _sorts.RemoveAll(s => s.Member == member);
        _sorts.Add((member, direction));
        foreach (var column in Table.Columns)
            column.SortDirection = _sorts.FirstOrDefault(s => s.Member == column.SortMemberPath) is var sort && _sorts.Any(s => s.Member == column.SortMemberPath) ? sort.Direction : null;
        // Assigning a new comparer makes the view re-sort at once.
        _view.CustomSort = new RowComparer(_sorts.ToArray());
    }

    internal static int CompareField(Row left, Row right, string member, ListSortDirection direction)
    {
        // Maps a numeric member to its value; any other member yields null.
        double? Number(Row row) => member switch
        {
            nameof(Row.Pen) => row.PenValue,
            nameof(Row.Damage) => row.DamageValue,
            nameof(Row.Speed) => row.SpeedValue,
            nameof(Row.Price) => row.PriceValue,
            nameof(Row.Grade) => row.GradeValue is { } grade ? grade : null,
            _ => null
        };
        var sign = direction == ListSortDirection.Ascending ? 1 : -1;
        // Text members compare case-insensitively; Photo uses Code, so the photo column orders
        // rows by round name.
        if (member is nameof(Row.Calibre) or nameof(Row.Code) or nameof(Row.Photo))
            return sign * StringComparer.OrdinalIgnoreCase.Compare(member == nameof(Row.Calibre) ? left.Calibre : left.Code,
                member == nameof(Row.Calibre) ? right.Calibre : right.Code);
        var leftNumber = Number(left);
        var rightNumber = Number(right);
        // Missing statistics remain together at the end regardless of direction.
        if (leftNumber is null) return rightNumber is null ? 0 : 1;
        if (rightNumber is null) return -1;
        return sign * leftNumber.Value.CompareTo(rightNumber.Value);
    }

    /// <summary>
    /// One grid row over a LibraryRound; it raises PropertyChanged so grade cells redraw after
    /// UpdateGrade.
    /// </summary>
    internal sealed class Row : INotifyPropertyChanged
    {
        public required LibraryRound Facts { get; init; }
        public Func<ImageSource?>? PhotoLoader { get; init; }
        private ImageSource? _photo;
        private bool _photoLoaded;
        private ToolTip? _photoTooltip;
        public ImageSource? Photo
        {
            get
            {
                // The loader runs at most once; a null result is cached too, so a missing image is
                // not retried.
                if (!_photoLoaded)
                {
                    _photo = PhotoLoader?.Invoke();
                    _photoLoaded = true;
                }
                return _photo;
            }
        }
        public object PhotoTooltip
        {
            get
            {
                // A plain string serves as the tooltip when there is no photo; otherwise a
                // 256-pixel preview with the full name is built once and reused.
                if (Photo is null) return "No item-specific source image is available.";
                if (_photoTooltip is not null) return _photoTooltip;
                var image = new Image { Source = Photo, Width = 256, Height = 256 };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
                return _photoTooltip = new ToolTip
                {
                    Content = new StackPanel
                    {
                        Children =
                        {
                            image,
                            new TextBlock { Text = Facts.FullName, TextWrapping = TextWrapping.Wrap, MaxWidth = 256, Foreground = AppTheme.Mist }
                        }
                    },
                    Background = new SolidColorBrush(Color.FromRgb(25, 31, 27)),
                    Padding = new Thickness(8)
                };
            }
        }
        public string Code => Facts.Code;
        public string Calibre => Facts.Calibre;
        /// <summary>
        /// Set once from the round's penetration; unlike the other numbers it is not read from
        /// Stats.
        /// </summary>
        public double? PenValue { get; init; }
        public double? DamageValue => Number(Facts.Stats, "damage");
        public double? SpeedValue => Number(Facts.Stats, "initialSpeed");
        public double? PriceValue => Number(Facts.Market, "avg24hPrice");
        public int? GradeValue { get; private set; }
        /// <summary>
        /// A missing penetration shows "N/A", while the other missing stats show "—".
        /// </summary>
        public string Pen => PenValue.HasValue ? Display(PenValue) : "N/A";
        public string Damage => Display(DamageValue);
        public string Speed => Display(SpeedValue);
        public string Price => Display(PriceValue);
        public string GradeDescription { get; private set; } = "No verified effectiveness grade";
        public string Grade { get; private set; } = "—";
        public Brush GradeBrush { get; private set; } = Brushes.Transparent;
        public event PropertyChangedEventHandler? PropertyChanged;
        public void UpdateGrade(ArmorRatingBadge? rating)
        {
            // A null rating resets the value, text, description and colour to the ungraded
            // defaults.
            GradeValue = rating?.Grade;
            Grade = rating?.Text ?? "—";
            GradeDescription = rating?.Description ?? "No verified effectiveness grade";
            // Seven brushes indexed directly by rating.Grade, so the grade must lie in 0–6; index
            // 0 is the first and index 6 the last.
            var colours = new[] { "#663C35", "#704736", "#785638", "#74623F", "#606746", "#51684A", "#42654B" };
            GradeBrush = rating is null ? Brushes.Transparent : new SolidColorBrush((Color)ColorConverter.ConvertFromString(colours[rating.Grade]));
            // A null property name tells WPF bindings that every property of the row may have
            // changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        /// <summary>
        /// Yields null unless data is a JSON object whose property is a number that converts to a
        /// finite double.
        /// </summary>
        private static double? Number(JsonElement data, string name) =>
            data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;
        /// <summary>
        /// Invariant culture with at most two decimals: 12.345 shows as "12.35" and 40 as "40".
        /// </summary>
        private static string Display(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "—";
    }

    private sealed class RowComparer(IReadOnlyList<(string Member, ListSortDirection Direction)> sorts) : IComparer
    {
        public int Compare(object? x, object? y)
        {
            // Anything that is not a Row compares as equal.
            if (x is not Row left || y is not Row right) return 0;
            foreach (var (member, direction) in sorts)
            {
                var result = CompareField(left, right, member, direction);
                if (result != 0) return result;
            }
            // Rows equal on every key fall back to ordinal ItemId order, which gives ties a fixed
            // order.
            return StringComparer.Ordinal.Compare(left.Facts.ItemId, right.Facts.ItemId);
        }
    }
}
