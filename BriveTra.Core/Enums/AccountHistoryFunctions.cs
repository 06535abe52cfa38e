using BriveTra.Core.Exceptions;

namespace BriveTra.Core.Enums;

/// <summary>
/// Account history transaction types
/// </summary>
public static class AccountHistoryFunctions
{
    /// <summary>
    /// Gets display string for history type
    /// </summary>
    /// <param name="type">History type</param>
    /// <returns>Human-readable string</returns>
    public static string GetHistoryTypeString(EnHistoryType type)
    {
        // Values outside the listed members, such as integers cast from unknown server data, map
        // to Unknown instead of throwing.
        return type switch
        {
            EnHistoryType.New => "New",
            EnHistoryType.Deposit => "Deposit",
            EnHistoryType.Adjustment => "Adjustment",
            EnHistoryType.CreditIn => "CreditIn",
            EnHistoryType.Withdrawal => "Withdrawal",
            EnHistoryType.CreditOut => "CreditOut",
            EnHistoryType.SellLimit => "SellLimit",
            EnHistoryType.BuyLimit => "BuyLimit",
            EnHistoryType.BuyStop => "BuyStop",
            EnHistoryType.SellStop => "SellStop",
            EnHistoryType.Close => "Close",
            EnHistoryType.SLTP => "SLTP",
            EnHistoryType.Delivery => "Delivery",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Checks if history type is a financial transaction
    /// </summary>
    /// <param name="type">History type</param>
    /// <returns>True if financial transaction</returns>
    public static bool IsTransactionType(EnHistoryType type)
    {
        // Only balance and credit movements count; order, close, SL/TP, delivery and New entries
        // return false.
        return type == EnHistoryType.Deposit ||
               type == EnHistoryType.Withdrawal ||
               type == EnHistoryType.CreditIn ||
               type == EnHistoryType.CreditOut ||
               type == EnHistoryType.Adjustment;
    }
}
