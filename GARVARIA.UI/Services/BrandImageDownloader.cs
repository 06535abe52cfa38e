using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace GARVARIA.UI.Services;

/// <summary>
/// Tiny shared HTTP + in-memory cache for the branding image bytes.
/// 
/// We keep the raw <c>byte[]</c> (not a <see cref="Bitmap"/>) in the cache
/// so that callers build a fresh Bitmap / WindowIcon from the shared bytes
/// on every Get.
/// </summary>
internal static class BrandImageDownloader
{
    /// <summary>
    /// One shared client for all downloads; a 10-second timeout ends in null, not an endless wait.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Stores the task, not the result, so concurrent callers for one URL share one request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<byte[]?>> _bytesCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the raw file bytes for <paramref name="url"/>, or null on any
    /// failure. The underlying fetch is deduplicated per URL — only the first
    /// caller pays the HTTP round trip; subsequent callers get the cached Task.
    /// </summary>
    public static Task<byte[]?> GetBytesAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Task.FromResult<byte[]?>(null);
        // A failed fetch is cached as null too, so the URL is not retried during this process.
        return _bytesCache.GetOrAdd(url, FetchOnceAsync);
    }

    /// <summary>
    /// Returns a freshly-constructed <see cref="Bitmap"/> backed by the
    /// shared, memoised byte payload. Each caller owns its own Bitmap
    /// instance.
    /// </summary>
    public static async Task<Bitmap?> GetBitmapAsync(string url)
    {
        byte[]? bytes = await GetBytesAsync(url);
        if (bytes is null) return null;
        try
        {
            using var ms = new MemoryStream(bytes, writable: false);
            // Each call decodes its own Bitmap from the shared bytes, so one caller disposing its
            // copy does not affect another's.
            return new Bitmap(ms);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<byte[]?> FetchOnceAsync(string url)
    {
        try
        {
            using var resp = await _http.GetAsync(url);
            // Non-success status codes throw here and end up as null.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
