// Stand-in for the broker's trading server: price feed. A random walk per symbol (or quotes set by tests through
// SetQuote), session high/low, minute bars of the live prices and candles built from them; candles before the
// server started come from a deterministic backward walk that ends at the starting price.
using System.Text.Json;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace TradingServer;

public sealed class MarketSimulator
{
    /// <summary>An immutable snapshot of one symbol's price.</summary>
    public sealed record Quote(SymbolId Id, string Name, int Digits, double Bid, double Ask,
        double High, double Low, double Open, DateTime Time);

    private sealed class Bar
    {
        public long Minute;
        public double O, H, L, C;
        public int Ticks;
    }

    private sealed class Walk
    {
        public required Symbol Def;
        public required Quote Quote;
        public double Spread, Sigma, StartBid;
        public readonly List<Bar> Bars = [];
        public readonly Dictionary<int, List<Candle>> Past = [];
    }

    private const int MaxCandles = 5000;
    private const int MaxPastCandles = 50000;

    private readonly object _gate = new();
    private readonly Dictionary<SymbolId, Walk> _walks = [];
    private readonly List<SymbolsGroup> _groups;
    private readonly Random _rng;
    private readonly long _startMinute;

    /// <summary>Raised after every price change (walk step or SetQuote), outside the simulator's lock.</summary>
    public event Action<IReadOnlyList<Quote>>? PricesChanged;

    public DateTime StartTime { get; }
    public int TickIntervalMs { get; }

    public MarketSimulator(SeedData seed, IConfiguration config)
    {
        TickIntervalMs = config.GetValue("Market:TickIntervalMs", 500);
        var randomSeed = config.GetValue<int?>("Market:RandomSeed");
        _rng = randomSeed is int rs ? new Random(rs) : new Random();
        StartTime = DateTime.UtcNow;
        _startMinute = Minute(StartTime);
        _groups = seed.SymbolGroups;
        foreach (var s in seed.Symbols)
        {
            _walks[s.Id] = new Walk
            {
                Def = s,
                Quote = new Quote(s.Id, s.Name, s.Digits, s.Bid, s.Ask, s.Bid, s.Bid, s.Bid, StartTime),
                Spread = Math.Max(0, Math.Round(s.Ask - s.Bid, s.Digits)),
                Sigma = seed.Volatility.GetValueOrDefault(s.Name, 0.0001),
                StartBid = s.Bid
            };
        }
    }

    public IReadOnlyList<SymbolsGroup> Groups => _groups;

    public Symbol? GetSymbol(SymbolId id) => _walks.TryGetValue(id, out var w) ? w.Def : null;

    public Symbol? GetSymbol(string? name)
        => _walks.Values.FirstOrDefault(w => string.Equals(w.Def.Name, name, StringComparison.OrdinalIgnoreCase))?.Def;

    public IEnumerable<Symbol> Definitions => _walks.Values.Select(w => w.Def);

    public Quote? GetQuote(SymbolId id)
    {
        lock (_gate)
            return _walks.TryGetValue(id, out var w) ? w.Quote : null;
    }

    public DateTime LastTickTime
    {
        get { lock (_gate) return _walks.Values.Select(w => w.Quote.Time).DefaultIfEmpty(StartTime).Max(); }
    }

    /// <summary>A copy of the symbol with its current bid/ask/high/low.</summary>
    public Symbol Snapshot(Symbol def)
    {
        var q = GetQuote(def.Id)!;
        var copy = JsonSerializer.Deserialize<Symbol>(JsonSerializer.SerializeToUtf8Bytes(def, Wire.Options), Wire.Options)!;
        copy.Bid = q.Bid;
        copy.Ask = q.Ask;
        copy.High = q.High;
        copy.Low = q.Low;
        copy.Open = q.Open;
        copy.Close = q.Bid;
        copy.Last = q.Bid;
        copy.LastQuoteTime = q.Time;
        return copy;
    }

    /// <summary>Test hook: sets a symbol's price exactly; the engine reacts as on a walk step.</summary>
    public void SetQuote(SymbolId id, double bid, double ask)
    {
        Quote q;
        lock (_gate)
        {
            if (!_walks.TryGetValue(id, out var w))
                throw new ArgumentException($"Unknown symbol {id}.", nameof(id));
            q = Apply(w, bid, ask, DateTime.UtcNow);
        }
        PricesChanged?.Invoke([q]);
    }

    /// <summary>One random-walk step for every symbol (the ticker calls it every Market:TickIntervalMs).</summary>
    public void Step()
    {
        var changed = new List<Quote>();
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            foreach (var w in _walks.Values)
            {
                var mid = (w.Quote.Bid + w.Quote.Ask) / 2 * Math.Exp(w.Sigma * Gauss(_rng));
                var bid = Math.Round(mid - w.Spread / 2, w.Def.Digits);
                var ask = Math.Round(bid + w.Spread, w.Def.Digits);
                if (bid > 0)
                    changed.Add(Apply(w, bid, ask, now));
            }
        }
        if (changed.Count > 0)
            PricesChanged?.Invoke(changed);
    }

    private static Quote Apply(Walk w, double bid, double ask, DateTime time)
    {
        w.Quote = w.Quote with
        {
            Bid = bid, Ask = ask, Time = time,
            High = Math.Max(w.Quote.High, bid), Low = Math.Min(w.Quote.Low, bid)
        };
        var minute = Minute(time);
        var last = w.Bars.Count > 0 ? w.Bars[^1] : null;
        if (last != null && last.Minute == minute)
        {
            last.H = Math.Max(last.H, bid);
            last.L = Math.Min(last.L, bid);
            last.C = bid;
            last.Ticks++;
        }
        else
        {
            w.Bars.Add(new Bar { Minute = minute, O = bid, H = bid, L = bid, C = bid, Ticks = 1 });
            if (w.Bars.Count > 60000)
                w.Bars.RemoveRange(0, 10000);
        }
        return w.Quote;
    }

    public static long Minute(DateTime t) => (long)Math.Floor((Wire.Utc(t) - DateTime.UnixEpoch).TotalMinutes);

    /// <summary>Bid candles of <paramref name="period"/> minutes whose index (minutes since 1970 / period)
    /// lies in [fromIndex, toIndex]; never past the current candle, at most 5000.</summary>
    public List<Candle> Candles(SymbolId id, int period, long fromIndex, long toIndex)
    {
        if (period <= 0)
            period = 1;
        var result = new List<Candle>();
        lock (_gate)
        {
            if (!_walks.TryGetValue(id, out var w))
                return result;
            var nowIndex = Minute(DateTime.UtcNow) / period;
            toIndex = Math.Min(toIndex, nowIndex);
            if (toIndex - fromIndex + 1 > MaxCandles)
                fromIndex = toIndex - MaxCandles + 1;
            if (fromIndex > toIndex)
                return result;

            var startIndex = _startMinute / period;
            if (fromIndex < startIndex)
            {
                var past = Past(w, period, startIndex, Math.Min(startIndex - fromIndex, MaxPastCandles));
                for (var k = fromIndex; k <= Math.Min(toIndex, startIndex - 1); k++)
                {
                    var j = startIndex - 1 - k;
                    if (j < past.Count)
                        result.Add(past[(int)j]);
                }
            }

            if (toIndex >= startIndex)
            {
                var prev = w.StartBid;
                var bi = 0;
                for (var k = startIndex; k <= toIndex; k++)
                {
                    long m0 = k * period, m1 = m0 + period;
                    double o = prev, h = o, l = o, c = o;
                    long ticks = 0;
                    while (bi < w.Bars.Count && w.Bars[bi].Minute < m1)
                    {
                        var b = w.Bars[bi++];
                        if (b.Minute < m0)
                            continue;
                        h = Math.Max(h, b.H);
                        l = Math.Min(l, b.L);
                        c = b.C;
                        ticks += b.Ticks;
                    }
                    prev = c;
                    if (k >= fromIndex)
                        result.Add(MakeCandle(w, period, k, o, h, l, c, ticks, k < nowIndex));
                }
            }
        }
        return result;
    }

    /// <summary>Candles before the start, newest first: index j is candle startIndex-1-j. Each candle's close
    /// is the next one's open, the newest closes at the starting bid.</summary>
    private static List<Candle> Past(Walk w, int period, long startIndex, long needed)
    {
        if (!w.Past.TryGetValue(period, out var list))
            w.Past[period] = list = [];
        var digits = w.Def.Digits;
        var sigma = w.Sigma * Math.Sqrt(120.0 * period);
        while (list.Count < needed)
        {
            var k = startIndex - 1 - list.Count;
            var close = list.Count == 0 ? w.StartBid : list[^1].Open;
            var rng = new Random(unchecked((int)(w.Def.Id.Value * 1000003UL) ^ (period * 7919) ^ (int)k));
            var open = Math.Round(close / Math.Exp(sigma * Gauss(rng)), digits);
            var high = Math.Round(Math.Max(open, close) * (1 + Math.Abs(Gauss(rng)) * sigma * 0.5), digits);
            var low = Math.Round(Math.Min(open, close) * (1 - Math.Abs(Gauss(rng)) * sigma * 0.5), digits);
            list.Add(MakeCandle(w, period, k, open, high, low, close, 20 + rng.Next(200), true));
        }
        return list;
    }

    private static Candle MakeCandle(Walk w, int period, long index, double o, double h, double l, double c,
        long ticks, bool complete)
    {
        var openTime = DateTime.UnixEpoch.AddMinutes(index * period);
        return new Candle
        {
            SymbolId = w.Def.Id,
            SymbolName = w.Def.Name,
            OpenTime = openTime,
            CloseTime = openTime.AddMinutes(period),
            TimeFrame = period,
            Open = o,
            High = h,
            Low = l,
            Close = c,
            Volume = ticks,
            TickCount = ticks,
            IsComplete = complete
        };
    }

    private static double Gauss(Random r)
    {
        var u1 = 1.0 - r.NextDouble();
        var u2 = r.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }
}
