using BriveTra.Client.Facades;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.StockModels;

namespace GARVARIA.Infrastructure.Services;

/// <summary>Candle history per symbol and timeframe, loaded from the trading client and kept current by live ticks.</summary>
public sealed class ChartDataService
{
    /// <summary>How many bars back a chart's history reaches.</summary>
    private const int HistoryCandles = 500;

    private readonly Dictionary<(string, int), List<ChartDataPoint>> _data = new();
    private readonly Dictionary<string, SymbolId> _symbolIds = new();
    private readonly SymbolCacheService _symbols;
    private MarketDataFacade? _tickSource;

    public ChartDataService(SymbolCacheService symbols)
    {
        _symbols = symbols;
    }

    /// <summary>
    /// Raised (on the tick's thread) with the symbol, the timeframe and the forming bar after a tick changed it or
    /// opened the next bar.
    /// </summary>
    public event Action<string, int, ChartDataPoint>? CandleUpdated;

    public List<ChartDataPoint> GetChartData(string symbolName, int timeframe)
    {
        lock (_data) return _data.TryGetValue((symbolName, timeframe), out var list) ? list.ToList() : new List<ChartDataPoint>();
    }

    /// <summary>
    /// Loads the symbol's history for the timeframe from the server (the latest bars up to now), keeps it for the
    /// live ticks of the symbol, which it subscribes, and returns it; without a client or symbol, what is kept.
    /// </summary>
    public async Task<List<ChartDataPoint>> LoadChartDataAsync(string symbolName, int timeframe)
    {
        var client = BriveTraClientService.Instance.Client;
        var symbol = _symbols.GetSymbol(symbolName);
        if (client == null || symbol == null) return GetChartData(symbolName, timeframe);

        ListenToTicks(client.MarketData);
        client.MarketData.SubscribeToSymbol(symbol.Id);

        var minutes = TimeframeRegistry.GetMinutes(timeframe);
        var to = DateTime.UtcNow;
        var response = await client.MarketData.GetChartHistoryAsync(new GetChartHistoryRequest
        {
            ClientId = client.Session.ClientId ?? default,
            SymbolId = symbol.Id,
            Period = minutes,
            From = to.AddMinutes(-(double)minutes * HistoryCandles),
            To = to
        });
        if (!response.Success || response.Data == null)
        {
            Journal.Add(JournalSource.Client, $"Chart history of {symbolName} {TimeframeRegistry.GetLabel(timeframe)} failed: {response.Message}");
            return GetChartData(symbolName, timeframe);
        }

        var points = response.Data.OrderBy(c => c.OpenTime)
            .Select(c => new ChartDataPoint(ToUtc(c.OpenTime).ToLocalTime(), c.Open, c.High, c.Low, c.Close))
            .ToList();
        lock (_data)
        {
            _symbolIds[symbolName] = symbol.Id;
            _data[(symbolName, timeframe)] = points;
        }
        return points.ToList();
    }

    public void ClearAll()
    {
        lock (_data)
        {
            _data.Clear();
            _symbolIds.Clear();
        }
    }

    private void ListenToTicks(MarketDataFacade marketData)
    {
        lock (_data)
        {
            if (ReferenceEquals(_tickSource, marketData)) return;
            if (_tickSource != null) _tickSource.TickReceived -= OnTick;
            marketData.TickReceived += OnTick;
            _tickSource = marketData;
        }
    }

    /// <summary>A bid tick moves the forming bar of each loaded timeframe of its symbol, or opens the next bar.</summary>
    private void OnTick(object? sender, MarketTickQuote tick)
    {
        var nowUtc = tick.Timestamp == default ? DateTime.UtcNow : ToUtc(tick.Timestamp);
        var bid = tick.Bid;
        var updated = new List<(string, int, ChartDataPoint)>();
        lock (_data)
        {
            foreach (var ((name, timeframe), list) in _data)
            {
                if (!_symbolIds.TryGetValue(name, out var id) || id != tick.SymbolId) continue;
                var last = list.Count > 0 ? list[^1] : null;
                var lastOpenUtc = last == null ? DateTime.MinValue : last.Time.ToUniversalTime();
                var openUtc = TimeframeRegistry.GetCandleOpenTime(nowUtc, timeframe, lastOpenUtc);
                ChartDataPoint bar;
                if (last != null && openUtc <= lastOpenUtc)
                {
                    bar = last with { High = Math.Max(last.High, bid), Low = Math.Min(last.Low, bid), Close = bid };
                    list[^1] = bar;
                }
                else
                {
                    bar = new ChartDataPoint(openUtc.ToLocalTime(), bid, bid, bid, bid);
                    list.Add(bar);
                }
                updated.Add((name, timeframe, bar));
            }
        }
        foreach (var (name, timeframe, bar) in updated)
            CandleUpdated?.Invoke(name, timeframe, bar);
    }

    /// <summary>Times on the wire are UTC; one read without a kind is taken as UTC.</summary>
    private static DateTime ToUtc(DateTime time)
        => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
}
