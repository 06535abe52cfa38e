/*
 * Drives a logged-in BriveTraClient end to end against the fixture's server. Each test sets quotes
 * through Server.Market, sends requests through the client's Trading, Account and Notifications
 * members, and checks the server engine's state, the client's caches and its event streams.
 * Server.Engine is read directly to check what the server holds. Anything the client learns from
 * events, such as cached positions, ticks, pushed alerts or mail, is waited for with Until. Event
 * handlers write into lists under a lock because the Until conditions read those lists separately
 * from the code that raises the events.
 */
using BriveTra.Account.Authentication;
using BriveTra.Account.DemoAccounts;
using BriveTra.Client.Session;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Tests.Trading;

/// <summary>
/// Each client job through ClientBuilder → BriveTraClient against the stand-in server.
/// </summary>
[Collection("Singletons")]
public sealed class ClientJobTests(StandInServerFixture server) : ClientTestBase(server)
{
    /// <summary>
    /// Every quote these tests set is on this EURUSD id.
    /// </summary>
    private static readonly SymbolId EurUsd = StandInServerFixture.EurUsd;

    /// <summary>
    /// Opens a market order on EURUSD for the session's account. The ticket is returned only once
    /// the client's cached positions contain it, so callers can act on the position straight away.
    /// </summary>
    private async Task<TicketId> OpenAsync(BriveTraClient client, EnSideType side, double amount)
    {
        var opened = await client.Trading.CreateNewOrderAsync(new NewMarketOrderRequest
        {
            AccountId = client.Session.AccountId!.Value,
            SymbolId = EurUsd,
            Side = side,
            Amount = amount
        });
        // On failure, the server's message becomes the assertion text.
        Assert.True(opened.Success, opened.Message);
        var ticket = opened.Data.Id;
        // The cache is filled from socket events, so this wait also shows that the events socket
        // delivers to this client.
        await Until(() => client.Trading.GetCachedPositions().Any(p => p.Id == ticket), "the position over the socket");
        return ticket;
    }

    [Fact]
    public async Task Login_LoadsAccountAndSymbols_WrongPasswordRefused()
    {
        // A client built with an empty second argument gets null back from a wrong-password
        // LoginAsync and stays unauthenticated.
        var refused = ClientBuilder.Create(Server.BaseUrl, "").Build();
        Assert.Null(await refused.LoginAsync("demo", "wrong"));
        Assert.False(refused.IsAuthenticated);
        refused.Dispose();

        // After a good login, the session's account, the EURUSD symbol and its parameters are
        // cached, and the cached balance matches the engine's.
        var client = await LoginAsync();
        Assert.True(client.IsConnected);
        Assert.Equal(1001UL, client.Session.AccountId!.Value.Value);
        Assert.Equal("EURUSD", client.MarketData.GetCachedSymbol(EurUsd)!.Name);
        Assert.NotNull(client.Account.GetCachedSymbolParameters(EurUsd));
        Assert.Equal(Server.Engine.GetBalance(client.Session.AccountId!.Value), client.Account.GetAccountBalance(0, 0, 0, 0).Balance);
    }

    [Fact]
    public async Task LiveTicks_ArriveForASubscribedSymbol()
    {
        var client = await LoginAsync();
        var ticks = new List<MarketTickQuote>();
        client.MarketData.TickReceived += (_, tick) => { lock (ticks) ticks.Add(tick); };

        // Each poll of the wait below sets a new quote, so a tick is sent after the subscription
        // is in place.
        client.MarketData.SubscribeToSymbol(EurUsd);
        double bid = 1.2;
        await Until(() =>
        {
            // The bid rises by 0.0001 per poll and is rounded to five digits, so 1.2 + 0.0001
            // gives 1.2001, and the ask is one point above it.
            bid += 0.0001;
            Server.Market.SetQuote(EurUsd, Math.Round(bid, 5), Math.Round(bid + 0.0001, 5));
            lock (ticks) return ticks.Any(t => t.SymbolId == EurUsd);
        }, "a tick over the hub");
        // Every quote set is above 1.2, so the latest tick's bid must be too.
        Assert.True(client.MarketData.GetLatestTick(EurUsd)!.Bid > 1.2);
    }

    [Fact]
    public async Task MarketOrder_PositionProfitMoves_PartialThenFullClose_ChangesBalanceAndHistory()
    {
        // The buy below opens against this 1.10000/1.10010 quote.
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var balanceBefore = client.Account.GetAccountBalance(0, 0, 0, 0).Balance;
        var profits = new List<PositionProfitUpdate>();
        client.Session.EventHandler.PositionProfitUpdated += (_, update) => { lock (profits) profits.Add(update); };

        var ticket = await OpenAsync(client, EnSideType.Buy, 1);
        await Until(() =>
        {
            // A bid of 1.10110 is 0.00100 above the 1.10010 ask, so the open buy should report a
            // positive profit in a PositionProfitUpdated event.
            Server.Market.SetQuote(EurUsd, 1.10110, 1.10120);
            lock (profits) return profits.Any(p => p.SymbolId == EurUsd && p.Positions.Any(v => v.Profit > 0));
        }, "the position's profit to move");

        var accountId = client.Session.AccountId!.Value;
        // Closing 0.4 of the 1 lot leaves 1 − 0.4 = 0.6. That is compared to six decimals in the
        // reply and with a 1e-9 tolerance in the cached position.
        var partial = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest { AccountId = accountId, PositionId = ticket, Amount = 0.4 });
        Assert.True(partial.Success);
        Assert.Equal(0.6, partial.Data.RemainingAmount, 6);
        await Until(() => client.Trading.GetCachedPositions().Any(p => p.Id == ticket && Math.Abs(p.Amount - 0.6) < 1e-9), "the remaining 0.6 lots");

        var full = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest { AccountId = accountId, PositionId = ticket, Amount = 0.6 });
        Assert.True(full.Success);
        await Until(() => client.Trading.GetCachedPositions().All(p => p.Id != ticket), "the position to leave");
        // Both closes happen at the higher bid, so the balance must end above its starting value.
        await Until(() => client.Account.GetAccountBalance(0, 0, 0, 0).Balance > balanceBefore, "the balance to take the profit");

        var history = await client.Account.GetAccountHistoryAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        // The partial and the full close each leave one Close history entry for the ticket,
        // matched through either OpenTicket or Ticket.
        Assert.Equal(2, history.Count(h => h.Type == EnHistoryType.Close && (h.OpenTicket == ticket.Value || h.Ticket == ticket.Value)));
    }

    [Fact]
    public async Task ReversePosition_ClosesItAndOpensTheOppositeSide()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var buy = await OpenAsync(client, EnSideType.Buy, 0.7);

        // Reversing the 0.7-lot buy must close it and open a 0.7-lot sell under a new ticket,
        // which is checked on the server engine.
        var reversed = await client.Trading.ReversePositionAsync(buy);

        Assert.True(reversed.Success, reversed.Message);
        var positions = Server.Engine.GetPositions(client.Session.AccountId!.Value);
        Assert.DoesNotContain(positions, p => p.Id == buy);
        var sell = Assert.Single(positions, p => p.Id == reversed.Data.Id);
        Assert.Equal(EnSideType.Sell, sell.Side);
        Assert.Equal(0.7, sell.Amount, 6);
    }

    [Fact]
    public async Task PendingOrder_TriggeredByPrice_BecomesAPosition()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var cancelled = new List<PendingOrder>();
        client.Session.EventHandler.PendingOrderCancelled += (_, order) => { lock (cancelled) cancelled.Add(order); };

        // A buy limit at 1.09900 sits below the 1.10010 ask, so it stays pending until the ask
        // falls to that level.
        var placed = await client.Trading.CreatePendingOrderAsync(EurUsd, EnPendingType.BuyLimit, 1, 1.09900);
        Assert.True(placed.Success, placed.Message);
        var orderId = placed.Data.Id;
        // The condition reads GetAllPendingOrdersAsync's result synchronously on each poll until
        // the order is listed.
        await Until(() => client.Trading.GetAllPendingOrdersAsync().Result.Data.Any(o => o.Id == orderId), "the pending order");

        // An ask of 1.09890 is under the 1.09900 limit and triggers the order. It then leaves
        // through a PendingOrderCancelled event and appears as a buy position that carries the
        // order's id.
        Server.Market.SetQuote(EurUsd, 1.09880, 1.09890);
        await Until(() => { lock (cancelled) return cancelled.Any(o => o.Id == orderId); }, "the pending order to leave");
        await Until(() => client.Trading.GetCachedPositions().Any(p => p.Id == orderId && p.Side == EnSideType.Buy), "the triggered position");
    }

    [Fact]
    public async Task StopLoss_SetThenHit_ClosesThePosition()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var closed = new List<Position>();
        client.Session.EventHandler.PositionClosed += (_, position) => { lock (closed) closed.Add(position); };
        var ticket = await OpenAsync(client, EnSideType.Buy, 1);

        // Sets a stop loss at 1.09500 and no take profit. The reply refers to the position's
        // ticket.
        var sltp = await client.Trading.CreateSLTPOrderAsync(ticket, 1, 1.09500, null);
        Assert.True(sltp.Success, sltp.Message);
        Assert.Equal(ticket, sltp.Data.PositionId);

        // A bid of 1.09400 is under the 1.09500 stop, so the buy is closed and a PositionClosed
        // event arrives. The engine no longer lists the position.
        Server.Market.SetQuote(EurUsd, 1.09400, 1.09410);
        await Until(() => { lock (closed) return closed.Any(p => p.Id == ticket); }, "the stop loss to close the position");
        Assert.DoesNotContain(Server.Engine.GetPositions(client.Session.AccountId!.Value), p => p.Id == ticket);
    }

    [Fact]
    public async Task CloseByHedge_ClosesTheOverlap()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var buy = await OpenAsync(client, EnSideType.Buy, 1);
        var sell = await OpenAsync(client, EnSideType.Sell, 0.5);

        // Closing 0.5 lots by hedge uses up the whole 0.5-lot sell and leaves 1 − 0.5 = 0.5 lots
        // of the buy.
        var result = await client.Trading.CloseByHedge(new CloseMarketOrdersByHedgeRequest { FirstPositionId = buy, SecondPositionId = sell, Amount = 0.5 });
        Assert.True(result.Success, result.Message);
        await Until(() =>
        {
            var positions = client.Trading.GetCachedPositions().ToList();
            return positions.All(p => p.Id != sell) && positions.Any(p => p.Id == buy && Math.Abs(p.Amount - 0.5) < 1e-9);
        }, "the sell to close and the buy to shrink");
    }

    [Fact]
    public async Task CloseAll_ClosesEveryPosition()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        await OpenAsync(client, EnSideType.Buy, 1);
        await OpenAsync(client, EnSideType.Sell, 2);
        var accountId = client.Session.AccountId!.Value;

        // The engine's positions are already empty when the batch call returns. The client's cache
        // empties later through events, so that is waited for.
        var result = await client.Trading.CloseAllMarketOrdersBatchAsync(accountId);
        Assert.True(result.Success, result.Message);
        Assert.Empty(Server.Engine.GetPositions(accountId));
        await Until(() => !client.Trading.GetCachedPositions().Any(p => p.AccountId == accountId), "the positions to leave the client");
    }

    [Fact]
    public async Task Alert_CreatedThenHit_IsPushed()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();
        var received = new List<Alert>();
        client.Notifications.AlertReceived += (_, alert) => { lock (received) received.Add(alert); };

        // The alert is set to fire when the bid rises above 1.105.
        var created = await client.Notifications.Alerts.CreateAlertAsync(new NewAlertRequest
        {
            AccountId = client.Session.AccountId!.Value,
            SymbolId = EurUsd,
            Condition = EnAlertConditions.BidGreater,
            Type = EnAlertType.SoundAlertType,
            Value = 1.105
        });
        Assert.True(created.Success, created.Message);

        // A bid of 1.10600 exceeds 1.105, so the pushed alert should arrive with HitDateTime set.
        Server.Market.SetQuote(EurUsd, 1.10600, 1.10610);
        await Until(() => { lock (received) return received.Any(a => a.Id == created.Data.Id && a.HitDateTime != null); }, "the alert hit");
    }

    [Fact]
    public async Task Mail_SentToTheUser_ArrivesAndCanBeRead()
    {
        var client = await LoginAsync();
        var received = new List<Mail>();
        client.Notifications.MailReceived += (_, mail) => { lock (received) received.Add(mail); };

        // The mail is sent to the demo user. The test waits for it through MailReceived, then
        // reads its body using the id from the send reply.
        var sent = await client.Notifications.Mails.SendToUsernameAsync("demo", "Margin", "Check your margin.");
        Assert.True(sent.Success, sent.Message);
        await Until(() => { lock (received) return received.Any(m => m.Subject == "Margin"); }, "the mail push");

        var read = await client.Notifications.Mails.GetMailAsync(sent.Data.Id);
        Assert.Equal("Check your margin.", read.Data.Body);
    }

    [Fact]
    public async Task News_AreListedNewestFirst()
    {
        var client = await LoginAsync();
        var news = (await client.Notifications.News.GetAllNewsAsync()).Data.ToList();
        Assert.NotEmpty(news);
        // The news ids are compared with the same list sorted by DateTime descending. Because
        // OrderByDescending is stable, news items with equal times keep their listed order and
        // pass.
        Assert.Equal(news.OrderByDescending(n => n.DateTime).Select(n => n.Id), news.Select(n => n.Id));
    }

    [Fact]
    public async Task SwitchAccount_LoadsTheOtherAccountAndItsEvents()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync("trader", "trader123");
        // The trader login has exactly two accounts, and the other one is whichever isn't in the
        // session now.
        var accounts = await client.GetAccessibleAccountsAsync();
        Assert.Equal(2, accounts.Count);
        var other = accounts.Single(a => a.Id != client.Session.AccountId).Id;

        // After the switch, the session and the cached balance belong to the other account.
        await client.SwitchAccountAsync(other);
        Assert.Equal(other, client.Session.AccountId);
        Assert.Equal(Server.Engine.GetBalance(other), client.Account.GetAccountBalance(0, 0, 0, 0).Balance);

        // A position opened after the switch is held under the other account on the server and is
        // returned by GetAllPositionsAsync.
        var ticket = await OpenAsync(client, EnSideType.Buy, 1);
        Assert.Contains(Server.Engine.GetPositions(other), p => p.Id == ticket);
        Assert.Contains((await client.Trading.GetAllPositionsAsync()).Data!, p => p.Id == ticket);
    }

    [Fact]
    public async Task DemoAccount_Created_CanLogIn()
    {
        // Demo registration needs no login, so an unauthenticated client is built for it and
        // disposed once the account exists.
        var client = ClientBuilder.Create(Server.BaseUrl, "").Build();
        var created = await client.Account.CreateDemoAccountAsync(new DemoAccountRequest
        {
            Name = "Ada", Country = "UK", Address = "1 Loop Rd", Deposit = 5000, Email = "ada@example.com", Phone = "123"
        });
        client.Dispose();

        Assert.NotNull(created);
        // The returned user name and password log in to the created account, whose balance is the
        // 5000 deposit.
        var demo = await LoginAsync(created.UserName, created.Password);
        Assert.Equal(created.AccountID, demo.Session.AccountId);
        Assert.Equal(5000, demo.Account.GetAccountBalance(0, 0, 0, 0).Balance);
    }

    [Fact]
    public async Task Logout_EndsTheSession()
    {
        var client = await LoginAsync();
        // Logout clears both authentication and the connection, and the server's events endpoint
        // then counts no open connections.
        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
        Assert.False(client.IsConnected);
        await Until(() => Server.Events.ConnectionCount == 0, "the events socket to close");
    }

    [Fact]
    public async Task DroppedSocket_Reconnects_AndEventsFlowAgain()
    {
        Server.Market.SetQuote(EurUsd, 1.10000, 1.10010);
        var client = await LoginAsync();

        // Recording the accepted count before the drop lets the wait tell a new connection from
        // the old one.
        var accepted = Server.Events.AcceptedCount;

        // After the reconnect, OpenAsync waits for the new position over the socket, which shows
        // that events flow on the new connection.
        Server.Events.DropAll();
        await Until(() => Server.Events.AcceptedCount > accepted && client.IsConnected, "the reconnect");
        await OpenAsync(client, EnSideType.Buy, 1);
    }

    [Fact]
    public async Task Reconnect_RefreshesTheToken()
    {
        var client = await LoginAsync();
        // The access token must differ before and after ReconnectAsync, and the client must stay
        // connected and still be able to list accounts.
        var before = TokenManager.Instance.GetAccessToken();

        await client.ReconnectAsync();

        Assert.NotEqual(before, TokenManager.Instance.GetAccessToken());
        Assert.True(client.IsConnected);
        Assert.NotEmpty(await client.GetAccessibleAccountsAsync());
    }
}
