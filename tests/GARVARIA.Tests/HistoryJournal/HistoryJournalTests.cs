/*
 * Shows each terminal tool view in a window of its own and checks what it displays against the
 * trading server fixture. Tests log in as demo where a view needs a session. They write straight
 * into the server engine's data under Engine.Gate, or send events through Server.Events, then poll
 * with Until. Texts gathers the text of every TextBlock under a control, which is how grid
 * contents are matched. DemoAccount is the demo user's first account on the server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.Tests.HistoryJournal;

/// <summary>The History, Journal, Alerts, News and Mailbox tools against the stand-in, as the user sees them.</summary>
[Collection("Singletons")]
public sealed class HistoryJournalTests(StandInServerFixture server) : UiTestBase(server)
{
    private static readonly BriveTra.Core.Models.ValueObject.SymbolId EurUsd = StandInServerFixture.EurUsd;

    private static async Task LoginDemoAsync()
        => await new LoginViewModel { Server = Company, Login = "demo", Password = "demo123" }.LoginCommand.ExecuteAsync(null);

    /// <summary>
    /// A 1400×700 window that is actually shown, so the view's template, grids and bindings are
    /// created.
    /// </summary>
    private static T Show<T>(T view) where T : Control
    {
        new Window { Content = view, Width = 1400, Height = 700 }.Show();
        return view;
    }

    private static List<string?> Texts(Control control)
        => control.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// The null-forgiving operator assumes the server has a demo user.
    /// </summary>
    private TradingServer.AccountRecord DemoAccount => Server.Engine.FindUser("demo")!.Accounts[0];

    [AvaloniaFact]
    public async Task History_ShowsAClosedTrade_TodayKeepsItAndDropsAnOlderOne()
    {
        await LoginDemoAsync();
        var client = BriveTraClientService.Instance.Client!;
        // Adds a close dated five days back straight to the server's history, under the engine's
        // lock. The grid is expected to show its OpenTicket, 990000, rather than its own ticket.
        lock (Server.Engine.Gate)
            DemoAccount.History.Add(new AccountHistory
            {
                AccountId = DemoAccount.Id, Ticket = 990001, Type = EnHistoryType.Close, DateTime = DateTime.UtcNow.AddDays(-5),
                SymbolName = "EURUSD", Amount = 1, Side = EnSideType.Buy, OpenPrice = 1.1, ClosePrice = 1.2, TakeProfit = 1.2,
                OpenTicket = 990000
            });
        var view = Show(new HistoryTerminalView());
        // Last Week includes the five-day-old close.
        view.FindControl<ComboBox>("PeriodBox")!.SelectedItem = PeriodPreset.LastWeek;
        var grid = view.GetVisualDescendants().OfType<DataGrid>().Single(g => g.Name == "PositionsGrid");
        await Until(() => Texts(grid).Contains("990000"), "the older close in the last week");

        // The Orders tab names a close a deal and judges its T/P tint on the close price: a close at the take-profit is lit.
        var tabs = view.FindControl<HistoryViews>("History")!.FindControl<TabControl>("HistoryTabs")!;
        // Index 1 is the Orders tab.
        tabs.SelectedIndex = 1;
        await Until(() => tabs.GetVisualDescendants().OfType<Border>().Any(b => b.Classes.Contains("TpTintOpen")), "the Orders tab");
        // The T/P cell reading 1.20000 equals the close price of 1.2, so its text must use the hit
        // brush taken from the application's resources.
        var tp = tabs.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("TpTintOpen") && ((TextBlock)b.Child!).Text == "1.20000");
        Assert.Same(Avalonia.Application.Current!.FindResource("HistoryCloseHitForegroundBrush"), ((TextBlock)tp.Child!).Foreground);
        Assert.Contains("Deal", Texts(tabs));
        tabs.SelectedIndex = 0;

        // Fixes the quote so the trade opens and closes at known prices.
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var opened = await client.Trading.CreateNewOrderAsync(new NewMarketOrderRequest
            { AccountId = client.Session.AccountId!.Value, SymbolId = EurUsd, Side = EnSideType.Buy, Amount = 0.5 });
        var ticket = opened.Data.Id;
        await Until(() => client.Trading.GetCachedPositions().Any(p => p.Id == ticket), "the position");
        // Closes all 0.5 lots, so the trade shows as closed in History.
        await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest
            { AccountId = client.Session.AccountId!.Value, PositionId = ticket, Amount = 0.5 });
        await Until(() => Texts(grid).Contains(ticket.Value.ToString()), "the closed trade in History");

        // Today drops the five-day-old close but keeps the trade just closed.
        view.FindControl<ComboBox>("PeriodBox")!.SelectedItem = PeriodPreset.Today;
        await Until(() => !Texts(grid).Contains("990000"), "the older close to drop out");
        Assert.Contains(ticket.Value.ToString(), Texts(grid));
    }

    [AvaloniaFact]
    public async Task Journal_ShowsANewLineOnTop()
    {
        var view = Show(new JournalTerminalView());
        Journal.Add(JournalSource.TradePanel, "history-helper journal line");
        var grid = view.FindControl<DataGrid>("JournalGrid")!;
        await Until(() => Texts(grid).Contains("history-helper journal line"), "the journal line");
        // The first item in the grid's source must be the new entry, which shows the newest
        // entries come first.
        Assert.Equal("history-helper journal line", ((JournalEntry)grid.ItemsSource!.Cast<object>().First()).Text);
    }

    [AvaloniaFact]
    public async Task Alert_CreatedFromTheView_RaisesItsAlarmWithSound_DeleteRemovesIt()
    {
        // The bid starts below the 1.105 level, so the alert is first in the Waiting state.
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        await LoginDemoAsync();
        var view = Show(new AlertsTerminalView());
        var vm = (AlertsViewModel)view.DataContext!;
        await Until(() => vm.SymbolNames.Contains("EURUSD"), "the symbols");
        vm.SymbolName = "EURUSD";
        vm.Condition = EnAlertConditions.BidGreater;
        vm.Value = 1.105;
        vm.SoundName = "warning.wav";
        // Repeats every second, for at most two cycles.
        vm.IntervalSeconds = 1;
        vm.MaxCycles = 2;
        await vm.CreateCommand.ExecuteAsync(null);
        var item = vm.Alerts.Single(a => a.Value == 1.105);
        // The server must hold an alert with the same id and condition.
        lock (Server.Engine.Gate)
            Assert.Contains(DemoAccount.Alerts, a => a.Id == item.Id && a.Condition == EnAlertConditions.BidGreater);
        Assert.Equal("Waiting", item.State);

        var since = DateTime.Now;
        await Until(() =>
        {
            // Each poll sets the bid to 1.106, above the level. It counts alert sounds ending in
            // warning.wav played since creation, and two are expected, matching MaxCycles.
            Server.Market.SetQuote(EurUsd, 1.10600, 1.10610);
            return SoundOutput.Played.Count(p => p.Time >= since && p.Type == SoundType.Alert && p.Path.EndsWith("warning.wav")) >= 2;
        }, "the alarm to sound twice");
        await Until(() => item.State == "Fired 2/2 — finished", "the alarm to finish");

        // Delete must remove the alert from the list, from the server and from the runtime
        // service.
        await vm.DeleteCommand.ExecuteAsync(item);
        Assert.DoesNotContain(item, vm.Alerts);
        lock (Server.Engine.Gate)
            Assert.DoesNotContain(DemoAccount.Alerts, a => a.Id == item.Id);
        Assert.Null(AlertRuntimeService.Instance.Get(item.Id));
    }

    [AvaloniaFact]
    public async Task News_AreListed()
    {
        await LoginDemoAsync();
        var view = Show(new NewsView());
        // The title of the newest news item in the server's seed data, by date.
        var title = Server.App.Services.GetService(typeof(TradingServer.SeedData)) is TradingServer.SeedData seed
            ? seed.News.OrderByDescending(n => n.DateTime).First().Title : "";
        await Until(() => Texts(view.FindControl<DataGrid>("NewsGrid")!).Contains(title), "the newest news item");
    }

    [AvaloniaFact]
    public async Task Mail_SentByTheServer_AppearsOpensReadAndDeletes()
    {
        await LoginDemoAsync();
        var view = Show(new MailboxTerminalView());
        var vm = (MailboxViewModel)view.DataContext!;
        await Until(() => vm.Mails.Count > 0, "the mailbox");

        var user = Server.Engine.FindUser("demo")!;
        var mail = new Mail { Id = 880001, From = "dealing", To = "demo", Subject = "Margin notice", Body = "Please check your margin.", DateTime = DateTime.UtcNow };
        // The mail is added to the server user under the engine's lock, then the mail event
        // carrying it is sent to that user.
        lock (Server.Engine.Gate) user.Mails.Add(mail);
        Server.Events.ToUser(user, EnWebSocketEventType.EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_OPEN, mail);
        await Until(() => Texts(view.FindControl<DataGrid>("MailGrid")!).Contains("Margin notice"), "the new mail in the list");

        // Opening the mail shows an EmailWindow with its body and subject.
        vm.OpenCommand.Execute(vm.Mails.First(m => m.Id == 880001));
        var window = OpenWindows.OfType<EmailWindow>().Single();
        await Until(() => window.FindControl<TextBlock>("BodyText")!.Text == "Please check your margin.", "the mail's body");
        Assert.Equal("Margin notice", window.FindControl<TextBlock>("SubjectText")!.Text);
        // IsRead is read from the server's own mail object, so opening the mail must reach the
        // server.
        Assert.True(mail.IsRead);

        await vm.DeleteCommand.ExecuteAsync(vm.Mails.First(m => m.Id == 880001));
        Assert.DoesNotContain(vm.Mails, m => m.Id == 880001);
        // Delete must remove the mail from both the list and the server's mailbox.
        lock (Server.Engine.Gate) Assert.DoesNotContain(user.Mails, m => m.Id == 880001);
    }
}
