using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

public partial class App : Application
{
    public App()
    {
        // A recoverable failure is marked handled and the app exits with code 1. A fatal one is
        // left unhandled, so the process still goes down after it is logged.
        DispatcherUnhandledException += (_, args) =>
        {
            ReportFailure("Unhandled UI failure", args.Exception);
            if (IsRecoverable(args.Exception))
            {
                args.Handled = true;
                Shutdown(1);
            }
        };
        // Only writes the log with no dialog, and bypasses the once-only guard in ReportFailure.
        // It may overwrite an earlier report.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception failure)
            {
                WriteFailure("Unhandled process failure", failure);
            }
        };
    }
    internal static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StashLens");
    internal static string ErrorLogPath => Path.Combine(DataFolder, "last-error.txt");
    internal bool IsStartupCheck { get; private set; }
    string _uiEvidenceDirectory;
    int _fatalReported;

    protected override void OnStartup(StartupEventArgs e)
    {
        // "--ui-check" needs a directory after it; given as the last argument it is ignored. A UI
        // check also implies a startup check.
        int evidenceIndex = Array.IndexOf(e.Args, "--ui-check");
        if (evidenceIndex >= 0 && evidenceIndex + 1 < e.Args.Length)
        {
            _uiEvidenceDirectory = Path.GetFullPath(e.Args[evidenceIndex + 1]);
        }
        IsStartupCheck = e.Args.Contains("--startup-check", StringComparer.Ordinal) ||
                         _uiEvidenceDirectory != null;
        WriteStatus("Starting");
        try
        {
            base.OnStartup(e);
            // Startup checks never hand over to an update. When TryRunActive returns true, the app
            // exits without opening a window.
            if (!IsStartupCheck &&
                AppUpdates.TryRunActive(DataFolder, AppBranding.BuildVersion))
            {
                Shutdown();
                return;
            }
            StartWindow();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportFailure("Application startup", ex);
            Shutdown(1);
        }
    }

    /// <summary>
    /// A separate, non-inlined method makes load failures of MainWindow's dependencies throw at
    /// this call, inside the caller's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void StartWindow()
    {
        var window = new MainWindow();
        MainWindow = window;
        window.Loaded += (_, _) =>
        {
            // Runs at idle priority after Loaded, so the window has rendered before checks start.
            // Failures inside this async lambda must be caught here.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
            {
                try
                {
                    if (IsStartupCheck)
                    {
                        CheckNativeDependencies();
                    }
                    if (_uiEvidenceDirectory != null)
                    {
                        await window.RunUiChecksAsync(_uiEvidenceDirectory);
                    }
                    WriteStatus(IsStartupCheck
                        ? "Startup check passed: WPF window, offline model, native image decoder and OCR loaded"
                        : "Ready");
                    if (IsStartupCheck)
                    {
                        window.Close();
                        Shutdown();
                    }
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    ReportFailure("Native startup check", ex);
                    Shutdown(1);
                }
            }));
        };
        window.Show();
    }

    /// <summary>
    /// Not inlined, so missing native or managed libraries fail at the call, inside the try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void CheckNativeDependencies()
    {
        // Uses the first "*-base.webp" reference image as a probe. First throws if none exist,
        // which fails the check.
        byte[] probe = File.ReadAllBytes(Directory.EnumerateFiles(
            Path.Combine(AssetBundle.Resolve(
                Path.Combine(AppContext.BaseDirectory, "Assets"),
                Path.Combine(DataFolder, "asset-cache")),
                "AmmoLibrary", "images"), "*-base.webp").First());
        AlphaImage image = ReferenceImageDecoder.DecodeAlpha(probe);
        if (image.Width != 64 || image.Height != 64) throw new InvalidDataException("Bundled native image decoding failed");
        // Constructing the reader loads the OCR engine; it is disposed right away.
        using var ocr = new TesseractLabelReader(null, false, 0.68f, null);
        if (string.IsNullOrEmpty(OpenCvSharp.Cv2.GetVersionString())) throw new InvalidDataException("RatEye OpenCV initialization failed");
    }

    void ReportFailure(string operation, Exception error)
    {
        // Only the first failure shows a dialog and writes status; later ones return here.
        if (Interlocked.Exchange(ref _fatalReported, 1) != 0) return;
        WriteFailure(operation, error);
        WriteStatus("Failed: " + error.GetType().Name);
        // Startup checks report through the status and log files only, never a blocking dialog.
        if (IsStartupCheck) return;
        try
        {
            string message = AppBranding.DisplayName + " could not continue.\n\n" +
                             error.GetBaseException().Message +
                             "\n\nDetails: " + ErrorLogPath +
                             "\n\nUse Start-StashScanner.cmd to collect diagnostics for a blocked publisher or DLL.";
            Window window = MainWindow;
            // Owns the dialog only when the main window is loaded; otherwise the box is shown
            // without an owner.
            if (window?.IsLoaded == true)
            {
                MessageBox.Show(window,
                    message,
                    AppBranding.DisplayName + " startup/runtime error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(message,
                    AppBranding.DisplayName + " startup/runtime error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
    }
    static void WriteFailure(string operation, Exception error)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            string details = error.ToString();
            // Caps the details at 65,536 characters, not bytes.
            if (details.Length > 64 * 1024)
            {
                details = details[..(64 * 1024)] + "\n[truncated]";
            }
            // Overwrites the file, so only the latest failure is kept.
            File.WriteAllText(ErrorLogPath,
                "UTC: " + DateTimeOffset.UtcNow.ToString("O") + "\nVersion: " + AppBranding.InformationalVersion + "\n" +
                "Operation: " + operation + "\nRuntime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription +
                "\nOS: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription + "\n" +
                "Application folder: " + AppContext.BaseDirectory + "\nWorking directory: " + Environment.CurrentDirectory + "\n\n" +
                details + "\n");
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
    }

    static void WriteStatus(string status)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "last-startup.txt"),
                "UTC: " + DateTimeOffset.UtcNow.ToString("O") + "\n" + status + "\n");
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
    }
    /// <summary>
    /// Fatal if any nested inner or aggregated exception is fatal. A TargetInvocationException
    /// wrapping OutOfMemoryException returns false, so the catch filters let it through.
    /// </summary>
    static bool IsRecoverable(Exception error) =>
        error is not (OutOfMemoryException or StackOverflowException or AccessViolationException) &&
        (error is not AggregateException aggregate || aggregate.InnerExceptions.All(IsRecoverable)) &&
        (error.InnerException == null || IsRecoverable(error.InnerException));
}
