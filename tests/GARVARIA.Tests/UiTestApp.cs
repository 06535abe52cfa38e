using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GARVARIA.Tests.TestAppBuilder))]

namespace GARVARIA.Tests;

/// <summary>Runs UI tests headless with the program's own App and resources.</summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<GARVARIA.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
