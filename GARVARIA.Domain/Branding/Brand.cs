namespace GARVARIA.Domain.Branding;

/// <summary>
/// The program's brand constants: its name, its folder under the user's application data, and the
/// texts that belong to the brand.
/// </summary>
public static class Brand
{
    public const string DisplayName = "GARVARIA";

    /// <summary>Folder under %APPDATA% (~/.config on Linux) that holds the saved accounts and settings.</summary>
    public const string AppDataFolder = "GARVARIA";

    /// <summary>Salt of the legacy credentials file; a build-time placeholder like the AI vault's pepper.</summary>
    public const string DataEntropySalt = "<DATA_ENTROPY_SALT>";

    /// <summary>Name the AI assistant goes by in its prompts and captions.</summary>
    public const string AiName = "GARVARIA AI";

    /// <summary>Branded risk disclosure; empty, so the text file beside the program or the view's fallback is shown.</summary>
    public const string RiskDisclosure = "";

    /// <summary>Branded EULA risk section; empty, so the text file beside the program or the view's fallback is shown.</summary>
    public const string EulaRiskDisclosure = "";
}

/// <summary>The brand's web addresses; each is a setting of the servers file (servers.json).</summary>
public static class BrandLinks
{
    /// <summary>The desktop logo image (PNG or ICO).</summary>
    public static string? DesktopLogoPlatform => GARVARIA.Infrastructure.Services.CompaniesRepository.Instance.DesktopLogoUrl;
}
