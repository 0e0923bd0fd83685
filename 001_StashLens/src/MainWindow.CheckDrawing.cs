/*
 * Helpers for MainWindow's drawing and data handling: three trader-status brushes, reading
 * rectangles from JSON rows, drawing text in Arial or Consolas with one shared light colour, a
 * penetration lookup in the library snapshot, and copying a row with new market data.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StashLens.Recognition;
namespace StashLens;
public partial class MainWindow : Window
{
    static readonly Brush TraderSyncedBrush = new SolidColorBrush(Color.FromRgb(142, 201, 135)), TraderPartialBrush = new SolidColorBrush(Color.FromRgb(217, 174, 99)), TraderUnconfirmedBrush = new SolidColorBrush(Color.FromRgb(225, 96, 90));
    /// <summary>
    /// GetProperty throws if X, Y, Width or Height is missing, and GetInt32 throws if a value is
    /// not an integer that fits Int32.
    /// </summary>
    internal static System.Drawing.Rectangle ReadRectangle(JsonElement row) => new(row.GetProperty("X").GetInt32(), row.GetProperty("Y").GetInt32(), row.GetProperty("Width").GetInt32(), row.GetProperty("Height").GetInt32());
    /// <summary>
    /// Text is drawn from the top-left point given, at 1 pixel per DIP, with size 19 unless set.
    /// </summary>
    static void DrawArialText(DrawingContext drawing, string value, int x, int y, double fontSize = 19, bool bold = false) => drawing.DrawText(new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new(new("Arial"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), fontSize, new SolidColorBrush(Color.FromRgb(223, 226, 216)), 1d), new System.Windows.Point(x, y));
    /// <summary>
    /// Same as the Arial helper, but with Consolas at a fixed size of 17.
    /// </summary>
    static void DrawConsolasText(DrawingContext drawing, string text, int x, int y, bool bold = false) => drawing.DrawText(new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new(new("Consolas"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), 17, new SolidColorBrush(Color.FromRgb(223, 226, 216)), 1d), new System.Windows.Point(x, y));
    static void DrawReportText(DrawingContext drawing, string value, int x, int y, bool bold = false) => drawing.DrawText(new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new(new("Arial"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), 17, new SolidColorBrush(Color.FromRgb(223, 226, 216)), 1d), new System.Windows.Point(x, y));
    /// <summary>
    /// Single throws unless exactly one snapshot item has the row's ItemId.
    /// </summary>
    bool IsPenetrationApplicable(AmmoLibraryWindow.Row r) => _library.Snapshot.Items.Single(i => i.ItemId == r.Facts.ItemId).PenetrationApplicable;
    /// <summary>
    /// The new row takes only Facts from the template, with Market replaced; Clone keeps the
    /// element usable apart from its parsed document.
    /// </summary>
    static AmmoLibraryWindow.Row RowWithMarket(string json, AmmoLibraryWindow.Row template) => new() { Facts = template.Facts with { Market = JsonDocument.Parse(json).RootElement.Clone() } };
}
