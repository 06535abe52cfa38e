using System.Diagnostics;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.ValueObject;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TradingServer;

namespace GARVARIA.Tests.Trading;

/// <summary>
/// The stand-in trading server on a free loopback port, with the random walk off so prices move only when a test sets them.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Each of these is resolved from App.Services on every access, so they can be used only after
    /// InitializeAsync has set App.
    /// </summary>
    public MarketSimulator Market => App.Services.GetRequiredService<MarketSimulator>();
    public TradingEngine Engine => App.Services.GetRequiredService<TradingEngine>();
    public EventBus Events => App.Services.GetRequiredService<EventBus>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, and a tick interval of 0 keeps quotes
        // fixed until a test sets them.
        App = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--Market:TickIntervalMs=0"]);
        await App.StartAsync();
        // Read after StartAsync so the address carries the port that was actually bound, not 0.
        BaseUrl = App.Urls.First();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public static readonly SymbolId EurUsd = new(1);
}

// The client works through process-wide singletons (symbol repository, tick service, session context),
// so every test that touches them runs in this one collection.
[CollectionDefinition("Singletons")]
public sealed class SingletonsCollection : ICollectionFixture<StandInServerFixture>
{
}

public abstract class ClientTestBase(StandInServerFixture server) : IAsyncLifetime
{
    protected readonly StandInServerFixture Server = server;
    /// <summary>
    /// Holds every client made by LoginAsync, so that DisposeAsync can clean up each one.
    /// </summary>
    private readonly List<BriveTraClient> _clients = [];

    protected async Task<BriveTraClient> LoginAsync(string user = "demo", string password = "demo123")
    {
        var client = ClientBuilder.Create(Server.BaseUrl, "").Build();
        _clients.Add(client);
        // Asserting the login result makes a rejected login fail the test here rather than at a
        // later trading call.
        Assert.NotNull(await client.LoginAsync(user, password));
        return client;
    }

    /// <summary>
    /// Polls every 20 ms. Once the time has passed, Assert.Fail throws, and that is what ends the
    /// loop.
    /// </summary>
    protected static async Task Until(Func<bool> condition, string what, int timeoutMs = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                Assert.Fail($"Timed out waiting for {what}");
            await Task.Delay(20);
        }
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Positions are closed before logout because the session's account id is needed for the call.
    /// Clients that never authenticated are only disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var client in _clients)
        {
            if (client.IsAuthenticated)
            {
                var accountId = client.Session.AccountId!.Value;
                await client.Trading.CloseAllMarketOrdersBatchAsync(accountId);
                await client.LogoutAsync();
            }
            client.Dispose();
        }
    }
}
