// Stand-in for the broker's other hosts, served here under their own paths: the update check (/updates) and
// the brand logo (/brand). The offered version, its mandatory flag and release notes are the Update settings;
// the "installers" are small generated scripts whose size and SHA-256 the manifest computes from their bytes.
using System.Security.Cryptography;
using System.Text;

namespace TradingServer;

public sealed class UpdateSettings
{
    public string Version { get; set; } = "1.0.0";
    public bool Mandatory { get; set; }
    public string ReleaseNotesPeriodText { get; set; } = "";
    public List<ReleaseNote> ReleaseNotes { get; set; } = [];
}

public sealed record ReleaseNote(string Category, string Text, string? Detail = null);

public static class Hosts
{
    private static readonly string[] Platforms = ["linux-x64", "win-x64", "osx-x64", "osx-arm64"];

    public static void Map(WebApplication app)
    {
        UpdateSettings Settings() => app.Configuration.GetSection("Update").Get<UpdateSettings>() ?? new();

        app.MapGet("/updates/manifest", (HttpRequest req) =>
        {
            var s = Settings();
            return Results.Json(new
            {
                s.Version,
                s.Mandatory,
                s.ReleaseNotesPeriodText,
                s.ReleaseNotes,
                Platforms = Platforms.ToDictionary(p => p, p =>
                {
                    var bytes = Installer(s.Version, p);
                    return new
                    {
                        Url = $"{req.Scheme}://{req.Host}{req.PathBase}/updates/download/{p}",
                        FileSize = bytes.Length,
                        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
                    };
                })
            });
        });
        app.MapGet("/updates/download/{platform}", (string platform) => Platforms.Contains(platform)
            ? Results.File(Installer(Settings().Version, platform), "application/octet-stream", $"garvaria-{platform}.sh")
            : Results.NotFound());

        var logo = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "logo.png"));
        app.MapGet("/brand/logo.png", () => Results.File(logo, "image/png"));
    }

    /// <summary>The stand-in installer: a script naming the version and platform that only prints a line.</summary>
    private static byte[] Installer(string version, string platform) => Encoding.UTF8.GetBytes(
        $"#!/bin/sh\n# Stand-in installer from the stand-in for the broker's update host; installs nothing.\n" +
        $"echo \"GARVARIA {version} ({platform}): stand-in installer, nothing to install.\"\n");
}
