/*
 * Feeds raw JSON messages to UnifiedEventWebSocketHandler and checks that each one reaches the
 * right handler and raises exactly one typed event. The constructor wires the position, order and
 * account handlers into the router and adds every raised event to one list. Alert and mail
 * handlers are passed in, but their events are not subscribed, so they never show up in that list.
 * Envelope wraps a raw JSON value with the event type as its integer, owner 7 and subscription
 * type 0.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.WebSocket.Handlers;

namespace GARVARIA.Tests.Library;

public class WebSocketHandlerTests
{
    private readonly PositionWebSocketHandler _positions = new();
    private readonly OrderWebSocketHandler _orders = new();
    private readonly AccountWebSocketHandler _account = new();
    private readonly UnifiedEventWebSocketHandler _router;
    /// <summary>
    /// xUnit builds a fresh instance for each test, so this list starts empty every time.
    /// </summary>
    private readonly List<EventArgs> _raised = new();

    public WebSocketHandlerTests()
    {
        _router = new UnifiedEventWebSocketHandler(_positions, _orders, new AlertWebSocketHandler(), new MailWebSocketHandler(), _account);
        _positions.PositionReceived += (_, e) => _raised.Add(e);
        _orders.MarketOrderReceived += (_, e) => _raised.Add(e);
        _orders.PendingOrderReceived += (_, e) => _raised.Add(e);
        _orders.SLTPOrderReceived += (_, e) => _raised.Add(e);
        _account.AccountSummaryReceived += (_, e) => _raised.Add(e);
        _account.AccountHistoryReceived += (_, e) => _raised.Add(e);
    }

    /// <summary>
    /// The value is inserted verbatim, so callers pass JSON that is already encoded: a number, a
    /// quoted string or an object.
    /// </summary>
    private static string Envelope(EnWebSocketEventType type, string value) =>
        $"{{\"eventType\":{(int)type},\"eventOwner\":7,\"subscriptionType\":0,\"value\":{value}}}";

    /// <summary>
    /// Assert.Single fails when the message raised no event, or more than one because two handlers
    /// both claimed it.
    /// </summary>
    private T Single<T>(string message) where T : EventArgs
    {
        _router.HandleMessage(message);
        return Assert.IsType<T>(Assert.Single(_raised));
    }

    /// <summary>
    /// The id comes as the string "17", side -1 must read as Sell, and status 1 is kept as Closed
    /// on Update but forced to Active on New.
    /// </summary>
    private const string PositionJson =
        "{\"id\":\"17\",\"accountId\":7,\"side\":-1,\"amount\":1.5,\"symbolId\":5,\"symbolName\":\"EURUSD\",\"openPrice\":1.1,\"status\":1}";

    [Theory]
    [InlineData(EnWebSocketEventType.New, PositionEventType.New, EnPositionStatus.Active)]        // new: status forced Active
    [InlineData(EnWebSocketEventType.Update, PositionEventType.Update, EnPositionStatus.Closed)]   // update: payload status kept
    public void Position_ObjectPayloadRaisesPositionReceived(EnWebSocketEventType type, PositionEventType expected, EnPositionStatus status)
    {
        var e = Single<PositionEventArgs>(Envelope(type, PositionJson));
        Assert.Equal(expected, e.EventType);
        Assert.Equal(status, e.Position!.Status);
        Assert.Equal(17UL, e.Position.Id.Value);
        Assert.Equal(EnSideType.Sell, e.Position.Side);
        Assert.Equal(7L, e.EventOwner);
    }

    [Theory]
    [InlineData(EnWebSocketEventType.ClosingByEndDay, "\"17\"")]
    [InlineData(EnWebSocketEventType.ClosingByEndDay, "{\"value\":17}")]
    [InlineData(EnWebSocketEventType.Cancel, "17")]
    public void Position_CloseOrCancelCarriesTheId(EnWebSocketEventType type, string value)
    {
        // Both ClosingByEndDay and Cancel become a Close event. These carry only the id, in any of
        // the three forms, so Position stays null.
        var e = Single<PositionEventArgs>(Envelope(type, value));
        Assert.Equal(PositionEventType.Close, e.EventType);
        Assert.Equal(17UL, e.PositionId.Value);
        Assert.Null(e.Position);
    }

    [Fact]
    public void Order_PendingOrderNewCarriesTheOrder()
    {
        // Type 1 must read as BuyLimit, and symbolId arrives as the string "5".
        var e = Single<PendingOrderEventArgs>(Envelope(EnWebSocketEventType.PendingOrderNew,
            "{\"id\":21,\"side\":1,\"type\":1,\"amount\":2,\"symbolId\":\"5\",\"price\":1.2}"));
        Assert.Equal(OrderEventType.New, e.EventType);
        Assert.Equal(21UL, e.Order!.Id.Value);
        Assert.Equal(EnPendingType.BuyLimit, e.Order.Type);
        Assert.Equal(5UL, e.Order.SymbolId.Value);
    }

    [Theory]
    [InlineData(EnWebSocketEventType.SlTpOrderDelete, "17", typeof(SLTPOrderEventArgs))]
    [InlineData(EnWebSocketEventType.PendingOrderDelete, "\"17\"", typeof(PendingOrderEventArgs))]
    [InlineData(EnWebSocketEventType.MarketOrderClose, "{\"value\":\"17\"}", typeof(MarketOrderEventArgs))]
    public void Order_DeleteCarriesTheId(EnWebSocketEventType type, string value, Type argsType)
    {
        _router.HandleMessage(Envelope(type, value));
        var e = Assert.Single(_raised);
        Assert.IsType(argsType, e);
        // Each args type exposes EventType and OrderId separately, so the switch gathers them into
        // one tuple. MarketOrderClose also maps to Delete.
        var (kind, id) = e switch
        {
            SLTPOrderEventArgs s => (s.EventType, s.OrderId),
            PendingOrderEventArgs p => (p.EventType, p.OrderId),
            MarketOrderEventArgs m => (m.EventType, m.OrderId),
            _ => throw new InvalidOperationException(),
        };
        Assert.Equal(OrderEventType.Delete, kind);
        Assert.Equal(17UL, id.Value);
    }

    [Fact]
    public void Account_SummaryDerivesFreeMarginAndMarginLevel()
    {
        // The payload carries no free margin or level, so the handler derives them: 1500 − 400 =
        // 1100, and 1500 / 400 × 100 = 375.
        var e = Single<AccountSummaryEventArgs>(Envelope(EnWebSocketEventType.EVENT_TYPE_ACCOUNT, "{\"accountId\":7,\"balance\":1000,\"equity\":1500,\"usedMargin\":400}"));
        Assert.Equal(7UL, e.Summary.AccountId.Value);
        Assert.Equal(1100, e.Summary.FreeMargin);
        Assert.Equal(375, e.Summary.MarginLevel);
    }

    [Fact]
    public void Account_HistoryRaisesHistoryReceived()
    {
        // The accountId is quoted here yet still reads as 7, and type 1 must read as Deposit.
        var e = Single<AccountHistoryEventArgs>(Envelope(EnWebSocketEventType.EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY, "{\"accountId\":\"7\",\"ticket\":99,\"type\":1,\"amount\":250}"));
        Assert.Equal(7UL, e.History.AccountId.Value);
        Assert.Equal(99UL, e.History.Ticket);
        Assert.Equal(EnHistoryType.Deposit, e.History.Type);
        Assert.Equal(250, e.History.Amount);
    }

    [Theory]
    [InlineData(EnWebSocketEventType.New, PositionJson, typeof(PositionEventArgs))]
    [InlineData(EnWebSocketEventType.SlTpOrderDelete, "17", typeof(SLTPOrderEventArgs))]
    [InlineData(EnWebSocketEventType.EVENT_TYPE_ACCOUNT, "{\"accountId\":7,\"balance\":1,\"equity\":1}", typeof(AccountSummaryEventArgs))]
    public void DataWrapperWithJsonText_IsUnwrapped(EnWebSocketEventType type, string value, Type argsType)
    {
        // The envelope is stored as a JSON string inside a Data property, so the router must parse
        // that text a second time before routing.
        string wrapped = JsonSerializer.Serialize(new { Data = Envelope(type, value) });
        _router.HandleMessage(wrapped);
        Assert.IsType(argsType, Assert.Single(_raised));
    }

    [Theory]
    // Routed by the shape of the envelope's value: a summary under TRADE_TRANSACTION, a history row under ACCOUNT_HISTORY.
    [InlineData(EnWebSocketEventType.EVENT_TYPE_TRADE_TRANSACTION, "{\"accountId\":7,\"balance\":1000,\"equity\":1500}", typeof(AccountSummaryEventArgs))]
    [InlineData(EnWebSocketEventType.EVENT_TYPE_ACCOUNT_HISTORY, "{\"accountId\":7,\"ticket\":99,\"type\":1,\"amount\":250}", typeof(AccountHistoryEventArgs))]
    public void AccountShapedPayload_GoesToTheAccountHandler(EnWebSocketEventType type, string value, Type argsType)
    {
        // Each payload has to reach the account handler even though its envelope type is neither
        // EVENT_TYPE_ACCOUNT nor EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY.
        _router.HandleMessage(Envelope(type, value));
        Assert.IsType(argsType, Assert.Single(_raised));
    }
}
