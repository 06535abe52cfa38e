/*
 * Splits a trading symbol name into base, quote and asset class, and turns those parts into
 * display texts for the specification view. Parse runs CleanName, then SplitBaseQuote, then
 * Classify; the Derive methods read only the resulting SymbolParts and fall back to "—" when a
 * part is missing or the class is Unknown. Classify lets the group hint text decide before the
 * symbol's own codes. The Format helpers render numbers with the invariant culture, using spaces
 * as thousands separators where FormatAmount is involved.
 */
using System.Globalization;

namespace GARVARIA.UI.ViewModels;

internal static partial class SymbolSpecDeriver
{
    /// <summary>
    /// Order matters because the first matching suffix wins: "BNBBUSD" splits as BNB and BUSD since
    /// BUSD is tried before USD, which would give BNBB.
    /// </summary>
    private static readonly string[] QuoteCurrencies =
    {
        "USDT", "USDC", "BUSD",
        "USD", "EUR", "JPY", "GBP", "CHF", "AUD", "NZD", "CAD",
        "CNH", "CNY", "HKD", "SGD", "ZAR", "TRY", "MXN",
        "NOK", "SEK", "DKK", "PLN", "RUB", "THB", "INR",
        "BTC", "ETH"
    };

    /// <summary>
    /// Matched against the base part only.
    /// </summary>
    private static readonly HashSet<string> CryptoBases = new(StringComparer.OrdinalIgnoreCase)
    {
        "BTC", "XBT", "ETH", "XRP", "LTC", "BCH", "ADA", "DOT", "DOGE", "SOL",
        "BNB", "TRX", "XLM", "EOS", "LINK", "UNI", "AVAX", "MATIC", "SHIB",
        "ATOM", "ETC", "FIL", "NEO", "DASH", "XMR", "ZEC", "AAVE", "ALGO",
        "XTZ", "MKR", "COMP", "SUSHI", "YFI", "SNX", "CRV", "LUNA", "FTT"
    };

    private static readonly Dictionary<string, string> MetalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["XAU"] = "Gold",
        ["XAG"] = "Silver",
        ["XPT"] = "Platinum",
        ["XPD"] = "Palladium"
    };

    /// <summary>
    /// Used only by Classify to recognise fiat pairs; it includes CZK, HUF and ILS, which are not
    /// quote suffixes, so such pairs split only through the six-letter fallback.
    /// </summary>
    private static readonly HashSet<string> FiatCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "USD", "EUR", "JPY", "GBP", "CHF", "AUD", "NZD", "CAD", "CNH", "CNY",
        "HKD", "SGD", "ZAR", "TRY", "MXN", "NOK", "SEK", "DKK", "PLN", "RUB",
        "THB", "INR", "CZK", "HUF", "ILS"
    };

    /// <summary>
    /// Matched against the whole cleaned name as well as the base, since names like "USOIL" have no
    /// quote part.
    /// </summary>
    private static readonly HashSet<string> EnergyTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "WTI", "BRENT", "UKOIL", "USOIL", "XBR", "XTI", "NGAS", "XNG"
    };

    internal readonly record struct SymbolParts(string Base, string Quote, AssetClass Class);

    internal enum AssetClass
    {
        Forex,
        Crypto,
        Metal,
        Energy,
        Index,
        Stock,
        Commodity,
        Unknown
    }

    public static SymbolParts Parse(string symbolName, string groupHint)
    {
        var clean = CleanName(symbolName);
        var (bse, quo) = SplitBaseQuote(clean);
        var cls = Classify(clean, bse, quo, groupHint);
        return new SymbolParts(bse, quo, cls);
    }

    /// <summary>
    /// Each class maps to one fixed code regardless of Base or Quote.
    /// </summary>
    public static string DeriveExchange(in SymbolParts parts) => parts.Class switch
    {
        AssetClass.Crypto => "XCCC",
        AssetClass.Forex => "FX",
        AssetClass.Metal => "XCEC",
        AssetClass.Energy => "XNYM",
        AssetClass.Index => "INDEX",
        AssetClass.Stock => "XNAS",
        AssetClass.Commodity => "XCBT",
        _ => "—"
    };

    public static string DeriveSector(in SymbolParts parts) => parts.Class switch
    {
        AssetClass.Crypto => "Crypto Currency",
        AssetClass.Forex => "Currency",
        AssetClass.Metal => "Metals",
        AssetClass.Energy => "Energy",
        AssetClass.Index => "Indexes",
        AssetClass.Stock => "Shares",
        AssetClass.Commodity => "Commodities",
        _ => "—"
    };

    public static string DeriveMarginCurrency(in SymbolParts parts) =>
        string.IsNullOrEmpty(parts.Base) ? "—" : parts.Base;

    public static string DeriveProfitCurrency(in SymbolParts parts) =>
        string.IsNullOrEmpty(parts.Quote) ? "—" : parts.Quote;

    /// <summary>
    /// Only Forex and Unknown depend on hasLeverageParams; Metal is always "Forex" and Crypto
    /// always "Forex No Leverage".
    /// </summary>
    public static string DeriveCalculation(in SymbolParts parts, bool hasLeverageParams) => parts.Class switch
    {
        AssetClass.Forex => hasLeverageParams ? "Forex" : "Forex No Leverage",
        AssetClass.Metal => "Forex",
        AssetClass.Crypto => "Forex No Leverage",
        AssetClass.Index => "CFD",
        AssetClass.Energy => "CFD",
        AssetClass.Stock => "CFD",
        AssetClass.Commodity => "CFD",
        _ => hasLeverageParams ? "Forex" : "Forex No Leverage"
    };

    public static string DeriveContractSizeDisplay(double contractSize, in SymbolParts parts)
    {
        var bse = !string.IsNullOrEmpty(parts.Base) ? parts.Base : string.Empty;
        var amount = FormatAmount(contractSize);
        // Example: 100000 with base EUR gives "100 000 EUR"; with an empty base only "100 000".
        return string.IsNullOrEmpty(bse) ? amount : $"{amount} {bse}";
    }

    private static (string bse, string quo) SplitBaseQuote(string clean)
    {
        // Names under four characters keep everything as base with no quote.
        if (clean.Length < 4)
            return (clean, string.Empty);

        foreach (var quote in QuoteCurrencies)
        {
            if (clean.Length <= quote.Length)
                continue;

            if (!clean.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
                continue;

            var baseCandidate = clean[..^quote.Length];
            // A suffix match needs at least two base characters, so "XUSD" is not split as X and
            // USD.
            if (baseCandidate.Length < 2)
                continue;

            return (baseCandidate, quote);
        }

        // Six letters with no known quote split 3/3, e.g. "EURHUF" gives EUR and HUF.
        if (clean.Length == 6 && clean.All(char.IsLetter))
            return (clean[..3], clean[3..]);

        // Otherwise the whole name is the base, e.g. "US500" with an empty quote.
        return (clean, string.Empty);
    }

    private static AssetClass Classify(string clean, string baseCcy, string quoteCcy, string groupHint)
    {
        // Hint checks run in order and the first hit wins, so a hint "Crypto Metals" yields
        // Crypto; "Indices" matches the index rule through "indic", and "fx" counts only as the
        // entire hint.
        var hint = (groupHint ?? string.Empty).ToLowerInvariant();

        if (hint.Contains("crypto")) return AssetClass.Crypto;
        if (hint.Contains("metal")) return AssetClass.Metal;
        if (hint.Contains("energ") || hint.Contains("oil") || hint.Contains("gas"))
            return AssetClass.Energy;
        if (hint.Contains("ind") && (hint.Contains("index") || hint.Contains("indic") || hint.Contains("indexes")))
            return AssetClass.Index;
        if (hint.Contains("share") || hint.Contains("stock") || hint.Contains("equit"))
            return AssetClass.Stock;
        if (hint.Contains("commodit")) return AssetClass.Commodity;
        if (hint.Contains("forex") || hint == "fx" || hint.Contains("major") || hint.Contains("minor"))
            return AssetClass.Forex;

        // Without a deciding hint, the codes are used: "XAUUSD" has base XAU and becomes Metal,
        // "USOIL" is an energy token as a whole name.
        if (MetalNames.ContainsKey(baseCcy)) return AssetClass.Metal;
        if (EnergyTokens.Contains(clean) || EnergyTokens.Contains(baseCcy)) return AssetClass.Energy;
        if (CryptoBases.Contains(baseCcy)) return AssetClass.Crypto;

        // Both sides must be fiat, so "EURHUF" becomes Forex while "ABCUSD" falls to Unknown.
        if (!string.IsNullOrEmpty(quoteCcy) && FiatCurrencies.Contains(baseCcy) && FiatCurrencies.Contains(quoteCcy))
            return AssetClass.Forex;

        // Any name left without a quote lands here, so "AAPL" with no hint becomes Index.
        if (string.IsNullOrEmpty(quoteCcy))
            return AssetClass.Index;

        return AssetClass.Unknown;
    }

    /// <summary>
    /// Upper case, without a broker suffix after a dot, hash or underscore ("EURUSD.m", "XAUUSD#")
    /// and without separators inside ("BTC/USD", "EUR-USD").
    /// </summary>
    private static string CleanName(string symbolName)
    {
        var name = (symbolName ?? string.Empty).Trim().ToUpperInvariant();
        // The cut is taken only after position 0, so a leading dot, hash or underscore stays; the
        // suffix is removed before separators are stripped, so "BTC-USD.x" becomes "BTCUSD".
        var cut = name.IndexOfAny(new[] { '.', '#', '_' });
        if (cut > 0)
            name = name[..cut];
        return name.Replace("/", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
    }

    public static string FormatAmount(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "—";

        // Values within 1e-9 of a whole number print without decimals, e.g. 100000 gives "100
        // 000"; others keep up to eight decimals, e.g. 1234.5678 gives "1 234.5678".
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return ((long)Math.Round(value)).ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

        return value.ToString("#,0.########", CultureInfo.InvariantCulture).Replace(',', ' ');
    }

    /// <summary>
    /// Always seven decimals: 1 gives "1.0000000".
    /// </summary>
    public static string FormatMarginRate(double value) => value.ToString("0.0000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounded to two decimals: -0.456 gives "-0.46".
    /// </summary>
    public static string FormatSwap(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    public static string FormatSwapType(string raw)
    {
        // A blank value is shown as "In points".
        if (string.IsNullOrWhiteSpace(raw))
            return "In points";

        var s = raw.Trim();
        var lowered = s.ToLowerInvariant();

        // Keywords are checked in this order, so "SWAP_BY_INTEREST" gives "By Interest" and
        // "ByMarginCurrency" gives "In money".
        if (lowered.Contains("interest")) return "By Interest";
        if (lowered.Contains("point")) return "In points";
        if (lowered.Contains("percent")) return "In percent";
        if (lowered.Contains("money") || lowered.Contains("currency")) return "In money";

        // Any other value is split at lower-to-upper boundaries and title-cased: "ByOpenPrice"
        // becomes "By Open Price".
        var spaced = System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ");
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(spaced.ToLowerInvariant());
    }

    /// <summary>
    /// Example: 7 gives "7 per lot".
    /// </summary>
    public static string FormatCommission(double value) => $"{FormatAmount(value)} per lot";

    public static string FormatSwapFactor(double value) => FormatAmount(value);
}
