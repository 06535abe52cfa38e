using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Parameters;

/// <summary>
/// Represents symbol-specific trading parameters and settings
/// </summary>
public sealed class SymbolParameters
{
    /// <summary>
    /// Gets or sets unique parameters identifier
    /// </summary>
    [ScaffoldColumn(false)]
    public ulong Id { get; set; }

    /// <summary>
    /// Gets or sets client identifier who owns these parameters
    /// </summary>
    public ClientId ClientId { get; set; }

    /// <summary>
    /// Gets or sets symbol identifier these parameters apply to
    /// </summary>
    public SymbolId SymbolId { get; set; }

    #region  Spread

    /// <summary>
    /// Gets or sets spread type (Fixed or Floating)
    /// </summary>
    [Required(ErrorMessage = "Spread type is required")]
    public EnSpreadType SpreadType { get; set; }

    /// <summary>
    /// Gets or sets spread value in points
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Spread value cannot be negative")]
    public int SpreadValue { get; set; }

    /// <summary>
    /// Gets or sets spread bid balance in points
    /// </summary>
    public int SpreadBidBalance { get; set; }

    /// <summary>
    /// Gets or sets spread ask balance in points
    /// </summary>
    public int SpreadAskBalance { get; set; }

    #endregion

    #region Offset

    /// <summary>
    /// Gets or sets offset of limit order from market price in points
    /// </summary>
    public int LimitOffset { get; set; }

    /// <summary>
    /// Gets or sets offset of stop order from market price in points
    /// </summary>
    public int StopOffset { get; set; }

    #endregion

    #region Margin

    /// <summary>
    /// Gets or sets initial margin type (Value or Percentage)
    /// </summary>
    public EnInitialMarginType InitialMarginType { get; set; }

    /// <summary>
    /// Gets or sets initial margin value (monetary value or percentage)
    /// </summary>
    public double InitialMargin { get; set; }

    /// <summary>
    /// Gets or sets reference symbol identifier for margin conversion
    /// </summary>
    /// <remarks>
    /// Used when symbol currency differs from account currency.
    /// Required for cross-currency margin calculation.
    /// </remarks>
    public long InitialMarginReferenceSymbol { get; set; }

    /// <summary>
    /// Gets or sets reference symbol calculation method
    /// </summary>
    public EnReferenceSymbolCalculationType InitialMarginReferenceSymbolCalculationType { get; set; }

    /// <summary>
    /// Gets or sets maintenance margin value
    /// </summary>
    /// <remarks>
    /// Also defines stop-loss level:
    /// Minimum price change before losing maintenance margin:
    /// Maintenance Margin Value = Quantity * Change Amount * Currency Conversion Rate
    /// <para>Change Amount = Maintenance Margin Value / (Quantity * Currency Conversion Rate)</para>
    /// </remarks>
    public double MaintenanceMargin { get; set; }

    #endregion

    #region General

    /// <summary>
    /// Gets or sets whether symbol is visible to client
    /// </summary>
    public bool Visible { get; set; }

    #endregion

    #region Commission

    /// <summary>
    /// Gets or sets commission type for opening trades
    /// </summary>
    public EnCommissionType OpenCommissionType { get; set; }

    /// <summary>
    /// Gets or sets commission type for closing trades
    /// </summary>
    public EnCommissionType CloseCommissionType { get; set; }

    /// <summary>
    /// Gets or sets commission rate to charge for opening trades
    /// </summary>
    public double? OpenCommissionValue { get; set; }

    /// <summary>
    /// Gets or sets commission rate to charge for closing trades
    /// </summary>
    public double? CloseCommissionValue { get; set; }

    #endregion

    #region Trading limits

    /// <summary>
    /// Gets or sets maximum amount per deal
    /// </summary>
    /// <remarks>
    /// Maximum Amount = Volume * Price * Contract Size
    /// </remarks>
    public double MaximumAmountPerDeal { get; set; }

    /// <summary>
    /// Gets or sets minimum amount per deal
    /// </summary>
    /// <remarks>
    /// Minimum Amount = Volume * Price * Contract Size
    /// </remarks>
    public double MinimumAmountPerDeal { get; set; }

    #endregion

    #region Auto broker

    /// <summary>
    /// Gets or sets auto broker setting for market orders
    /// </summary>
    public EnAutoBrokerType MarketAutoBroker { get; set; }

    /// <summary>
    /// Gets or sets threshold value for market order auto broker
    /// </summary>
    public double? MarketAutoBrokerLessThanValue { get; set; }

    /// <summary>
    /// Gets or sets auto broker setting for limit and stop orders
    /// </summary>
    public EnAutoBrokerType LimitStopAutoBroker { get; set; }

    /// <summary>
    /// Gets or sets threshold value for limit/stop order auto broker
    /// </summary>
    public double? LimitStopAutoBrokerLessThanValue { get; set; }

    #endregion

    #region Quantity

    /// <summary>
    /// Gets or sets whether maximum quantity limit is enabled
    /// </summary>
    public bool MaxQuantityIsEnabled { get; set; }

    /// <summary>
    /// Gets or sets maximum quantity if limit is enabled
    /// </summary>
    public double? MaxQuantity { get; set; }

    #endregion

    /// <summary>
    /// Gets or sets the server's fields that have no property here (read by name in the UI)
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
