using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using StashLens.Services;

namespace StashLens;

/// <summary>
/// Screen captures for reading the game: the monitor is taken without this app's own windows
/// (price card, panel, overlays, main window), which stay on screen but are left out of the
/// image.
/// </summary>
internal static class ItemCapture
{
    const uint WdaExcludeFromCapture = 0x11;
    delegate bool EnumWindowsProc(nint window, nint parameter);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll")] static extern bool GetWindowDisplayAffinity(nint window, out uint affinity);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] static extern bool IsIconic(nint window);
    [DllImport("dwmapi.dll")] static extern int DwmFlush();

    /// <summary>The monitor of the foreground window, as ItemCapture.WindowMonitor takes it.</summary>
    internal static ScreenCapture ForegroundMonitor() => WindowMonitor(Native.GetForegroundWindow());

    /// <summary>The monitor containing <paramref name="window"/>, without this app's windows.
    /// Must run on the UI thread, which owns them.</summary>
    internal static ScreenCapture WindowMonitor(nint window)
    {
        using (ExcludeWindows(Application.Current.Windows.Cast<Window>()))
            return Capture.WindowMonitor(window);
    }

    /// <summary>
    /// Leaves the windows out of screen captures until the result is disposed, without hiding,
    /// moving or minimizing them. Each window's previous display affinity is put back on dispose.
    /// Windows without a handle yet are skipped.
    /// </summary>
    internal static IDisposable ExcludeWindows(IEnumerable<Window> windows)
    {
        var previous = new List<(nint Window, uint Affinity)>();
        foreach (var handle in windows.Select(w => new WindowInteropHelper(w).Handle).Where(h => h != 0))
            if (GetWindowDisplayAffinity(handle, out var affinity) && SetWindowDisplayAffinity(handle, WdaExcludeFromCapture))
                previous.Add((handle, affinity));
        // The change shows in the next composed frame; waiting for it keeps the windows out of a
        // capture taken straight after.
        if (previous.Count > 0) DwmFlush();
        return new Restore(previous);
    }

    /// <summary>The topmost visible, non-minimized game window, or 0 when the game shows none.</summary>
    internal static nint FindVisibleTarkovWindow()
    {
        nint found = 0;
        // EnumWindows walks top-level windows in z-order; returning false stops at the first match.
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window) || IsIconic(window) || !ItemClickListener.IsTarkovWindow(window)) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    sealed class Restore(List<(nint Window, uint Affinity)> previous) : IDisposable
    {
        public void Dispose()
        {
            foreach (var (window, affinity) in previous) SetWindowDisplayAffinity(window, affinity);
            previous.Clear();
        }
    }
}
