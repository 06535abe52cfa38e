using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Margin requirement calculation for hedged positions
/// </summary>
public enum EnMarginRequirementType
{
    /// <summary>
    /// Hedging option 1: Compute margin for one of two hedged positions
    /// Calculates only the higher margin when positions offset each other
    /// </summary>
    [EnumMember(Value = "0")]
    ComputeOneOfTwoHedgedPositions = 0,

    /// <summary>
    /// Hedging option 2: Do not compute margin requirement for hedged positions
    /// Zero margin requirement when selling and buying same amount
    /// </summary>
    [EnumMember(Value = "1")]
    DontComputeHedgedPositions = 1,

    /// <summary>
    /// Hedging option 3: Compute margin for both hedged positions
    /// Calculates margin for both positions regardless of hedging
    /// </summary>
    [EnumMember(Value = "2")]
    ComputeTheTwoHedgedPositions = 2
}
