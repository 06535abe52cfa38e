/*
 * One entry in an account's history, with a required ticket, type, time and amount, and many
 * nullable trade, price, fee and delivery fields. Its three date properties use
 * CustomDateTimeConverter through a Newtonsoft.Json attribute, so that date format applies only
 * when the object goes through Newtonsoft.Json, not System.Text.Json.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using Newtonsoft.Json;

namespace BriveTra.Core.Models.Trading.History
{
    public class AccountHistory
    {
        public AccountId AccountId { get; set; }
        public ulong Ticket { get; set; }
        public EnHistoryType Type { get; set; }

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime DateTime { get; set; }

        public SymbolId? SymbolId { get; set; }
        public string? SymbolName { get; set; }

        /// <summary>
        /// Amount is required while Side is nullable, so an entry without a side still carries an
        /// amount.
        /// </summary>
        public double Amount { get; set; }

        public EnSideType? Side { get; set; }

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? OpenTime { get; set; }

        public double? ReferenceSymbolPrice { get; set; }
        public double? OpenPrice { get; set; }
        public double? ClosePrice { get; set; }
        public double? TakeProfit { get; set; }
        public double? StopLoss { get; set; }
        public double? Commission { get; set; }
        public double? Intereset { get; set; }
        public double? ProfitLoss { get; set; }
        public string? Comment { get; set; }

        public string? Status { get; set; }
        public ulong? OpenTicket { get; set; }
        public ulong? CloseTicket { get; set; }
        public string? DeliveryProvider { get; set; }
        public double? OpenPositionAmount { get; set; }

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? OpenPositionTime { get; set; }

        public double? PositionOpenCommission { get; set; }
    }
}
