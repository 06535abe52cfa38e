/*
 * Markup extension that, for every use, loads the named SVG from the assembly's Assets/Icons
 * resources and returns a new square Image whose width and height both equal Size, 16 by default.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Svg.Skia;

namespace GARVARIA.UI.MarkupExtensions;

/// <summary>
/// {markup:SvgIcon name, Size=16}: an image of Assets/Icons/&lt;name&gt;.svg at the given size.
/// </summary>
public sealed class SvgIconExtension : MarkupExtension
{
    public SvgIconExtension(string name) => Name = name;

    public string Name { get; set; }
    public double Size { get; set; } = 16;

    public override object ProvideValue(IServiceProvider? serviceProvider)
    {
        var source = SvgSource.Load($"avares://GARVARIA.UI/Assets/Icons/{Name}.svg", null);
        return new Image { Width = Size, Height = Size, Source = new SvgImage { Source = source } };
    }
}
