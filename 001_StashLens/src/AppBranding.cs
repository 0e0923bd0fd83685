using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StashLens;

internal static class AppBranding
{
    public static string DisplayName { get; } = typeof(AppBranding).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "StashScanner";
    /// <summary>
    /// Falls back to the assembly version (three parts), then "0.0.0".
    /// </summary>
    public static string InformationalVersion { get; } = typeof(AppBranding).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? typeof(AppBranding).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// "1.4.0-beta.2+abc" gives BuildVersion "1.4.0-beta.2" and DisplayVersion "1.4.0".
    /// </summary>
    public static string BuildVersion { get; } = InformationalVersion.Split('+')[0];
    public static string DisplayVersion { get; } = BuildVersion.Split('-')[0];
    public static string VersionLabel => "v" + DisplayVersion;
    public static string WindowTitle => DisplayName + " " + VersionLabel + " Beta";
    public static string HttpUserAgent => DisplayName + "/" + BuildVersion;
    public static Uri WebsiteBannerUrl { get; } = new("http://companion.example");
    public static Uri PatreonUrl { get; } = new("https://patreon.companion.example/");
    public static Uri BuyMeACoffeeUrl { get; } = new("https://buymeacoffee.com/example-creator");
    public static Uri DiscordInviteUrl { get; } = new("https://discord.gg/INVITE_CODE");
    /// <summary>
    /// Takes the invite code from the URL path, slashes trimmed.
    /// </summary>
    public static string DiscordDesktopInvite => "discord://-/invite/" + DiscordInviteUrl.AbsolutePath.Trim('/');
    public static string ShareInvitation => "Try " + DisplayName + ", a free Tarkov companion for checking item prices, comparing ammo and tracking trader restocks.\nhttps://companion.example/";

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static void UseDarkTitleBar(nint window)
    {
        // High-contrast mode keeps the system title bar.
        if (SystemParameters.HighContrast)
        {
            return;
        }
        int enabled = 1;
        // A negative HRESULT means attribute 20 was rejected, so attribute 19 is tried instead.
        if (DwmSetWindowAttribute(window, 20, ref enabled, sizeof(int)) < 0)
        {
            DwmSetWindowAttribute(window, 19, ref enabled, sizeof(int));
        }
    }
    public static ImageSource LoadLogo()
    {
        return LoadImage("app-logo.png");
    }
    public static ImageSource LoadWindowIcon()
    {
        // Falls back to the logo; the result is null if both files fail.
        return LoadImage("app.ico") ?? LoadLogo();
    }
    static ImageSource LoadImage(string fileName)
    {
        try
        {
            using FileStream file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream now, which is required because the using disposes it
            // on return. Freeze makes the image usable from any thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = file;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (IsAssetFailure(ex))
        {
            return null;
        }
    }
    public static Icon LoadTrayIcon()
    {
        try
        {
            using FileStream file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
            using Icon icon = new(file);
            // The clone outlives the disposed stream and icon, so the caller owns and disposes it.
            return (Icon)icon.Clone();
        }
        catch (Exception ex) when (IsAssetFailure(ex))
        {
            // A clone is returned even on fallback, so callers can always dispose the result.
            return (Icon)SystemIcons.Information.Clone();
        }
    }
    /// <summary>
    /// Only these count as a missing or unreadable asset; anything else propagates.
    /// </summary>
    static bool IsAssetFailure(Exception ex) =>
        ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException
            or FormatException
            or ExternalException;
}
