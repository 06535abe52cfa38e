// Stand-in for the broker's trading server: host setup, wire JSON options, seed loading and login sessions.
// Not the broker's code; it does the work itself from seed.json and its own in-memory state.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Notifications.News;
using Microsoft.AspNetCore.SignalR;

namespace TradingServer;

public static class StandInServer
{
    /// <summary>Builds the app; tests pass "--urls http://127.0.0.1:0" and read app.Urls after StartAsync.</summary>
    public static WebApplication Build(string[] args, string? seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        if (string.IsNullOrWhiteSpace(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");

        var path = seedPath ?? builder.Configuration["Seed:Path"] ?? "seed.json";
        if (!Path.IsPathRooted(path))
            path = Path.Combine(AppContext.BaseDirectory, path);

        builder.Services.AddSingleton(SeedData.Load(path));
        builder.Services.AddSingleton<SessionStore>();
        builder.Services.AddSingleton<EventBus>();
        builder.Services.AddSingleton<MarketSimulator>();
        builder.Services.AddSingleton<TradingEngine>();
        builder.Services.AddSingleton<TickBroadcaster>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TickBroadcaster>());
        builder.Services.AddHostedService<MarketTicker>();
        builder.Services.AddSignalR().AddJsonProtocol(o => Wire.Configure(o.PayloadSerializerOptions));

        var app = builder.Build();
        // Resolve the engine and the tick broadcaster now so they hear price changes from the start.
        app.Services.GetRequiredService<TradingEngine>();
        app.Services.GetRequiredService<TickBroadcaster>();
        var sessions = app.Services.GetRequiredService<SessionStore>();
        var bus = app.Services.GetRequiredService<EventBus>();

        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.Value == "/ws/stream=events")
            {
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                var token = ctx.Request.Headers.Authorization.ToString();
                if (string.IsNullOrWhiteSpace(token))
                    token = ctx.Request.Query["access_token"].ToString();
                var session = sessions.Validate(token);
                if (session == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(
                    ctx.RequestAborted, app.Lifetime.ApplicationStopping);
                await bus.RunAsync(ws, session, cts.Token);
                return;
            }
            if (ctx.Request.Path.StartsWithSegments("/hubs/marketdata") &&
                sessions.Validate(MarketDataHub.TokenOf(ctx)) == null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapHub<MarketDataHub>("/hubs/marketdata");
        Api.Map(app);
        Hosts.Map(app);
        Assistant.Map(app);
        return app;
    }
}

/// <summary>JSON as the client writes and reads it: case-insensitive, numbers from strings, enums read as
/// names (any case) or numbers and written as numbers.</summary>
public static class Wire
{
    public static readonly JsonSerializerOptions Options = Configure(new JsonSerializerOptions());

    public static JsonSerializerOptions Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        o.PropertyNameCaseInsensitive = true;
        o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        o.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        o.ReadCommentHandling = JsonCommentHandling.Skip;
        o.AllowTrailingCommas = true;
        o.Converters.Add(new LenientEnumConverter());
        return o;
    }

    public static DateTime Utc(DateTime d) => d.Kind switch
    {
        DateTimeKind.Local => d.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(d, DateTimeKind.Utc),
        _ => d
    };

    private sealed class LenientEnumConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type t) => t.IsEnum;

        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o)
            => (JsonConverter)Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(t))!;
    }

    private sealed class EnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
        {
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var n))
                return (T)Enum.ToObject(typeof(T), n);
            if (reader.TokenType == JsonTokenType.String)
            {
                var s = reader.GetString() ?? "";
                if (long.TryParse(s, out var m))
                    return (T)Enum.ToObject(typeof(T), m);
                if (Enum.TryParse<T>(s.Replace("_", "", StringComparison.Ordinal), true, out var v) ||
                    Enum.TryParse(s, true, out v))
                    return v;
            }
            throw new JsonException($"Cannot read {typeof(T).Name} from {reader.TokenType}.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o)
            => writer.WriteNumberValue(Convert.ToInt64(value));
    }
}

/// <summary>A refused request: HTTP status plus {"errorCode","message"}.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class SeedUser
{
    public ulong Id { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string InvestorPassword { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public List<SeedAccount> Accounts { get; set; } = [];
    public List<SymbolParameters>? SymbolParameters { get; set; }
}

public sealed class SeedAccount
{
    public ulong Id { get; set; }
    public double Balance { get; set; }
    public double Credit { get; set; }
    public bool Demo { get; set; }
    public EnAccountType AccountType { get; set; } = EnAccountType.NormalAccount;
}

public sealed class SeedData
{
    public string CompanyName { get; set; } = "Stand-in Broker";
    public List<SeedUser> Users { get; set; } = [];
    public List<Symbol> Symbols { get; set; } = [];
    public List<SymbolsGroup> SymbolGroups { get; set; } = [];
    public List<SymbolParameters> SymbolParameters { get; set; } = [];
    public GeneralParameters GeneralParameters { get; set; } = new();
    public Dictionary<string, double> Volatility { get; set; } = [];
    public List<NewsItem> News { get; set; } = [];

    public static SeedData Load(string path)
        => JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), Wire.Options)
           ?? throw new InvalidDataException($"Seed file {path} is empty.");

    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Options), Wire.Options)!;
}

/// <summary>One login: survives token refreshes; holds the events-socket account subscriptions.</summary>
public sealed class Session
{
    public required UserRecord User { get; init; }
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime AccessExpiry { get; set; }
    public DateTime RefreshExpiry { get; set; }
    public bool Closed { get; set; }
    /// <summary>Accounts subscribed through /api/WebSocket/Subscribe (guarded by the engine gate).</summary>
    public HashSet<ulong> Accounts { get; } = [];
}

/// <summary>Opaque random tokens kept in a table: access token → session, refresh token → session.</summary>
public sealed class SessionStore(TradingEngine engine, IConfiguration config)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _byAccess = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _byRefresh = new(StringComparer.Ordinal);

    public int TokenMinutes => config.GetValue("Auth:TokenExpiryMinutes", 120);
    private int RefreshMinutes => config.GetValue("Auth:RefreshTokenExpiryMinutes", 1440);

    public Session? Login(string? userName, string? password)
    {
        var user = engine.CheckPassword(userName, password);
        if (user == null)
            return null;
        var session = new Session { User = user };
        Issue(session);
        return session;
    }

    public Session? Validate(string? token)
    {
        token = Strip(token);
        if (string.IsNullOrEmpty(token))
            return null;
        lock (_gate)
            return _byAccess.TryGetValue(token, out var s) && !s.Closed && s.AccessExpiry > DateTime.UtcNow ? s : null;
    }

    public Session? Refresh(string? refreshToken)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(refreshToken) || !_byRefresh.TryGetValue(refreshToken, out var s) ||
                s.Closed || s.RefreshExpiry <= DateTime.UtcNow)
                return null;
            Issue(s);
            return s;
        }
    }

    public void Logout(Session s)
    {
        lock (_gate)
        {
            _byAccess.Remove(s.AccessToken);
            _byRefresh.Remove(s.RefreshToken);
            s.Closed = true;
        }
    }

    private void Issue(Session s)
    {
        lock (_gate)
        {
            _byAccess.Remove(s.AccessToken);
            _byRefresh.Remove(s.RefreshToken);
            s.AccessToken = NewToken();
            s.RefreshToken = NewToken();
            s.AccessExpiry = DateTime.UtcNow.AddMinutes(TokenMinutes);
            s.RefreshExpiry = DateTime.UtcNow.AddMinutes(RefreshMinutes);
            _byAccess[s.AccessToken] = s;
            _byRefresh[s.RefreshToken] = s;
        }
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string? Strip(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;
        header = header.Trim();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : header;
    }
}
