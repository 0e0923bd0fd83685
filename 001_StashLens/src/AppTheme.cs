using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace StashLens;

internal static class AppTheme
{
    internal static Brush Mist => (Brush)Application.Current.FindResource("Mist");
    internal static Brush Muted => (Brush)Application.Current.FindResource("Muted");

    internal static void Apply(Window window)
    {
        // Resource references stay live, so later changes to these resources apply.
        window.SetResourceReference(Control.FontFamilyProperty, "CondensedFont");
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackground");
        window.SetResourceReference(Control.ForegroundProperty, "Mist");
        window.FontSize = 17;
        window.Icon = AppBranding.LoadWindowIcon();
        window.SourceInitialized += (_, _) =>
        {
            AppBranding.UseDarkTitleBar(new WindowInteropHelper(window).Handle);
            Rect work = SystemParameters.WorkArea;
            // Keeps a 24 px margin inside the work area, but the minimum size wins. Work width
            // 1280, Width 1400, MinWidth 900 gives 1256.
            window.Width = Math.Max(window.MinWidth, Math.Min(window.Width, work.Width - 24));
            window.Height = Math.Max(window.MinHeight, Math.Min(window.Height, work.Height - 24));
        };
    }
}
