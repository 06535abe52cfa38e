// Stand-in for the broker's trading server: push channels. The events WebSocket (/ws/stream=events) with its
// {eventType, eventOwner, subscriptionType, value} envelope, the SignalR market-data hub (/hubs/marketdata),
// the tick broadcaster that feeds the hub, and the timer that drives the random walk.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.MarketData;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using Microsoft.AspNetCore.SignalR;

namespace TradingServer;

/// <summary>Open event sockets. A push to an account goes to every socket whose session subscribed to it.</summary>
public sealed class EventBus
{
    private sealed class Connection(Session session, WebSocket socket)
    {
        public Session Session { get; } = session;
        public WebSocket Socket { get; } = socket;
        public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    }

    private sealed record Envelope(int EventType, ulong EventOwner, int SubscriptionType, object Value);

    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();

    public int ConnectionCount => _connections.Count;

    /// <summary>Events sockets accepted since start.</summary>
    public int AcceptedCount => _accepted;
    private int _accepted;

    /// <summary>Drops every events socket without a close handshake, as a lost network would.</summary>
    public void DropAll()
    {
        foreach (var c in _connections.Values)
            c.Socket.Abort();
    }

    public async Task RunAsync(WebSocket ws, Session session, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var connection = new Connection(session, ws);
        _connections[id] = connection;
        Interlocked.Increment(ref _accepted);
        var writer = Task.Run(async () =>
        {
            try
            {
                await foreach (var message in connection.Outbox.Reader.ReadAllAsync(ct))
                    await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, ct);
            }
            catch (Exception) { /* socket gone or shutting down */ }
        }, CancellationToken.None);

        var buffer = new byte[4096];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
            }
        }
        catch (Exception) { /* aborted */ }
        finally
        {
            _connections.TryRemove(id, out _);
            connection.Outbox.Writer.TryComplete();
            await writer;
            if (ws.State == WebSocketState.CloseReceived)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (Exception) { /* ignore */ }
            }
        }
    }

    /// <summary>Queues an event for every socket subscribed to the account (call under the engine gate).</summary>
    public void ToAccount(AccountId account, EnWebSocketEventType type, object value)
    {
        string? json = null;
        foreach (var c in _connections.Values)
        {
            if (!c.Session.Closed && c.Session.Accounts.Contains(account.Value))
                c.Outbox.Writer.TryWrite(json ??= Serialize(type, account.Value, value));
        }
    }

    /// <summary>Queues an event for every socket of the user, whatever account it subscribed.</summary>
    public void ToUser(UserRecord user, EnWebSocketEventType type, object value)
    {
        foreach (var c in _connections.Values)
        {
            if (c.Session.Closed || c.Session.User != user)
                continue;
            var owner = c.Session.Accounts.Count > 0 ? c.Session.Accounts.First()
                : user.Accounts.FirstOrDefault()?.Id.Value ?? 0;
            c.Outbox.Writer.TryWrite(Serialize(type, owner, value));
        }
    }

    public static string Serialize(EnWebSocketEventType type, ulong owner, object value)
        => JsonSerializer.Serialize(new Envelope((int)type, owner, 0, value), Wire.Options);
}

/// <summary>SignalR hub: clients subscribe to symbols and receive "MarketData" with a MarketDataEvent.</summary>
public sealed class MarketDataHub(SessionStore sessions, MarketSimulator market) : Hub
{
    public const string Method = "MarketData";

    public static string Group(SymbolId id) => "symbol:" + id.Value;

    public static string? TokenOf(HttpContext? http)
    {
        var query = http?.Request.Query["access_token"].ToString();
        return string.IsNullOrWhiteSpace(query) ? http?.Request.Headers.Authorization.ToString() : query;
    }

    public override Task OnConnectedAsync()
    {
        var session = sessions.Validate(TokenOf(Context.GetHttpContext()));
        if (session == null)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        return base.OnConnectedAsync();
    }

    public async Task<SubscriptionResponse> SubscribeSymbols(SubscribeSymbolsRequest request)
    {
        var ids = (request?.SymbolIds ?? []).Distinct().ToList();
        var known = ids.Where(i => market.GetSymbol(i) != null).ToList();
        foreach (var id in known)
            await Groups.AddToGroupAsync(Context.ConnectionId, Group(id));
        // Send the current prices at once, so a subscriber has quotes even when the walk is off.
        var quotes = known.Select(market.GetQuote).OfType<MarketSimulator.Quote>().Select(TickBroadcaster.ToTick).ToList();
        if (quotes.Count > 0)
            await Clients.Caller.SendAsync(Method, new MarketDataEvent { EventType = EnEventType.MarketData, Value = quotes });
        return Response(ids, known, "Subscribed");
    }

    public async Task<SubscriptionResponse> UnsubscribeSymbols(UnsubscribeSymbolsRequest request)
    {
        var ids = (request?.SymbolIds ?? []).Distinct().ToList();
        var known = ids.Where(i => market.GetSymbol(i) != null).ToList();
        foreach (var id in known)
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, Group(id));
        return Response(ids, known, "Unsubscribed");
    }

    private static SubscriptionResponse Response(List<SymbolId> asked, List<SymbolId> known, string verb)
    {
        var unknown = asked.Except(known).ToList();
        return new SubscriptionResponse
        {
            Success = unknown.Count == 0,
            Message = unknown.Count == 0 ? verb : $"{verb}; unknown symbols: {string.Join(", ", unknown)}",
            SymbolIds = known
        };
    }
}

/// <summary>Sends every price change to the hub group of its symbol, in order.</summary>
public sealed class TickBroadcaster : BackgroundService
{
    private readonly IHubContext<MarketDataHub> _hub;
    private readonly Channel<IReadOnlyList<MarketSimulator.Quote>> _queue =
        Channel.CreateUnbounded<IReadOnlyList<MarketSimulator.Quote>>(new UnboundedChannelOptions { SingleReader = true });

    public TickBroadcaster(MarketSimulator market, IHubContext<MarketDataHub> hub)
    {
        _hub = hub;
        market.PricesChanged += quotes => _queue.Writer.TryWrite(quotes);
    }

    public static MarketTickQuote ToTick(MarketSimulator.Quote q) => new()
    {
        SymbolId = q.Id,
        SymbolName = q.Name,
        Bid = q.Bid,
        Ask = q.Ask,
        High = q.High,
        Low = q.Low,
        Timestamp = q.Time
    };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var quotes in _queue.Reader.ReadAllAsync(ct))
            {
                foreach (var q in quotes)
                {
                    var evt = new MarketDataEvent { EventType = EnEventType.MarketData, Value = [ToTick(q)] };
                    try { await _hub.Clients.Group(MarketDataHub.Group(q.Id)).SendAsync(MarketDataHub.Method, evt, ct); }
                    catch (Exception e) when (e is not OperationCanceledException) { Console.Error.WriteLine(e.Message); }
                }
            }
        }
        catch (OperationCanceledException) { /* stopping */ }
    }
}

/// <summary>Drives the random walk every Market:TickIntervalMs; 0 or less turns it off.</summary>
public sealed class MarketTicker(MarketSimulator market) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (market.TickIntervalMs <= 0)
            return;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(market.TickIntervalMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try { market.Step(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }
        catch (OperationCanceledException) { /* stopping */ }
    }
}
