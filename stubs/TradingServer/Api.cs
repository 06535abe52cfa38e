// Stand-in for the broker's trading server: the REST endpoints under /api. Bodies are read case-insensitively
// (PascalCase from the client), answers are bare JSON of the expected type; refusals are
// {"errorCode","message"} with a 4xx status. Every handler runs under the engine's lock.
using System.Text.Json;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.Market.MarketData;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace TradingServer;

/// <summary>A body with every loosely used field; each endpoint reads the ones it needs.</summary>
public sealed class RequestBody
{
    public TicketId Id { get; set; }
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public TicketId OrderId { get; set; }
    public TicketId PositionId { get; set; }
    public SymbolId SymbolId { get; set; }
    public string? Name { get; set; }
    public double Amount { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public string? Comment { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int Period { get; set; }
    public int NumbersOfCandles { get; set; }
    public string? RefreshToken { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public double Deposit { get; set; }
}

public static class Api
{
    private sealed record ErrorBody(string ErrorCode, string Message);

    public sealed class RequestContext(Session? session, JsonElement json, HttpContext http)
    {
        public Session Session => session ?? throw new ApiError(401, "Unauthorized", "Login required.");
        public UserRecord User => Session.User;
        public HttpContext Http => http;
        public T Body<T>() => json.Deserialize<T>(Wire.Options) ?? throw new ApiError(400, "BadRequest", "A JSON body is required.");
        public RequestBody Request => Body<RequestBody>();
    }

    public static void Map(WebApplication app)
    {
        var engine = app.Services.GetRequiredService<TradingEngine>();
        var sessions = app.Services.GetRequiredService<SessionStore>();
        var market = app.Services.GetRequiredService<MarketSimulator>();
        var seed = app.Services.GetRequiredService<SeedData>();

        void On(string path, string[] verbs, Func<RequestContext, object?> handler, bool anonymous = false)
            => app.MapMethods(path, verbs, (HttpContext http) => Run(http, handler, anonymous, engine, sessions));
        void Post(string path, Func<RequestContext, object?> handler, bool anonymous = false) => On(path, ["POST"], handler, anonymous);
        string[] put = ["PUT", "POST"], delete = ["DELETE", "POST"], get = ["GET", "POST"];

        // --- login
        Post("/api/Login/Login", c =>
        {
            var r = c.Body<LoginRequest>();
            var s = sessions.Login(r.Username, r.Password)
                    ?? throw new ApiError(401, "InvalidCredentials", "Wrong user name or password.");
            var response = engine.LoginResponse(s, sessions.TokenMinutes);
            s.User.LastLogin = DateTime.UtcNow;
            return response;
        }, anonymous: true);
        Post("/api/Login/RefreshToken", c =>
        {
            var s = sessions.Refresh(c.Request.RefreshToken)
                    ?? throw new ApiError(401, "InvalidRefreshToken", "The refresh token is unknown or expired.");
            return engine.LoginResponse(s, sessions.TokenMinutes);
        }, anonymous: true);
        Post("/api/Logout/Logout", c =>
        {
            sessions.Logout(c.Session);
            return true;
        });

        // --- accounts and client settings
        Post("/api/Accounts/All", c => engine.Accounts(c.User));
        Post("/api/Accounts/Account", c => engine.Own(c.User, new AccountId(c.Request.Id.Value)).Info);
        Post("/api/Accounts/History", c =>
        {
            var r = c.Request;
            return engine.History(c.User, r.AccountId, r.From, r.To);
        });
        Post("/api/Accounts/AccountDetails", c => engine.Details(c.User));
        Post("/api/Accounts/Summary", c =>
        {
            var r = c.Request;
            return engine.Summary(engine.Own(c.User, r.AccountId.IsValid ? r.AccountId : new AccountId(r.Id.Value)));
        });
        Post("/api/Clients/SymbolsParameters", c => c.User.SymbolParameters);
        Post("/api/Clients/GeneralParameters", c => c.User.General);
        Post("/api/Clients/ChangePassword", c => engine.ChangePassword(c.User, c.Body<ChangePasswordRequest>()));
        Post("/api/Clients/ResetPassword", c =>
        {
            var r = c.Request;
            return engine.ResetPassword(r.Username, r.Email);
        }, anonymous: true);
        Post("/api/DemoAccounts/CreateWithoutUsername", c =>
        {
            var r = c.Request;
            return engine.CreateDemo(r.Name, r.Email, r.Deposit);
        }, anonymous: true);

        // --- symbols and candles
        Post("/api/Symbols/All", _ => market.Definitions.Select(market.Snapshot).ToList());
        Post("/api/Symbols/SymbolById", c =>
            market.GetSymbol(c.Request.Id is { IsValid: true } id ? new SymbolId(id.Value) : c.Request.SymbolId) is { } s ? market.Snapshot(s) : null);
        Post("/api/Symbols/SymbolByName", c => market.GetSymbol(c.Request.Name) is { } s ? market.Snapshot(s) : null);
        On("/api/SymbolsGroup/All", get, _ => market.Groups);
        Post("/api/Candles/ChartHistory", c =>
        {
            var r = c.Request;
            var symbol = market.GetSymbol(r.SymbolId) ?? throw new ApiError(404, "SymbolNotFound", $"Symbol {r.SymbolId} not found.");
            var period = Math.Max(1, r.Period);
            var to = r.To is { } t && t != default ? t : DateTime.UtcNow;
            var from = r.From is { } f && f != default ? f : Wire.Utc(to).AddMinutes(-500.0 * period);
            return market.Candles(symbol.Id, period, MarketSimulator.Minute(from) / period, MarketSimulator.Minute(to) / period);
        });
        Post("/api/Candles/Last", c =>
        {
            var r = c.Request;
            var symbol = market.GetSymbol(r.SymbolId) ?? throw new ApiError(404, "SymbolNotFound", $"Symbol {r.SymbolId} not found.");
            var period = Math.Max(1, r.Period);
            var count = r.NumbersOfCandles > 0 ? r.NumbersOfCandles : 100;
            var now = MarketSimulator.Minute(DateTime.UtcNow) / period;
            return market.Candles(symbol.Id, period, now - count + 1, now);
        });

        // --- positions and market orders
        Post("/api/Positions/All", c => engine.Positions(c.User, c.Request.AccountId));
        Post("/api/Positions/Position", c =>
        {
            var r = c.Request;
            var id = r.OrderId.IsValid ? r.OrderId : r.PositionId.IsValid ? r.PositionId : r.Id;
            return engine.OwnPosition(c.User, id).Item2;
        });
        Post("/api/MarketOrders/All", c => engine.MarketOrders(c.User, c.Request.AccountId));
        Post("/api/MarketOrders/Order", c =>
        {
            var r = c.Request;
            return engine.MarketOrder(c.User, r.Id.IsValid ? r.Id : r.OrderId);
        });
        Post("/api/MarketOrders/New", c => engine.NewMarketOrder(c.User, c.Body<NewMarketOrderRequest>()));
        Post("/api/MarketOrders/Close", c =>
        {
            var r = c.Request;
            if (r.PositionId.IsValid)
                return engine.CloseMarketOrder(c.User, r.AccountId, r.PositionId, r.Amount, r.Comment);
            if (!r.OrderId.IsValid)
                throw new ApiError(400, "BadRequest", "PositionId or OrderId is required.");
            engine.CloseMarketOrder(c.User, default, r.OrderId, 0, r.Comment);
            return true;
        });
        Post("/api/MarketOrders/CloseByHedge", c => engine.CloseByHedge(c.User, c.Body<CloseMarketOrdersByHedgeRequest>()));
        Post("/api/Batch/CloseAllMarketOrders", c => engine.CloseAll(c.User, c.Request.AccountId));
        Post("/api/Batch/CloseAllMarketOrdersByHedge", c => engine.CloseAllByHedge(c.User, c.Request.AccountId));
        Post("/api/Batch/DeleteAllPendingOrders", c => engine.DeleteAllPending(c.User, c.Request.AccountId));
        Post("/api/Batch/DeleteAllSLTPOrders", c => engine.DeleteAllSlTp(c.User, c.Request.AccountId));

        // --- pending orders
        Post("/api/PendingOrders/All", c => engine.PendingOrders(c.User, c.Request.AccountId));
        Post("/api/PendingOrders/Order", c => engine.PendingOrder(c.User, c.Request.Id));
        Post("/api/PendingOrders/New", c => engine.NewPending(c.User, c.Body<NewPendingOrderRequest>()));
        On("/api/PendingOrders/Update", put, c => engine.UpdatePending(c.User, c.Body<UpdatePendingOrderRequest>()));
        On("/api/PendingOrders/Delete", delete, c => engine.DeletePending(c.User, c.Request.Id));

        // --- SL/TP orders
        Post("/api/SLTPOrders/All", c =>
        {
            var r = c.Request;
            return engine.SlTpOrders(c.User, r.AccountId.IsValid ? r.AccountId : new AccountId(r.Id.Value));
        });
        Post("/api/SLTPOrders/Order", c => engine.SlTpOrder(c.User, c.Request.Id));
        Post("/api/SLTPOrders/New", c =>
        {
            var r = c.Request;
            if (r.PositionId.IsValid)
                return engine.NewSlTp(c.User, r.AccountId, r.PositionId, r.Amount, r.StopLoss, r.TakeProfit);
            if (!r.OrderId.IsValid)
                throw new ApiError(400, "BadRequest", "PositionId or OrderId is required.");
            return engine.SetPositionSlTp(c.User, r.OrderId, r.StopLoss, r.TakeProfit);
        });
        On("/api/SLTPOrders/Update", put, c => engine.UpdateSlTp(c.User, c.Body<UpdateSLTPOrderRequest>()));
        On("/api/SLTPOrders/Delete", delete, c => engine.DeleteSlTp(c.User, c.Request.Id));

        // --- events socket subscription
        Post("/api/WebSocket/Subscribe", c => engine.Subscribe(c.Session, c.Request.AccountId));
        On("/api/WebSocket/Unsubscribe", get, c =>
        {
            var q = c.Http.Request.Query["accountId"].ToString();
            return engine.Unsubscribe(c.Session, ulong.TryParse(q, out var id) ? new AccountId(id) : c.Request.AccountId);
        });

        // --- alerts, mails, news, time
        Post("/api/Alerts/All", c => engine.Alerts(c.User, c.Request.AccountId));
        Post("/api/Alerts/Alert", c => engine.Alert(c.User, c.Request.Id.Value));
        Post("/api/Alerts/New", c => engine.NewAlert(c.User, c.Body<NewAlertRequest>()));
        On("/api/Alerts/Update", put, c => engine.UpdateAlert(c.User, c.Body<UpdateAlertRequest>()));
        On("/api/Alerts/Delete", delete, c => engine.DeleteAlert(c.User, c.Request.Id.Value));
        Post("/api/Mails/SendToUsername", c => engine.SendMail(c.User, c.Body<SendMailRequest>()));
        Post("/api/Mails/All", c => engine.Mails(c.User));
        Post("/api/Mails/Mail", c => engine.ReadMail(c.User, c.Request.Id.Value));
        On("/api/Mails/Delete", delete, c => engine.DeleteMail(c.User, c.Request.Id.Value));
        On("/api/News/All", get, _ => seed.News.OrderByDescending(n => n.DateTime).ToList());
        On("/api/ServerTime", get, _ => new ServerTimeModel
        {
            ServerUtc = DateTime.UtcNow,
            ServerLocal = DateTime.Now,
            UnixEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            TimeZone = TimeZoneInfo.Local.Id
        }, anonymous: true);
    }

    private static async Task Run(HttpContext http, Func<RequestContext, object?> handler, bool anonymous, TradingEngine engine,
        SessionStore sessions)
    {
        Session? session = null;
        if (!anonymous)
        {
            session = sessions.Validate(http.Request.Headers.Authorization.ToString());
            if (session == null)
            {
                await Write(http, 401, new ErrorBody("Unauthorized", "Missing, invalid or expired token."));
                return;
            }
        }

        JsonElement json;
        try
        {
            using var reader = new StreamReader(http.Request.Body);
            var text = await reader.ReadToEndAsync();
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            json = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            await Write(http, 400, new ErrorBody("BadRequest", "Invalid JSON: " + e.Message));
            return;
        }

        int status;
        object body;
        try
        {
            lock (engine.Gate)
            {
                var result = handler(new RequestContext(session, json, http));
                status = result == null ? 404 : 200;
                body = result ?? new ErrorBody("NotFound", "Not found.");
                // Serialized under the lock: the result may be live engine state.
                body = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Wire.Options);
            }
        }
        catch (ApiError e)
        {
            (status, body) = (e.Status, new ErrorBody(e.Code, e.Message));
        }
        catch (Exception e) when (e is JsonException or BriveTra.Core.Exceptions.ValidationException or ArgumentException or FormatException)
        {
            (status, body) = (400, new ErrorBody("BadRequest", e.Message));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{http.Request.Path}: {e}");
            (status, body) = (500, new ErrorBody("ServerError", e.Message));
        }
        await Write(http, status, body);
    }

    private static async Task Write(HttpContext http, int status, object body)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json; charset=utf-8";
        var bytes = body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Wire.Options);
        await http.Response.Body.WriteAsync(bytes);
    }
}
