namespace BriveTra.Account.Balance
{
    /// <summary>
    /// Calculator for account balance and margin levels
    /// </summary>
    public sealed class BalanceCalculator
    {
        /// <summary>
        /// Calculates free margin: Free Margin = Equity - Used Margin
        /// </summary>
        public static double CalculateFreeMargin(double equity, double usedMargin)
        {
            // Rounded to 2 decimals; for example, equity 1000.456 with used margin 250.1 gives
            // 750.36. The result is negative when used margin exceeds equity.
            return Math.Round(equity - usedMargin, 2);
        }

        /// <summary>
        /// Calculates margin level percentage
        /// Margin Level = (Equity / Margin) * 100
        /// </summary>
        /// <returns>Margin level as percentage (0 = no margin used, >100 = healthy, less-equal Margin Call Level = margin call, less-equal Stop Out Level = stop out)</returns>
        public static double CalculateMarginLevel(double equity, double usedMargin)
        {
            // Zero or negative used margin returns 0 instead of dividing by zero. For example,
            // equity 500 with margin 400 gives 125.
            return usedMargin <= 0
                ? 0
                : Math.Round((equity / usedMargin) * 100, 2);
        }

        /// <summary>
        /// Determines if margin call level is reached
        /// </summary>
        public static bool IsMarginCallReached(double marginLevel, double marginCallLevel)
        {
            // A level of 0, meaning no margin is used, never triggers a margin call. Any positive
            // level at or below the threshold does.
            return marginLevel > 0 && marginLevel <= marginCallLevel;
        }

        /// <summary>
        /// Determines if stop out level is reached
        /// </summary>
        public static bool IsStopOutReached(double marginLevel, double stopOutLevel)
        {
            // The same rule as the margin call check, so a level at or below the stop-out level
            // also meets any higher margin call level.
            return marginLevel > 0 && marginLevel <= stopOutLevel;
        }
    }
}
