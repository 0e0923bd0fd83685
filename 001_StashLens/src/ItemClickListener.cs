using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using StashLens.Services;
using Point = System.Drawing.Point;

namespace StashLens;

/// <summary>
/// Passive global mouse hook behind click and shift+click item lookup. It only observes left
/// clicks and always passes them on; it never blocks or sends input.
/// </summary>
internal sealed class ItemClickListener : IDisposable
{
    readonly Dispatcher _dispatcher;
    readonly Action<Point, nint, bool> _clicked;
    // Held in a field so the garbage collector cannot free the delegate Windows calls.
    readonly Native.LowLevelMouseProc _proc;
    nint _hook;

    internal bool Installed => _hook != 0;

    /// <summary>Installs the hook on the calling thread, which must run a message loop (the UI
    /// thread). <paramref name="clicked"/> gets the screen point, the foreground window at the
    /// click and whether Shift was held.</summary>
    internal ItemClickListener(Dispatcher dispatcher, Action<Point, nint, bool> clicked)
    {
        _dispatcher = dispatcher;
        _clicked = clicked;
        _proc = OnMouse;
        _hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _proc, Native.GetModuleHandle(null), 0);
        if (_hook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>False while the game hides the cursor (in raid), true in menus and the stash.</summary>
    internal static bool CursorVisible
    {
        get
        {
            var info = new Native.CursorInfo { Size = Marshal.SizeOf<Native.CursorInfo>() };
            return Native.GetCursorInfo(ref info) && (info.Flags & Native.CURSOR_SHOWING) != 0;
        }
    }

    /// <summary>True when the window belongs to the game's process; this app's own windows never
    /// count.</summary>
    internal static bool IsTarkovWindow(nint window)
    {
        if (window == 0 || Native.GetWindowThreadProcessId(window, out var id) == 0 || id == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById((int)id);
            return process.ProcessName.Equals("EscapeFromTarkov", StringComparison.OrdinalIgnoreCase);
        }
        // The process exited between the two calls.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message == Native.WM_LBUTTONDOWN)
        {
            // MSLLHOOKSTRUCT starts with the screen point as two ints.
            var point = new Point(Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4));
            var window = Native.GetForegroundWindow();
            var shift = (Native.GetAsyncKeyState(Native.VK_SHIFT) & 0x8000) != 0;
            // Windows drops hooks that answer slowly, so the lookup runs after the hook returns.
            _dispatcher.BeginInvoke(() => _clicked(point, window, shift));
        }
        return Native.CallNextHookEx(_hook, code, message, data);
    }

    public void Dispose()
    {
        if (_hook != 0) Native.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
