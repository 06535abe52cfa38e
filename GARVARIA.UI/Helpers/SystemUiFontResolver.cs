using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Media;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Resolves the platform's default UI font — what GTK (Linux), Cocoa
/// (macOS) and Win32 (Windows) use for application chrome — and exposes it
/// as an Avalonia <see cref="FontFamily"/> via
/// <see cref="Current"/> / <see cref="CurrentName"/>.
/// </summary>
internal static class SystemUiFontResolver
{
    /// <summary>
    /// Lazy defaults to thread-safe initialization, so ResolveCore runs at most once even with
    /// concurrent first reads.
    /// </summary>
    private static readonly Lazy<FontFamily> CachedFamily = new(ResolveCore);

    /// <summary>The platform UI font. Resolved once on first access.</summary>
    public static FontFamily Current => CachedFamily.Value;

    /// <summary>Convenience: <see cref="Current"/>.<c>Name</c>.</summary>
    public static string CurrentName => Current.Name;

    private static FontFamily ResolveCore()
    {
        string[] preferredNames;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // SF Pro Text/Display ship with macOS and are used internally; the
            // ".AppleSystemUIFont" name is the canonical system-UI alias on
            // recent macOS releases. Fallback chain: Helvetica Neue (older
            // macOS) then Helvetica.
            preferredNames = new[]
            {
                "SF Pro Text", "SF Pro Display", ".AppleSystemUIFont",
                "Helvetica Neue", "Helvetica"
            };
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            preferredNames = new[]
            {
                "Segoe UI Variable Text", "Segoe UI", "Arial"
            };
        }
        else
        {
            // Most Linux desktops default to "Sans" at the GTK theme level;
            // the most widely-installed family is Noto Sans, with Ubuntu /
            // Cantarell as common Canonical/GNOME defaults and DejaVu Sans
            // as the always-installed fallback.
            preferredNames = new[]
            {
                "Noto Sans", "Ubuntu", "Cantarell", "DejaVu Sans", "Liberation Sans"
            };
        }

        try
        {
            var available = FontManager.Current.SystemFonts.ToArray();
            foreach (var preferredName in preferredNames)
            {
                // Names are matched case-insensitively and in preference order, so the first
                // installed name in the list wins over later ones.
                var match = available.FirstOrDefault(
                    font => string.Equals(font.Name, preferredName, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;
            }

            // No preferred match — use the first installed system font.
            if (available.Length > 0) return available[0];
        }
        catch (Exception)
        {
            // Avalonia didn't return a font list; fall through to the
            // hard-coded preferred name below.
        }

        // When the font list fails or is empty, the top preferred name is returned even though it
        // may not be installed, leaving Avalonia's own font fallback to deal with it.
        return new FontFamily(preferredNames[0]);
    }
}
