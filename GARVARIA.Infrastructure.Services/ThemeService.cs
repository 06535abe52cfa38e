using Avalonia.Styling;
using GARVARIA.Domain.Interface;

namespace GARVARIA.Infrastructure.Services;

/// <summary>The application's theme variant (dark or light), with a notice when it changes.</summary>
public sealed class ThemeService : IThemeService
{
    private static ThemeService? _instance;
    public static ThemeService Instance => _instance ??= new ThemeService();

    public event Action? ThemeChanged;

    private ThemeService()
    {
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged += (_, _) => ThemeChanged?.Invoke();
    }

    public bool IsDarkMode => Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
}
