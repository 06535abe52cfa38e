using Avalonia.Controls;

namespace GARVARIA.Infrastructure.Services;

/// <summary>Builds SVG icon controls: from the app's icon assets by name, or from SVG markup.</summary>
public static class SvgIconProvider
{
    /// <summary>
    /// Base of relative SVG references. Svg is built with a base URI rather than a service provider:
    /// with Avalonia.Svg.Skia 11.2 a provider that has no IUriContext (SvgIconServiceProvider) throws.
    /// </summary>
    private static readonly Uri BaseUri = new("avares://GARVARIA.UI/");

    /// <summary>The icon avares://GARVARIA.UI/Assets/Icons/{name}.svg at the given size.</summary>
    public static Control CreateIcon(string name, double width, double height)
        => new Avalonia.Svg.Skia.Svg(BaseUri)
        {
            Path = $"avares://GARVARIA.UI/Assets/Icons/{name}.svg",
            Width = width,
            Height = height
        };

    /// <summary>An icon drawn from SVG markup, size × size.</summary>
    public static Control CreateIcon(string svgContent, double size)
        => new Avalonia.Svg.Skia.Svg(BaseUri)
        {
            Source = svgContent,
            Width = size,
            Height = size
        };
}
