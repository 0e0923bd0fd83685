/*
 * Drives the item-price tools in the main window. It picks the item catalogue, copies settings
 * into the controls, registers the lookup hotkey, keeps one item window open, saves settings and
 * downloads a fresh catalogue over HTTP. Lookups are serialised through _itemGate, and a second
 * request while one runs cancels it instead. _items, _settings, _itemWindow, _refreshingItems and
 * _closing are shared across these methods. InitializeTools must run before RegisterItemHotkey,
 * whose status text reads _items. The file also holds a check routine that renders the window to
 * PNG, feeds drawn and loaded tooltip bitmaps to ItemVisionReader and reports each outcome through
 * a require callback.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DColor = System.Drawing.Color;
using DPoint = System.Drawing.Point;
using DRectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using System.Security.Cryptography;
using System.Text.Json;

namespace StashLens;

public partial class MainWindow
{
    /// <summary>
    /// Depth-first pre-order walk: each child is yielded before its own descendants, and recursion
    /// depth equals the visual tree's depth.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {for (var i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++){var child=VisualTreeHelper.GetChild(parent,i);yield return child;foreach(var nested in Descendants(child))yield return nested;}}
    /// <summary>
    /// Renders the window off-screen into a width×height PNG: the window background fills the whole
    /// image and the content is drawn inset by the root's margin.
    /// </summary>
    static void RenderWindow(Window window,string directory,string file,double width,double height)
    {
        var root=(FrameworkElement)window.Content;var margin=root.Margin;
        // The margin is zeroed so the content lays out from its own origin; the brush rectangle's
        // offset puts the margin back. For width 400 and margins of 10, content is 380 wide and
        // drawn at x=10.
        root.Margin=new Thickness(0);var contentWidth=width-margin.Left-margin.Right;var contentHeight=height-margin.Top-margin.Bottom;
        root.Width=contentWidth;root.Height=contentHeight;
        root.Measure(new Size(contentWidth,contentHeight));root.Arrange(new Rect(0,0,contentWidth,contentHeight));root.UpdateLayout();
        root.Arrange(new Rect(0,0,contentWidth,contentHeight));
        var visual=new DrawingVisual();
        using(var context=visual.RenderOpen())
        {
            context.DrawRectangle(window.Background,null,new Rect(0,0,width,height));
            // AutoLayoutContent=false stops the brush from re-laying out the root, and Fill maps
            // its bounds exactly onto the content rectangle.
            context.DrawRectangle(new VisualBrush(root){AutoLayoutContent=false,Stretch=System.Windows.Media.Stretch.Fill},null,new Rect(margin.Left,margin.Top,contentWidth,contentHeight));
        }
        // At 96 DPI one device-independent unit is one pixel; the int casts truncate fractional
        // sizes.
        var target=new RenderTargetBitmap((int)width,(int)height,96,96,PixelFormats.Pbgra32);target.Render(visual);
        var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(target));
        using var output=File.Create(Path.Combine(directory,file));png.Save(output);
    }
    private static string ItemCache=>Path.Combine(DataFolder,"items-current.json");
    /// <summary>
    /// Settings are applied to the controls here; SaveTools_Click reads the same controls back.
    /// </summary>
    private void InitializeTools()
    {
        // Legacy builds made any item click eligible. New defaults require Shift.
        if(_settings.ItemInputProfile<1)
        {
            // Runs once per settings set: raising the profile to 1 means a user who later clears
            // the Shift option keeps that choice.
            _settings.ItemClickRequiresShift=true;
            _settings.ItemInputProfile=1;
        }

        // The bundled snapshot is only a fallback; a newer, near-complete cache wins.
        var bundled=ItemSnapshot.Load(Path.Combine(AppContext.BaseDirectory,"Assets","item-catalog.json"));
        var cached=ItemSnapshot.Load(ItemCache);
        // The cache wins only if strictly newer and at least 80% as large; with 5000 bundled items
        // it needs 4000 or more. On equal timestamps the bundled snapshot is used.
        _items=cached.RetrievedAt>bundled.RetrievedAt&&cached.Items.Count>=bundled.Items.Count*0.8
            ?cached:bundled;
        string[] allowedHotkeys=["F6","F7","F8","F9","F10","F11","F12"];
        // An unknown stored key falls back to F8, so the combo box always has a matching entry.
        if(!allowedHotkeys.Contains(_settings.ItemLookupHotkey))_settings.ItemLookupHotkey="F8";
        ItemHotkeyBox.ItemsSource=allowedHotkeys;ItemHotkeyBox.SelectedItem=_settings.ItemLookupHotkey;
        DetailedItemLogsBox.IsChecked=_settings.DetailedItemDiagnostics;
        AutoInspectBox.IsChecked=_settings.AutoInspectionScan;
        RotatedIconsBox.IsChecked=_settings.ScanRotatedItemIcons;
        CacheTemplatesBox.IsChecked=_settings.CacheItemTemplates;
        ShiftClickBox.IsChecked=_settings.ItemClickRequiresShift;
        CursorOpacitySlider.Value=_settings.CursorPriceOpacity;
        PinnedOpacitySlider.Value=_settings.PinnedPriceOpacity;
        OverlayTextSlider.Value=_settings.ItemOverlayTextSize;
        OverlayBackdropSlider.Value=_settings.ItemOverlayBackdrop;
        ItemAnimationBox.SelectedIndex=(int)_settings.ItemOverlayMotion;
        AutoItemLookupBox.IsChecked=_settings.AutoItemLookup;
        // Clamping keeps an out-of-range stored value from selecting a missing entry.
        ItemDetectionBox.SelectedIndex=Math.Clamp(_settings.ItemDetectionMode,0,2);
        ItemDisplayBox.SelectedIndex=Math.Clamp(_settings.ItemOverlayMode,0,2);
        // Formatted in the current culture with at most one decimal (3 shows as "3"), matching the
        // culture-default TryParse used on save.
        ItemDurationBox.Text=_settings.ItemPriceSeconds.ToString("0.#",CultureInfo.CurrentCulture);
        ItemPanelLockBox.IsChecked=_settings.ItemPanelLocked;
        ItemInspectionBox.IsChecked=_settings.ItemInspectionMode;
        ItemLookupState.Text=$"Left-click lookup {(_settings.AutoItemLookup?"on":"off")} · {_settings.ItemLookupHotkey} rescans · {_items.Items.Count:N0} cached identities";
        ValueStateText.Text=_settings.AutoItemLookup
            ?"Ready · click an item or open Inspect":"Item lookup paused";
    
    }
    private void RegisterItemHotkey()
    {
        // The old registration is dropped first so the same id can be registered again with the
        // new key.
        if(_itemRegistered)Native.UnregisterHotKey(_handle,ItemHotkeyId);
        // A key equal to the ammo hotkey is never registered. MOD_NOREPEAT makes holding the key
        // fire once.
        _itemRegistered=_settings.ItemLookupHotkey!=_settings.Hotkey&&
            Native.RegisterHotKey(_handle,ItemHotkeyId,Native.MOD_NOREPEAT,Native.KeyCode(_settings.ItemLookupHotkey));
        // On failure the reason shown covers both a clash with the ammo key and a refusal by the
        // system.
        ItemLookupState.Text=_itemRegistered
            ?$"Left-click lookup {(_settings.AutoItemLookup?"on":"off")} · {_settings.ItemLookupHotkey} rescans · {_items.Items.Count:N0} cached identities"
            :"Item shortcut "+_settings.ItemLookupHotkey+" unavailable. Choose a different key from the ammo shortcut and other apps.";
    }
    /// <summary>
    /// Keeps a single item window: a repeat click only brings the existing one forward.
    /// </summary>
    private void ItemPrices_Click(object sender,RoutedEventArgs e)
    {
        if(_itemWindow is not null)
        {
            _itemWindow.Show();
            _itemWindow.Activate();
            return;
        }
        // The window gets the lookup and refresh methods as callbacks instead of running its own.
        _itemWindow=new(_items,_settings.ItemLookupHotkey,_settings.ItemInspectionMode,LookupItemAsync,RefreshItemsAsync)
        {Owner=this};
        // Clearing the field on close makes the next click build a new window.
        _itemWindow.Closed+=(_,_)=>_itemWindow=null;
        _itemWindow.Show();
    }
    private void SaveTools_Click(object sender,RoutedEventArgs e)
    {
        if(ItemHotkeyBox.SelectedItem is not string hotkey)return;
        // Rejected before anything is written, so settings stay as they were.
        if(hotkey==_settings.Hotkey)
        {
            ItemLookupState.Text="Choose a different key from your ammunition shortcut.";
            return;
        }
        try
        {
            // Validation comes before any assignment, so a bad duration leaves every setting
            // untouched. The range 0.5 to 30 is inclusive, and IsFinite rejects parsed NaN or
            // infinity.
            if(!double.TryParse(ItemDurationBox.Text,out var seconds)||!double.IsFinite(seconds)||
               seconds is<0.5 or>30)
            {
                ItemLookupState.Text="Choose a display duration from 0.5 to 30 seconds.";
                return;
            }
            _settings.ItemLookupHotkey=hotkey;
            _settings.ItemInspectionMode=ItemInspectionBox.IsChecked==true;
            _settings.AutoInspectionScan=AutoInspectBox.IsChecked==true;
            _settings.ScanRotatedItemIcons=RotatedIconsBox.IsChecked==true;
            _settings.CacheItemTemplates=CacheTemplatesBox.IsChecked==true;
            _settings.ItemClickRequiresShift=ShiftClickBox.IsChecked==true;
            _settings.CursorPriceOpacity=CursorOpacitySlider.Value;
            _settings.PinnedPriceOpacity=PinnedOpacitySlider.Value;
            _settings.ItemOverlayTextSize=OverlayTextSlider.Value;
            _settings.ItemOverlayBackdrop=OverlayBackdropSlider.Value;
            _settings.ItemOverlayMotion=(ItemOverlayAnimation)ItemAnimationBox.SelectedIndex;
            _settings.AutoItemLookup=AutoItemLookupBox.IsChecked==true;
            _settings.ItemDetectionMode=Math.Clamp(ItemDetectionBox.SelectedIndex,0,2);
            _settings.ItemOverlayMode=Math.Clamp(ItemDisplayBox.SelectedIndex,0,2);
            _settings.ItemPriceSeconds=seconds;
            _settings.ItemPanelLocked=ItemPanelLockBox.IsChecked==true;
            // Persisted before the dependent parts are reapplied; only exceptions that
            // IsRecoverable accepts become a status message.
            _settings.Save();
            // Re-registration needs a window handle and is skipped while the app runs as a startup
            // check.
            if(_handle!=IntPtr.Zero&&Application.Current is not App{IsStartupCheck:true})RegisterItemHotkey();
            _itemWindow?.UpdateHint(hotkey,_settings.ItemInspectionMode);
            RefreshItemDisplaySettings();
            ConfigureItemAutomation();
            RefreshValueHome();
            ItemLookupState.Text="Lookup settings saved.";
        }catch(Exception ex) when(FailureDiagnostics.IsRecoverable(ex))
        {
            ItemLookupState.Text="Could not save settings: "+ex.Message;
        }
    }
    /// <summary>
    /// _refreshingItems drops a second refresh request while one is in flight.
    /// </summary>
    private async Task RefreshItemsAsync()
    {
        if(_refreshingItems)return;_refreshingItems=true;
        if(_itemWindow is not null){_itemWindow.RefreshButton.IsEnabled=false;_itemWindow.Status.Text="Downloading item data…";}
        try
        {
            // 45-second timeout and a 32 MiB cap on the buffered response body.
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(45),MaxResponseContentBufferSize=32*1024*1024};
            var snapshot=await ItemCatalog.FetchAsync(client,_dataLifetime.Token);
            // Rejects catalogues smaller than max(1000, 80% of the current one): with 5000 items
            // loaded, 4000 are needed; with 800 loaded, 1000.
            if(snapshot.Items.Count<Math.Max(1000,_items.Items.Count*0.8))
                throw new InvalidDataException("Incomplete item catalogue received");
            // Written to disk off the UI thread before the swap, so if the window is closing the
            // saved file still serves the next start.
            await Task.Run(()=>snapshot.Save(ItemCache));
            if(_closing)return;
            _items=snapshot;_itemWindow?.SetSnapshot(snapshot);
            ItemLookupState.Text=$"{snapshot.Items.Count:N0} item quotes refreshed";
        }catch(OperationCanceledException)
        {
            if(!_closing&&_itemWindow is not null)_itemWindow.Status.Text="Refresh cancelled or timed out; cached prices retained.";
        }catch(Exception ex) when(FailureDiagnostics.IsRecoverable(ex))
        {
            if(!_closing){
                ItemLookupState.Text="Refresh unavailable; cached quotes retained.";
                if(_itemWindow is not null)_itemWindow.Status.Text=ItemLookupState.Text+" "+ex.GetBaseException().Message;
            }
        }
        finally
        {
            // The finally block also runs on the early return taken while closing, so the flag is
            // always reset.
            _refreshingItems=false;
            if(!_closing&&_itemWindow is not null)_itemWindow.RefreshButton.IsEnabled=true;
        }
    }
    async Task LookupItemAsync()
    {
        // If a lookup is already running, this request only cancels it and starts nothing new.
        var running=Volatile.Read(ref _itemRunning);
        if(running is not null){running.Cancel();return;}
        _pendingItemClick?.Cancel();
        // Waits for _itemGate so this lookup never overlaps another holder of the gate; it reads
        // the cursor position only after the wait.
        await _itemGate.WaitAsync();
        try{await LookupItemCoreAsync(System.Windows.Forms.Cursor.Position,false,CancellationToken.None);}
        finally{_itemGate.Release();}
    }
    /// <summary>
    /// Self-check: renders the Goons footer, then runs tooltip recognition on drawn, blank, wrapped
    /// and loaded images, passing each condition and its description to require.
    /// </summary>
    private async Task CheckFullTooltipPriorityAsync(string directory,Action<bool,string> require)
    {
        ShowGoonReport(new GoonReport("Woods",DateTimeOffset.UtcNow.AddMinutes(-15),DateTimeOffset.UtcNow),false);
        UpdateLayout();
        RenderWindow(this,directory,"goons-footer.png",CompactWidth,OpeningHeight);
        // Expects font size 14, a 1-pixel top border and a bold "Woods" run whose red channel
        // exceeds green.
        require(GoonStatus.FontSize==14&&GoonFooter.BorderThickness.Top==1&&
                GoonStatus.Inlines.OfType<System.Windows.Documents.Run>().Any(run=>run.Text=="Woods"&&run.FontWeight==FontWeights.Bold&&
                    run.Foreground is SolidColorBrush brush&&brush.Color.R>brush.Color.G),
            "Goons footer has larger white text, bold red map and a top separator");
        // One reader serves every case, so its text cache and loaded engines build up; the later
        // checks depend on that.
        using var reader=new ItemVisionReader(_items.Items);
        List<object> results=new();
        string[] requested=["L1","Trimadol","SJ9","SJ6","eTG-c","FCond","Surv12","Docs","Relax"];
        // Only catalogue items whose short name is in the list are tested, so the case count
        // follows the catalogue.
        foreach(var item in _items.Items.Where(item=>requested.Contains(item.ShortName)))
        {
            // Appending the Id keeps labels and file names distinct for these short names.
            var label=item.ShortName is "Liberator" or "Docs"?item.ShortName+"-"+item.Id:item.ShortName;
            using var image=new Bitmap(1000,420);
            using(var graphics=Graphics.FromImage(image))
            using(var font=new Font("Arial",14,GraphicsUnit.Pixel))
            using(var mapFill=new SolidBrush(DColor.FromArgb(17,20,22)))
            using(var tooltipFill=new SolidBrush(DColor.FromArgb(6,8,8)))
            using(var titleFill=new SolidBrush(DColor.FromArgb(156,169,172)))
            using(var pen=new System.Drawing.Pen(DColor.FromArgb(101,104,96)))
            {
                graphics.FillRectangle(mapFill,0,0,image.Width,image.Height);
                // A DimGray grid every 63 pixels gives the map background some texture.
                for(int x=0;x<image.Width;x+=63)graphics.DrawLine(System.Drawing.Pens.DimGray,x,0,x,image.Height);
                for(int y=0;y<image.Height;y+=63)graphics.DrawLine(System.Drawing.Pens.DimGray,0,y,image.Width,y);
                var textSize=graphics.MeasureString(item.Name,font);
                // The box is the measured title width plus 26 pixels, so long names still fit with
                // padding.
                var width=(int)Math.Ceiling(textSize.Width)+26;
                graphics.FillRectangle(tooltipFill,218,119,width,39);
                graphics.DrawRectangle(pen,218,119,width,39);
                // Repaints a 1×2 spot of the left border in the map colour, leaving a small break
                // in the outline.
                graphics.FillRectangle(mapFill,218,136,1,2);
                graphics.DrawString(item.Name,font,titleFill,230,130);
            }
            var watch=Stopwatch.StartNew();
            // The cursor at (700,500) lies well away from the tooltip drawn at (218,119).
            var result=await Task.Run(()=>reader.ReadItemCursor(Capture.FromImage(image),new DPoint(700,500)));
            var milliseconds=watch.ElapsedMilliseconds;
            var hits=reader.TextCacheHits;
            watch.Restart();
            // A second read of identical pixels; TextCacheHits must rise past the value saved
            // before it.
            var repeated=await Task.Run(()=>reader.ReadItemCursor(Capture.FromImage(image),new DPoint(700,500)));
            results.Add(new{label,item.Id,milliseconds,repeatMilliseconds=watch.ElapsedMilliseconds,result});
            image.Save(Path.Combine(directory,"tooltip-"+label.Replace('-','_')+"-generated.png"),System.Drawing.Imaging.ImageFormat.Png);
            // Rewritten on every loop pass, so the file always holds all results collected so far.
            File.WriteAllText(Path.Combine(directory,"tooltip-priority-generated.json"),
                JsonSerializer.Serialize(results,new JsonSerializerOptions{WriteIndented=true}));
            // IconsReady staying false shows the match came from tooltip text and the icon index
            // was never built.
            require(result.Match.Item?.Id==item.Id&&result.Method=="Item tooltip"&&!reader.IconsReady,
                "Generated full black tooltip identifies "+label+" before icon fallback, beyond the old cursor-distance limit");
            require(repeated.Match.Item?.Id==item.Id&&reader.TextCacheHits>hits&&repeated.RawTitle==result.RawTitle,
                "Exact unchanged tooltip pixels reuse the native observations for "+label+"; the prior item at this cursor is not reused");
        }
        // At most two text engines may be loaded after all cases.
        require(reader.TextEnginesLoaded is>0 and<=2,"Item OCR keeps at most the two lazily loaded original models rather than rebuilding engines per region");
        await CheckDimTooltipNamesAsync(directory,reader,require);
        using(var blankImage=new Bitmap(900,400))
        {
            using(var graphics=Graphics.FromImage(blankImage))graphics.Clear(DColor.FromArgb(17,20,22));
            var missed=await Task.Run(()=>reader.ReadItemCursor(Capture.FromImage(blankImage),new DPoint(700,500)));
            // Takes the first attempt that carries crop pixels; the check fails if none does.
            var attempt=missed.Attempts.FirstOrDefault(attempt=>attempt.CropPngBase64 is not null);
            // ToHexString yields uppercase hex and == is ordinal, so CropSha256 must be uppercase
            // to match.
            require(attempt is not null&&Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(attempt.CropPngBase64!)))==attempt.CropSha256,
                "Failed hover JSON contains bounded exact lossless pixels with a matching checksum");
            require(!missed.HasTarget,"Empty background hover is distinguished from a failed detected item");
        }
        // Single throws if FP-100 is missing or listed more than once.
        var wrapped=_items.Items.Single(item=>item.ShortName=="FP-100");
        using(var image=new Bitmap(1000,420))
        {
            using(var graphics=Graphics.FromImage(image))
            using(var font=new Font("Arial",14,GraphicsUnit.Pixel))
            {
                graphics.Clear(DColor.FromArgb(17,20,22));
                // A 52-pixel-high box holds the name split over two lines, at y=124 and y=143.
                graphics.FillRectangle(System.Drawing.Brushes.Black,218,119,170,52);
                graphics.DrawRectangle(System.Drawing.Pens.Gray,218,119,170,52);
                graphics.DrawString("FP-100 filter",font,System.Drawing.Brushes.LightGray,228,124);
                graphics.DrawString("absorber",font,System.Drawing.Brushes.LightGray,228,143);
            }
            var found=await Task.Run(()=>reader.ReadItemCursor(Capture.FromImage(image),new DPoint(700,500)));
            image.Save(Path.Combine(directory,"tooltip-wrapped-fp100-generated.png"),System.Drawing.Imaging.ImageFormat.Png);
            File.WriteAllText(Path.Combine(directory,"tooltip-wrapped-fp100-generated.json"),
                JsonSerializer.Serialize(found,new JsonSerializerOptions{WriteIndented=true}));
            require(found.Match.Item?.Id==wrapped.Id&&found.Method=="Item tooltip"&&!reader.IconsReady,
                "Wrapped two-line full tooltip identifies FP-100 without an icon index");
        }
        // Resolved against the working directory, so the check must run from a folder containing
        // tests/fixtures.
        using var original=Capture.FromFile(Path.Combine(Environment.CurrentDirectory,"tests/fixtures/item-vision/user-ofz.png"));
        var real=await Task.Run(()=>reader.ReadItemCursor(original,new DPoint(700,500)));
        File.WriteAllText(Path.Combine(directory,"tooltip-real-ofz.json"),
            JsonSerializer.Serialize(real,new JsonSerializerOptions{WriteIndented=true}));
        // Expects one specific catalogue id and the tooltip method for this loaded image.
        require(real.Match.Item?.Id=="5d0379a886f77420407aa271"&&real.Method=="Item tooltip",
            "Original user OFZ full-name tooltip identifies without an icon index");
    }
}
