using System.Text.Json;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// The trading servers the login offers (company name → base URL) and the program's other hosts (update manifest,
/// brand logo, the AI assistant's provider API when its settings name none), read from servers.json beside the program.
/// </summary>
public sealed class CompaniesRepository
{
    public const string FileName = "servers.json";
    private static CompaniesRepository? _instance;

    public static CompaniesRepository Instance => _instance ??= new CompaniesRepository();

    public List<CompanyServer> Companies { get; } = new();
    public string? UpdateManifestUrl { get; }
    public string? DesktopLogoUrl { get; }
    public string? AiBaseUrl { get; }

    private CompaniesRepository()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path)) return;
        var file = JsonSerializer.Deserialize<ServersFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        if (file == null) return;
        Companies.AddRange(file.Companies);
        UpdateManifestUrl = file.UpdateManifestUrl;
        DesktopLogoUrl = file.DesktopLogoUrl;
        AiBaseUrl = file.AiBaseUrl;
    }

    public List<string> GetCompanyNames() => Companies.Select(c => c.Name).ToList();

    public string? GetBaseUrlByCompanyName(string companyName)
        => Companies.FirstOrDefault(c => string.Equals(c.Name, companyName, StringComparison.OrdinalIgnoreCase))?.BaseUrl;

    private sealed class ServersFile
    {
        public List<CompanyServer> Companies { get; set; } = new();
        public string? UpdateManifestUrl { get; set; }
        public string? DesktopLogoUrl { get; set; }
        public string? AiBaseUrl { get; set; }
    }
}

public sealed class CompanyServer
{
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
}
