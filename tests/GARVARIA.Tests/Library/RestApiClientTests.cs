/*
 * Runs RestApiClient against an HttpListener on a free loopback port. The listener records each
 * request's Authorization header and body, then answers from a queue of scripted replies, or from
 * the current default status and body once the queue is empty. The constructor starts the listener
 * and a background serve loop before building the client; Dispose closes both, which ends the
 * loop. The tests cover deserialization, the bearer token, null results on error status, raw
 * failure bodies, and an SL/TP order flow that needs four scripted replies in order. The class
 * sits in the Singletons collection because one test writes to the shared SymbolRepository
 * instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Trading.Orders.SLTPOrders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;

namespace GARVARIA.Tests.Library;

[Collection("Singletons")]
public class RestApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly RestApiClient _client;
    /// <summary>
    /// Filled by the serve loop under a lock; each entry is added before its reply is written, so
    /// it is present once the client's call returns.
    /// </summary>
    private readonly List<(string? Auth, string Body)> _requests = new();
    private int _status = 200;
    /// <summary>
    /// Default status and body, set by tests before calling the client.
    /// </summary>
    private string _reply = "{}";
    /// <summary>
    /// Scripted replies served first, one per request in arrival order.
    /// </summary>
    private readonly Queue<(int Status, string Reply)> _replies = new();

    public RestApiClientTests()
    {
        // Binding port 0 lets the OS pick a free port; the probe then stops so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string baseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);

        _client = new RestApiClient(new HttpConfig
        {
            BaseUrl = baseUrl, Timeout = TimeSpan.FromSeconds(5), MaxRetryAttempts = 1,
            RetryDelay = TimeSpan.FromMilliseconds(10), MaxRetryDelay = TimeSpan.FromMilliseconds(20), EnableLogging = false,
        });
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Any failure to get a context, including after Close, ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream))
            {
                string body = await reader.ReadToEndAsync();
                lock (_requests) _requests.Add((ctx.Request.Headers["Authorization"], body));
            }
            // A queued reply takes precedence; with none left, the defaults answer.
            var (status, reply) = _replies.TryDequeue(out var next) ? next : (_status, _reply);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _client.Dispose();
        _listener.Close();
    }

    [Fact]
    public async Task Ok_IsDeserializedAndBearerTokenSent()
    {
        _reply = "{\"id\":\"17\",\"name\":\"EURUSD\",\"digits\":\"5\",\"tradeMode\":1}";
        _client.SetAuthToken("tok-1");

        var symbol = await _client.PostAsync<object, Symbol>("/api/Symbols/SymbolById", new { ClientId = new ClientId(3), Id = new SymbolId(17) });

        Assert.NotNull(symbol);
        Assert.Equal(17UL, symbol!.Id.Value);
        Assert.Equal("EURUSD", symbol.Name);
        Assert.Equal(5, symbol.Digits);                     // number read from a string
        Assert.Equal(EnTradeMode.BuyOnly, symbol.TradeMode); // enum read from an int
        var (auth, body) = Assert.Single(_requests);
        Assert.Equal("Bearer tok-1", auth);
        Assert.Equal("{\"ClientId\":3,\"Id\":17}", body);   // PascalCase names, ids as numbers

        // After the token is cleared, the next request carries no Authorization header.
        _client.ClearAuthToken();
        await _client.GetAsync<Symbol>("/api/Symbols/All");
        Assert.Null(_requests[1].Auth);
    }

    [Theory]
    [InlineData(400)]
    [InlineData(500)]
    public async Task ErrorStatus_GivesDefaultWithoutThrowing(int status)
    {
        // The body is valid JSON, yet with this status both GET and POST return null rather than
        // throwing.
        _status = status;
        _reply = "{\"id\":17}";
        Assert.Null(await _client.GetAsync<Symbol>("/api/Symbols/All"));
        Assert.Null(await _client.PostAsync<object, Symbol>("/api/Symbols/SymbolById", new { Id = 1 }));
    }

    [Fact]
    public async Task PostWithStatus_KeepsStatusAndRawBodyOfAFailure()
    {
        _status = 400;
        _reply = "{\"error\":\"SL required\"}";

        // Unlike PostAsync, this keeps the status and raw body of the failure.
        var result = await _client.PostWithStatusAsync<object, Symbol>("/api/SLTPOrders/New", new { Amount = 1 });

        Assert.False(result.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, result.StatusCode);
        Assert.Equal("{\"error\":\"SL required\"}", result.RawContent);
        Assert.Null(result.Data);
    }

    [Fact]
    public async Task StopLossOnlyFallback_WhoseOrderCanBeNeitherStrippedNorDeleted_ReturnsThatOrder()
    {
        var symbolId = new SymbolId(9105);
        // The service looks the symbol up in the shared repository, so the test adds it here and
        // removes it in finally.
        SymbolRepository.Instance.AddOrUpdate(new Symbol { Id = symbolId, Name = "SLTPTEST", TradeMode = EnTradeMode.Full });
        try
        {
            var positions = new PositionRepository();
            positions.Add(new Position { Id = new TicketId(7), SymbolId = symbolId, Side = EnSideType.Buy, OpenPrice = 1.1, SymbolDigits = 5, Amount = 1 });
            var service = new SLTPOrderService(_client, new SLTPOrderRepository(), positions, SymbolRepository.Instance);
            _replies.Enqueue((400, "{\"error\":\"TP required\"}"));                                   // SL-only create
            _replies.Enqueue((200, "{\"id\":41,\"positionId\":7,\"symbolId\":9105,\"stopLoss\":1.09,\"takeProfit\":1.155,\"amount\":1}"));
            _replies.Enqueue((400, "{}"));                                                            // placeholder removal
            _replies.Enqueue((400, "{}"));                                                            // cleanup delete

            // Only a stop-loss is given, so the service goes through four calls in the order of
            // the queued replies.
            var result = await service.CreateOrderAsync(new TicketId(7), 1, stopLoss: 1.09);

            // Four requests show that every scripted reply was used.
            Assert.Equal(4, _requests.Count);
            Assert.False(result.Success);
            // Success is false, yet Data is still the created order with id 41 and the placeholder
            // take-profit.
            Assert.Equal(41UL, result.Data.Id.Value);
            Assert.Contains("placeholder take-profit 1.155", result.Message);
        }
        finally
        {
            SymbolRepository.Instance.Remove(symbolId);
        }
    }
}
