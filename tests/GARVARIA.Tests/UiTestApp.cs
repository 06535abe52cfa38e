using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;

[assembly: AvaloniaTestApplication(typeof(GARVARIA.Tests.UiTestApp))]
// One Avalonia application and dispatcher for the whole test assembly: with per-test isolation the dispatcher is
// reset before each test, and a background post of the program (the trade panel's footer timer, tick and socket
// handlers) in that moment takes the UI thread, so the next test fails at once in Dispatcher.PushFrame.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The client and the program work through process-wide singletons: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARVARIA.Tests;

/// <summary>The program's own App and resources on Avalonia's headless platform.</summary>
public static class UiTestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<GARVARIA.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Base of the UI tests: the program pointed at the in-process stand-in (its servers file rewritten for the
/// stand-in's port, its data folder a fresh temporary one); the windows it opens are tracked.
/// </summary>
public abstract class UiTestBase(StandInServerFixture server) : IAsyncLifetime
{
    protected readonly StandInServerFixture Server = server;
    protected const string Company = "Stand-in Broker";
    private static bool _configured;

    /// <summary>The windows opened so far and not closed.</summary>
    protected static readonly List<Avalonia.Controls.Window> OpenWindows = new();

    public Task InitializeAsync()
    {
        if (!_configured)
        {
            _configured = true;
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, CompaniesRepository.FileName),
                $$"""{"Companies":[{"Name":"{{Company}}","BaseUrl":"{{Server.BaseUrl}}"}],"UpdateManifestUrl":"{{Server.BaseUrl}}/updates/manifest","DesktopLogoUrl":"{{Server.BaseUrl}}/brand/logo.png","AiBaseUrl":"{{Server.BaseUrl}}"}""");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("garvaria-ui").FullName);
            Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<Avalonia.Controls.Window>((w, _) => OpenWindows.Add(w));
            Avalonia.Controls.Window.WindowClosedEvent.AddClassHandler<Avalonia.Controls.Window>((w, _) => OpenWindows.Remove(w));
        }
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        foreach (var window in OpenWindows.ToList())
        {
            if (window is GARVARIA.UI.Views.MainWindow) window.Hide();
            else window.Close();
        }
        var client = BriveTraClientService.Instance.Client;
        if (client is { IsAuthenticated: true })
        {
            await client.Trading.CloseAllMarketOrdersBatchAsync(client.Session.AccountId!.Value);
            await BriveTraClientService.Instance.LogoutAsync();
        }
    }

    /// <summary>Runs the dispatcher until the condition holds.</summary>
    protected static async Task Until(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs) Assert.Fail($"Timed out waiting for {what}");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
