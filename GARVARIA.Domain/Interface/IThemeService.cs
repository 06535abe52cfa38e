namespace GARVARIA.Domain.Interface;

/// <summary>The program's light/dark mode, with a notice when it changes.</summary>
public interface IThemeService
{
    bool IsDarkMode { get; }
    event Action? ThemeChanged;
}
