/*
 * Builds the string keys under which cached data is stored and looked up. Fixed keys name whole
 * collections, and dynamic keys add a lookup kind and a value to a collection name, in the form
 * collection:kind:value, so each kind of lookup gets its own namespace. The methods hold no state
 * and only join a private prefix with the value's string form, so the same input always gives the
 * same key.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Infrastructure.Caching
{
    /// <summary>
    /// Provides consistent cache key generation for all cacheable data
    /// </summary>
    public static class CacheKey
    {
        // Static keys
        public const string Ticks = "ticks";
        /// <summary>
        /// Each collection key also starts its matching dynamic prefixes, so 'positions' sits
        /// beside 'positions:id:...' and 'positions:account:...'.
        /// </summary>
        public const string Positions = "positions";
        public const string MarketOrders = "market_orders";
        public const string PendingOrders = "pending_orders";
        public const string SLTPOrders = "sltp_orders";
        public const string Symbols = "symbols";
        public const string SymbolParameters = "symbol_parameters";
        public const string GeneralParameters = "general_parameters";

        // Additional data repository keys
        public const string Alerts = "alerts";
        public const string Mails = "mails";
        public const string News = "news";
        /// <summary>
        /// AccountBalance and UserProfile have no matching prefix or method below, so only the
        /// fixed key exists for them.
        /// </summary>
        public const string AccountBalance = "account_balance";
        public const string UserProfile = "user_profile";

        // Prefixes for dynamic keys
        private const string TickSymbolPrefix = "ticks:symbol:";
        /// <summary>
        /// Ticks are keyed by symbol id and by symbol name under separate prefixes, so the two
        /// lookups never share a key even when an id and a name print as the same text.
        /// </summary>
        private const string TickSymbolNamePrefix = "ticks:name:";
        private const string PositionIdPrefix = "positions:id:";
        private const string PositionAccountPrefix = "positions:account:";
        private const string PositionSymbolPrefix = "positions:symbol:";
        private const string MarketOrderIdPrefix = "market_orders:id:";
        private const string MarketOrderAccountPrefix = "market_orders:account:";
        private const string PendingOrderIdPrefix = "pending_orders:id:";
        private const string PendingOrderAccountPrefix = "pending_orders:account:";
        private const string SLTPOrderIdPrefix = "sltp_orders:id:";
        private const string SLTPOrderAccountPrefix = "sltp_orders:account:";
        private const string SymbolIdPrefix = "symbols:id:";
        private const string SymbolNamePrefix = "symbols:name:";
        private const string SymbolParametersIdPrefix = "symbol_parameters:id:";

        // Additional data repository prefixes
        private const string AlertIdPrefix = "alerts:id:";
        private const string MailIdPrefix = "mails:id:";
        private const string NewsIdPrefix = "news:id:";

        // Methods for dynamic key generation
        public static string TickBySymbol(SymbolId symbolId) => $"{TickSymbolPrefix}{symbolId}";
        /// <summary>
        /// Names are used exactly as given, so differences in case or spacing give different keys;
        /// a null name interpolates as empty text, leaving just 'ticks:name:'.
        /// </summary>
        public static string TickBySymbolName(string symbolName) => $"{TickSymbolNamePrefix}{symbolName}";

        /// <summary>
        /// Value objects are interpolated directly, so the key text is their string form; a
        /// TicketId that prints as 1001 gives 'positions:id:1001'.
        /// </summary>
        public static string PositionById(TicketId positionId) => $"{PositionIdPrefix}{positionId}";
        public static string PositionsByAccount(AccountId accountId) => $"{PositionAccountPrefix}{accountId}";
        public static string PositionsBySymbol(SymbolId symbolId) => $"{PositionSymbolPrefix}{symbolId}";

        /// <summary>
        /// Order ids are plain longs, so 42 gives 'market_orders:id:42'. Market, pending and SLTP
        /// orders with the same number still get distinct keys through their prefixes.
        /// </summary>
        public static string MarketOrderById(long orderId) => $"{MarketOrderIdPrefix}{orderId}";
        public static string MarketOrdersByAccount(AccountId accountId) => $"{MarketOrderAccountPrefix}{accountId}";

        public static string PendingOrderById(long orderId) => $"{PendingOrderIdPrefix}{orderId}";
        public static string PendingOrdersByAccount(AccountId accountId) => $"{PendingOrderAccountPrefix}{accountId}";

        public static string SLTPOrderById(long orderId) => $"{SLTPOrderIdPrefix}{orderId}";
        public static string SLTPOrdersByAccount(AccountId accountId) => $"{SLTPOrderAccountPrefix}{accountId}";

        public static string SymbolById(SymbolId symbolId) => $"{SymbolIdPrefix}{symbolId}";
        public static string SymbolByName(string symbolName) => $"{SymbolNamePrefix}{symbolName}";
        /// <summary>
        /// Symbol parameters use the same SymbolId text as the symbol itself but sit under their
        /// own prefix, so the two entries never overwrite each other.
        /// </summary>
        public static string SymbolParametersById(SymbolId symbolId) => $"{SymbolParametersIdPrefix}{symbolId}";

        public static string AlertById(long alertId) => $"{AlertIdPrefix}{alertId}";
        public static string MailById(long mailId) => $"{MailIdPrefix}{mailId}";
        public static string NewsById(long newsId) => $"{NewsIdPrefix}{newsId}";
    }
}
