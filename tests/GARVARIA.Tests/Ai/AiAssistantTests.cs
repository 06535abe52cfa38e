using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.Tests.Ai;

/// <summary>The AI assistant panel, its settings and the academy window, asking the in-process stand-in.</summary>
[Collection("Singletons")]
public sealed class AiAssistantTests(StandInServerFixture server) : UiTestBase(server)
{
    /// <summary>What a click on a command button does.</summary>
    private static void Click(Button button) => button.Command!.Execute(button.CommandParameter);

    /// <summary>
    /// Only effectively visible TextBlocks count, so text in hidden or collapsed parts of the tree
    /// never satisfies an assertion.
    /// </summary>
    private static List<string?> Texts(Control root)
        => root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    /// <summary>The provider pointed at the stand-in (or another base URL) and a token in the vault.</summary>
    private static void Configure(string baseUrl, AiProvider provider = AiProvider.Anthropic)
    {
        // Auto-analysis is turned off so the panel's message list holds only what a test sends
        // itself.
        new AiSettings { Provider = provider, CustomProxyBaseUrl = baseUrl, AutoAnalyzeOnOpen = false }.Save();
        AiTokenVault.Save("sk-test-token");
    }

    /// <summary>The assistant panel of the main window, opened as the toolbar button opens it.</summary>
    private static async Task<(AiChatPanel Panel, AiChatViewModel Vm)> OpenPanelAsync()
    {
        // Single throws unless the main window holds exactly one assistant panel.
        var panel = App.ShowMainWindow().GetVisualDescendants().OfType<AiChatPanel>().Single();
        // The charts toolbar's assistant button.
        if (!panel.IsVisible) App.Services!.GetRequiredService<ChartViewModel>().RunToolbarItemCommand.Execute("AiAssistant");
        // The toolbar command may show the panel after this call returns, so the test polls until
        // it is effectively visible.
        await Until(() => panel.IsEffectivelyVisible, "the assistant panel");
        var vm = (AiChatViewModel)panel.DataContext!;
        // Chat state outlives a test on these shared singletons, so clearing it lets message
        // counts start from zero.
        vm.ClearCommand.Execute(null);
        return (panel, vm);
    }

    private async Task LoginAsync()
        => await new LoginViewModel { Server = Company, Login = "demo", Password = "demo123" }.LoginCommand.ExecuteAsync(null);

    [AvaloniaFact]
    public async Task Analyze_OnTheActiveChart_SendsItsSnapshot_ReplyNamesSymbolAndLastClose()
    {
        Configure(Server.BaseUrl);
        await LoginAsync();
        var main = App.ShowMainWindow();
        // Opening a chart before the MDI host has children would leave no active window to find.
        await Until(() => main.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault() is { Children.Count: > 0 }, "the MDI host");
        // Market Watch's double-click on EURUSD opens its chart.
        var id = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbolByName("EURUSD")!.Id;
        ((MainViewModel)main.MainView.DataContext!).SymbolsViewModel.RaiseSymbolDoubleClicked(new MarketSymbol { Symbol = "EURUSD", SymbolId = id });
        // The wait lasts until candles are loaded, so the analysis has a last close to report.
        await Until(() => MdiChartService.Instance.GetActiveWindow()?.Content is StockChartView { ViewModel: { Symbol: "EURUSD", Candles.Count: > 0 } }, "the EURUSD chart");
        var chart = ((StockChartView)MdiChartService.Instance.GetActiveWindow()!.Content!).ViewModel!;
        var (panel, vm) = await OpenPanelAsync();
        // The label joins the symbol and the timeframe.
        Assert.Equal("EURUSD · H1", vm.ChartLabel);

        vm.AnalyzeCommand.Execute(null);
        // Two messages means the question plus the reply. An error also ends the wait, and the
        // next assertion then shows the error text.
        await Until(() => vm.Messages.Count == 2 || vm.HasError, "the reply");

        Assert.Null(vm.ErrorMessage);
        // The close is formatted to five decimals with the invariant culture, so 1.08 becomes
        // "1.08000" and matches the reply text.
        var lastClose = chart.Candles[^1].Close.ToString("F5", CultureInfo.InvariantCulture);
        // The reply is picked as the last visible text that mentions candles.
        var reply = Texts(panel).Last(t => t != null && t.Contains("candles"));
        Assert.StartsWith("EURUSD · H1: ", reply);
        Assert.Contains($"last close {lastClose}", reply);
    }

    [AvaloniaFact]
    public async Task EmptyQuestion_IsNotSent()
    {
        Configure(Server.BaseUrl);
        await LoginAsync();
        var (_, vm) = await OpenPanelAsync();

        // Input that is only whitespace counts as empty.
        vm.InputText = "   ";
        await vm.SendCommand.ExecuteAsync(null);

        // No message is added and no error is raised, so nothing was sent.
        Assert.Empty(vm.Messages);
        Assert.False(vm.HasError);
    }

    [AvaloniaFact]
    public async Task ProviderError_ShowsInThePanel()
    {
        // Binding port 0 yields a free port. Stopping the listener leaves nothing listening there,
        // so the call to the provider fails to connect.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Configure($"http://127.0.0.1:{port}", AiProvider.OpenAi);
        await LoginAsync();
        var (panel, vm) = await OpenPanelAsync();

        var input = panel.FindControl<TextBox>("InputBox")!;
        input.Focus();
        input.Text = "What is the trend?";
        // Enter in the focused input box sends the question, as a user would.
        App.MainWindow!.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => vm.HasError, "the provider's error");

        // The input box is cleared even when the request fails.
        Assert.Equal("", input.Text);
        Assert.Contains(vm.ErrorMessage, Texts(panel));
        // The failure shows only as the error, never as an assistant message.
        Assert.DoesNotContain(vm.Messages, m => m.IsAssistant);
    }

    [AvaloniaFact]
    public async Task Settings_TokenSavedIsReadBackByTheVault_AndTheTestCallSucceeds()
    {
        // The vault starts empty, so reading the token back shows that the dialog saved it.
        AiTokenVault.Clear();
        await LoginAsync();
        var (_, vm) = await OpenPanelAsync();

        vm.SettingsCommand.Execute(null);
        var dialog = OpenWindows.OfType<AiSettingsWindow>().Single();
        var settings = (AiSettingsViewModel)dialog.DataContext!;
        settings.Provider = AiProvider.OpenAi;
        settings.BaseUrl = Server.BaseUrl;
        settings.Token = "sk-from-the-dialog";
        settings.SaveTokenCommand.Execute(null);
        Assert.Equal("sk-from-the-dialog", AiTokenVault.TryRead());

        await settings.TestCommand.ExecuteAsync(null);
        // A successful test call sets a status that begins with a check mark.
        Assert.StartsWith("✓", settings.Status);

        settings.SaveCommand.Execute(null);
        // Saving closes the dialog.
        Assert.False(dialog.IsVisible);
        var saved = AiSettings.Load();
        Assert.Equal((AiProvider.OpenAi, Server.BaseUrl), (saved.Provider, saved.CustomProxyBaseUrl));
    }

    [AvaloniaFact]
    public async Task Academy_TopicButtonGetsAnAnswer()
    {
        Configure(Server.BaseUrl);
        await LoginAsync();
        var (_, vm) = await OpenPanelAsync();

        vm.AcademyCommand.Execute(null);
        var academy = OpenWindows.OfType<AiEducationWindow>().Single();
        // The topic button is found by its caption.
        Click(academy.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "📊 RSI")));
        var edu = (AiEducationViewModel)academy.DataContext!;
        // Two messages means the topic prompt plus the tutor's answer.
        await Until(() => edu.Messages.Count == 2 || edu.HasError, "the tutor's answer");

        Assert.Null(edu.ErrorMessage);
        Assert.Contains(Texts(academy), t => t != null && t.StartsWith("You asked: \"Teach me the RSI indicator"));;
    }

    /// <summary>
    /// Only settings persistence is involved, so no headless UI is needed.
    /// </summary>
    [Fact]
    public void Settings_KeepLoopbackHttpAndTheDefaultModel_DropOtherHttp()
    {
        new AiSettings { CustomProxyBaseUrl = "http://127.0.0.1:5180" }.Save();
        // A loopback http URL is kept, and a model left unset loads as the default.
        Assert.Equal(("http://127.0.0.1:5180", "claude-sonnet-4-6"), (AiSettings.Load().CustomProxyBaseUrl, AiSettings.Load().Model));

        new AiSettings { CustomProxyBaseUrl = "http://proxy.example.com" }.Save();
        // A plain http URL for any other host is dropped when the settings are loaded.
        Assert.Null(AiSettings.Load().CustomProxyBaseUrl);
    }
}
