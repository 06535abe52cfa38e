using System.Runtime.InteropServices;

namespace GARVARIA.Application.Update;

public enum UpdateCheckOutcome
{
    UpdateAvailable,
    UpToDate,
    Failed
}

/// <summary>The update server's manifest: the version it offers, its notes and one download per platform.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string? ReleaseNotesPeriodText { get; set; }
    public List<ReleaseNoteItem> ReleaseNotes { get; set; } = new();
    public Dictionary<string, UpdatePlatformInfo> Platforms { get; set; } = new();

    /// <summary>The download for the platform this program runs on (e.g. linux-x64), or null.</summary>
    public UpdatePlatformInfo? CurrentPlatformInfo
        => Platforms.TryGetValue(RuntimeInformation.RuntimeIdentifier, out var exact) ? exact
            : Platforms.TryGetValue(PlatformKey, out var info) ? info : null;

    public string FileSizeFormatted
    {
        get
        {
            var size = CurrentPlatformInfo?.FileSize ?? 0;
            return size >= 1024 * 1024 ? $"{size / (1024d * 1024):F1} MB"
                : size >= 1024 ? $"{size / 1024d:F0} KB"
                : $"{size} B";
        }
    }

    private static string PlatformKey
    {
        get
        {
            var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
            return $"{os}-{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}";
        }
    }
}

public sealed class UpdatePlatformInfo
{
    public string Url { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class ReleaseNoteItem
{
    /// <summary>"feature", "fix" or "improvement".</summary>
    public string Category { get; set; } = "improvement";
    public string Text { get; set; } = string.Empty;
    public string? Detail { get; set; }

    public string CategoryLabel => Category switch
    {
        "feature" => "NEW",
        "fix" => "FIX",
        _ => "IMPROVED"
    };

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
}
