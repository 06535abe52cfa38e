using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services;

/// <summary>
/// Owns the Platform branding — the Platform Icon is fetched from
/// <see cref="BrandLinks.DesktopLogoPlatform"/> at runtime
/// and applied to all windows' icons and to the "LogoImage" application resource.
/// 
/// Also tracks newly-registered windows so they inherit the branding icon.
/// </summary>
public static class BrandIconService
{
    /// <summary>
    /// 0/1 flag used with Interlocked so setup runs once even if Initialize is called from several
    /// threads.
    /// </summary>
    private static int _initialized;

    /// <summary>Shared in-memory copy of the latest branding; null until first fetch.</summary>
    public static Bitmap? Bitmap { get; private set; }

    /// <summary>Shared window icon (built from the same bytes as <see cref="Bitmap"/>).</summary>
    public static WindowIcon? Icon { get; private set; }

    /// <summary>Fired once new bitmap bytes are committed.</summary>
    public static event Action? Updated;

    /// <summary>
    /// Hooks window creation and starts the logo download in the background; later calls do
    /// nothing.
    /// </summary>
    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
            return;

        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.Windows is System.Collections.Specialized.INotifyCollectionChanged obs)
        {
            // Windows opened after the logo has loaded get the icon here; those open before it get
            // it in ApplyToAllWindows.
            obs.CollectionChanged += OnWindowsChanged;
        }

        _ = LoadAsync();
    }

    /// <summary>
    /// Limits the bitmap's pixel dimensions to 2× the display size.
    /// Larger sources are downsampled with high-quality interpolation;
    /// smaller ones are returned unchanged.
    /// </summary>
    public static Bitmap ScaleForDisplay(Bitmap source, double displaySize)
    {
        try
        {
            // Target is twice the display size for high-DPI screens: 32 px display gives 64 px, so
            // 256×128 becomes 64×32.
            int target = (int)Math.Ceiling(displaySize * 2.0);
            int w = source.PixelSize.Width;
            int h = source.PixelSize.Height;
            if (w <= 0 || h <= 0) return source;
            if (Math.Max(w, h) <= target) return source; // already at or below target — no downscale needed

            double scale = (double)target / Math.Max(w, h);
            // Each side is kept at least 1 px so very thin images still produce a valid bitmap.
            var size = new PixelSize(Math.Max(1, (int)Math.Round(w * scale)),
                                     Math.Max(1, (int)Math.Round(h * scale)));
            return source.CreateScaledBitmap(size, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception)
        {
            return source;
        }
    }

    private static async Task LoadAsync()
    {
        string? url = BrandLinks.DesktopLogoPlatform;
        if (string.IsNullOrWhiteSpace(url))
            return;

        // Null means the download failed; the shipped fallback logo stays in place.
        byte[]? bytes = await BrandImageDownloader.GetBytesAsync(url);
        if (bytes is null) return;

        try
        {
            Bitmap bmp;
            WindowIcon icon;
            // Two streams are used because Bitmap and WindowIcon each read their own stream from
            // the start.
            using (var msBmp = new MemoryStream(bytes, writable: false))
            {
                bmp = new Bitmap(msBmp);
                using (var msIcon = new MemoryStream(bytes, writable: false))
                {
                    icon = new WindowIcon(msIcon);
                    // Properties, window icons and resources change only on the UI thread, in this
                    // order, so Updated handlers see the new values.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Bitmap = bmp;
                        Icon   = icon;
                        ApplyToAllWindows();
                        ApplyToResources();
                        Updated?.Invoke();
                    });
                }
            }
        }
        catch (Exception)
        {
            // Invalid format — keep whatever the caller shipped as a fallback.
        }
    }

    private static void OnWindowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Before the first successful load there is no icon, so new windows keep their own.
        if (Icon is null || e.NewItems is null) return;
        foreach (var item in e.NewItems)
        {
            if (item is Window w)
                w.Icon = Icon;
        }
    }

    private static void ApplyToAllWindows()
    {
        if (Icon is null) return;
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime lifetime) return;
        foreach (var w in lifetime.Windows)
            w.Icon = Icon;
    }

    private static void ApplyToResources()
    {
        // Let any binding in any view or stylesheet consume the new logo without
        // having to re-bind or close+reopen their window.
        if (Bitmap is null) return;
        var app = Avalonia.Application.Current;
        if (app is null) return;
        // Replacing the resource entry updates dynamic-resource bindings in open windows.
        app.Resources["LogoImage"] = Bitmap;
    }
}
