/*
 * Holds Win32 constants, P/Invoke declarations and small helpers for global hotkeys, a low-level
 * mouse hook, cursor and DPI queries, and window style changes. The style helpers choose the
 * 32-bit or pointer-sized user32 entry point by process bitness. KeyCode turns a hotkey setting
 * string into the virtual-key code that RegisterHotKey takes.
 */
using System.Runtime.InteropServices;
using System.Windows;
namespace StashLens.Services;
internal static class Native
{
    /// <summary>
    /// WM_HOTKEY carries the id that was passed to RegisterHotKey, so HOTKEY_ID is how a handler
    /// tells this app's hotkey apart.
    /// </summary>
    public const int WM_HOTKEY = 0x0312, WM_SYSCOMMAND = 0x0112;
    /// <summary>
    /// Passed as the insert-after handle to SetWindowPos to put a window above all non-topmost
    /// windows.
    /// </summary>
    public static readonly nint HWND_TOPMOST = new(-1);
    public const int SC_MAXIMIZE = 0xF030, HOTKEY_ID = 0x51A5;
    /// <summary>
    /// MOD_NOREPEAT stops repeated WM_HOTKEY messages while the key is held down.
    /// </summary>
    public const int MOD_NOREPEAT = 0x4000, GWL_EXSTYLE = -20;
    /// <summary>
    /// Together with WS_EX_LAYERED, this style lets mouse input fall through a window to whatever
    /// is beneath it.
    /// </summary>
    public const long WS_EX_TRANSPARENT = 0x20L;
    public const long WS_EX_LAYERED = 0x00080000L;
    public const long WS_EX_NOACTIVATE = 0x08000000L;
    public const long WS_EX_TOOLWINDOW = 0x00000080L;
    public const int WM_NCHITTEST = 0x84;
    /// <summary>
    /// Returning this from WM_NCHITTEST sends the hit to the window underneath.
    /// </summary>
    public const int HTTRANSPARENT = -1;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010,SWP_SHOWWINDOW = 0x0040;
    [DllImport("user32.dll", SetLastError=true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll", SetLastError=true)] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    /// <summary>
    /// Low-level mouse hook: WH_MOUSE_LL delivers every mouse event on the installing thread,
    /// whose message loop must keep running.
    /// </summary>
    public const int WH_MOUSE_LL = 14, WM_LBUTTONDOWN = 0x0201, VK_SHIFT = 0x10, CURSOR_SHOWING = 1;
    /// <summary>
    /// The native side keeps only a function pointer, so callers must hold a reference to the
    /// delegate for as long as the hook is installed.
    /// </summary>
    public delegate nint LowLevelMouseProc(int code, nint message, nint data);
    [DllImport("user32.dll", SetLastError=true)] public static extern nint SetWindowsHookEx(int hook, LowLevelMouseProc proc, nint module, uint thread);
    [DllImport("user32.dll", SetLastError=true)] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    /// <summary>
    /// The key is currently down when the high bit of the result is set, which makes the short
    /// negative.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    /// <summary>
    /// Size must be set to the struct size before GetCursorInfo is called, and Flags is tested
    /// against CURSOR_SHOWING.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct CursorInfo { public int Size, Flags; public nint Cursor; public int X, Y; }
    [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", SetLastError=true)] public static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int cx,int cy,uint flags);
    [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW", SetLastError=true)] private static extern nint GetWindowLongPtr64(nint hwnd,int idx);    [DllImport("user32.dll", EntryPoint="GetWindowLongW", SetLastError=true)] private static extern int GetWindowLong32(nint hwnd,int idx);
    [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW", SetLastError=true)] private static extern nint SetWindowLongPtr64(nint hwnd,int idx,nint value); [DllImport("user32.dll", EntryPoint="SetWindowLongW", SetLastError=true)] private static extern int SetWindowLong32(nint hwnd,int idx,int value);
    /// <summary>
    /// On 64-bit processes the pointer-sized entry point is used; otherwise the 32-bit result is
    /// widened into an nint.
    /// </summary>
    public static nint GetExtendedStyle(nint hwnd) => IntPtr.Size==8 ? GetWindowLongPtr64(hwnd,GWL_EXSTYLE) : new nint(GetWindowLong32(hwnd,GWL_EXSTYLE));
    public static void SetExtendedStyle(nint hwnd,nint style) { if (IntPtr.Size==8) SetWindowLongPtr64(hwnd,GWL_EXSTYLE,style); else SetWindowLong32(hwnd,GWL_EXSTYLE,style.ToInt32()); }
    private const int GWL_STYLE = -16, WS_MAXIMIZEBOX = 0x10000;
    private const uint SWP_FRAMECHANGED = 0x0020;
    public static void DisableMaximize(nint window) { var style=GetWindowLong32(window,GWL_STYLE)&~WS_MAXIMIZEBOX; SetWindowLong32(window,GWL_STYLE,style);
        // SWP_FRAMECHANGED makes Windows apply the changed style to the frame without moving,
        // resizing or activating the window.
        SetWindowPos(window,0,0,0,0,0,SWP_NOSIZE|SWP_NOMOVE|SWP_NOZORDER|SWP_NOACTIVATE|SWP_FRAMECHANGED); }
    /// <summary>
    /// F6 to F12, "1" and "2" map to their virtual-key codes; null and any other string fall back
    /// to the same code as "F10".
    /// </summary>
    public static uint KeyCode(string? hotkey) => hotkey switch {"F6"=>0x75,"F7"=>0x76,"F8"=>0x77,"F9"=>0x78,"F10"=>0x79,"F11"=>0x7A,"F12"=>0x7B,"1"=>0x31,"2"=>0x32,_=>0x79};
}
