/*
 * Holds one client's general settings as a flat, mutable set of properties with no logic or
 * validation of its own. It covers account number prefix and postfix, automatic liquidation
 * limits, interest, hedging and margin options, session and OTP switches, statement, news and SMS
 * options, and four share percentages. Nothing in the code ties a switch to the values it governs,
 * so keeping them consistent is up to whoever fills or reads the object.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Parameters;

public sealed class GeneralParameters
{
    public ClientId ClientId { get; set; }

    public string AccountIdPostfix { get; set; }
    public string AccountIdPrefix { get; set; }

    public bool AutoLiquidation { get; set; }
    /// <summary>
    /// Each liquidation point has its own type field beside it; the two are set separately and
    /// nothing here checks one against the other.
    /// </summary>
    public double MaximumLiquidationPoint { get; set; }
    public EnMaximumLiquidationType MaximumLiquidationType { get; set; }
    public double MinimumLiquidationPoint { get; set; }
    public EnMinimumLiquidationType MinimumLiquidationType { get; set; }

    public bool EnableInterest { get; set; }
    public EnComputeInterest ComputeInterest { get; set; }

    public bool EnableHedging { get; set; }
    public EnMarginRequirementType MarginRequirementType { get; set; }

    public bool ValidateMoneyBeforeClosingPositions { get; set; }

    public TimeSpan GMTOffset { get; set; }

    public bool EnableOTP { get; set; }
    public bool EnableMultiSessions { get; set; }

    public bool EnableDailyEmailStatement { get; set; }
    public bool EnableWeeklyEmailStatement { get; set; }
    public bool EnableMonthlyEmailStatement { get; set; }

    public bool EnableNews { get; set; }
    public string PrivateSliderNewsContent { get; set; }

    public bool EnableSMSScheduling { get; set; }
    public bool EnableSMSAlert { get; set; }

    public string StatementHeader { get; set; }
    public string StatementFooter { get; set; }

    public double Percentage1Admin { get; set; }
    public double Percentage2SuperMaster { get; set; }
    public double Percentage3Master { get; set; }
    public double Percentage4Agent { get; set; }

    public double MarginCallPoint { get; set; }
}
