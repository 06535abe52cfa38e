/*
 * Compile-time captions for the AI assistant and academy, each the brand's AI name plus a fixed
 * suffix.
 */
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Branding;

/// <summary>Captions built from the brand.</summary>
public static class BrandInfo
{
    public const string AiAssistantTitle = Brand.AiName + " Assistant";
    public const string AiAcademyTitle = Brand.AiName + " Academy";
}
