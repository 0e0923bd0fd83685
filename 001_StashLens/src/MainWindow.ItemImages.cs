/*
 * Sets up the optional image-based item matcher in the background and keeps the window height
 * fitted as its size, DPI or state changes. PrepareItemImagesAsync gets a reader and picks an
 * image folder: the configured one if it exists, otherwise one prepared by ItemImageData. It then
 * loads templates off the UI thread and records the outcome in a JSON file in the data folder. UI
 * updates are skipped once _closing is set, so a closing window is never touched.
 */
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using CvPoint = OpenCvSharp.Point;
using CvRect = OpenCvSharp.Rect;
using CvSize = OpenCvSharp.Size;
using DrawingPoint = System.Drawing.Point;
using WpfPoint = System.Windows.Point;

namespace StashLens;

public partial class MainWindow : Window
{
    // Prepares the local item-image matcher so the interface only reports
    // ready when item lookup really can work.
    private async Task PrepareItemImagesAsync()
    {
        ValueSetupProgress.Visibility = Visibility.Visible;
        ValueSetupProgress.IsIndeterminate = true;
        try
        {
            var reader = await ReaderAsync();
            var progress = new Progress<string>(s =>
            { if (!_closing) ShowImageSetupStatus(s, s); });
            // If the configured folder exists it is used as-is. Otherwise the data is ensured
            // under the lifetime token, and a cancellation from there ends in the
            // OperationCanceledException branch below.
            var path = Directory.Exists(_settings.ItemImageFolder)
                ? _settings.ItemImageFolder
                : await ItemImageData.EnsureAsync(_dataLifetime.Token, progress);

            ValueDataState.Text = "Loading full-resolution item matcher…";
            var cache = _settings.CacheItemTemplates;
            // Settings are copied into locals so the Task.Run lambda reads no _settings values off
            // the UI thread.
            var rotated = _settings.ScanRotatedItemIcons;
            await Task.Run(() =>
                reader.InitializeIcons(path, cache, rotated, _dataLifetime.Token));
            // Written only after InitializeIcons returns, so the recorded counts and readiness
            // describe the finished load.
            File.WriteAllText(Path.Combine(DataFolder, "item-image-setup.json"),
                JsonSerializer.Serialize(new
                {
                    CheckedAt = DateTimeOffset.UtcNow,
                    reader.IconsReady,
                    ReferenceFiles = reader.ReferenceFiles,
                    reader.LoadedTemplates,
                    ReadyRoot = path,
                    ConfiguredRoot = ItemImageData.Root,
                    OpenCVVersion = OpenCvSharp.Cv2.GetVersionString()
                }));
            if (!_closing)
                ShowImageSetupStatus($"Full-resolution item images ready · {reader.LoadedTemplates:N0} templates",
                    _settings.AutoItemLookup
                        ? "Ready · click an item or open Inspect" : "Item lookup paused");
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as a pause, not a failure, so no diagnostics file is written.
            if (!_closing)
                ValueDataState.Text = "Image setup paused. Inspection-name scans remain available.";
        }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            // Recognition is optional. Recover visibly; inspection-name scans
            // stay available.
            FailureDiagnostics.TryWrite(Path.Combine(DataFolder, "item-image-setup-error.txt"),
                "Preparing item images", error);
            if (!_closing)
                ShowImageSetupStatus(
                    "Item images unavailable: " + error.GetBaseException().Message +
                    " Import existing item images or retry.",
                    "Inspection-name scans ready · image setup needs attention");
        }
        finally
        {
            // Hides the progress bar on success, pause and failure alike, unless the window is
            // closing.
            if (!_closing) ValueSetupProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    { if (e.HeightChanged) QueueHeightFit(); }

    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    { QueueHeightFit(); }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Normalize again if Windows restores us to Maximized.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        // Refits on every state change, including after a maximize has been turned back into
        // Normal.
        QueueHeightFit();
    }
    /// <summary>
    /// Report calls the action directly on the reporting thread. Progress&lt;T&gt; instead posts to
    /// a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<ScanProgress> action) : IProgress<ScanProgress>
    { public void Report(ScanProgress value) => action(value); }


    /// <summary>
    /// Answers every request with 200 OK and the same byte array as content, without touching the
    /// network.
    /// </summary>
    private sealed class OfflineUpdateHttp(byte[] bytes) : HttpMessageHandler
    { protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(bytes), RequestMessage = request }); }
    /// <summary>
    /// Catalog and Scanner may be null, and VisualItems and StatsDescription default to null when
    /// omitted.
    /// </summary>
    private sealed record RecognitionModel(
        AmmoCatalog? Catalog,
        AmmoScanner? Scanner,
        string Fingerprint,
        int GridReferences,
        int MaskedReferences,
        IReadOnlyList<VerifiedAmmoItem>? VisualItems = null,
        string? StatsDescription = null);
}
