/*
 * Picks brushes for a closed trade from a multi-binding of close price, stop loss, take profit and
 * comment, with the converter parameter choosing the target: 'Row' colors the row, 'TP' or 'SL'
 * colors that cell's foreground, and a trailing 'Bg' colors the cell background instead. The
 * comment decides the close reason first, and the close price is compared to each level within a
 * tolerance only when the comment names neither side or both. Every brush goes through
 * ResolveBrush, which prefers a themed resource over the hex fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters
{
    public class CloseReasonColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// Hex fallbacks, parsed only when the paired resource key below does not resolve to a
        /// brush. Both hit foregrounds share HitForegroundResourceKey, so TakeProfitColor and
        /// StopLossColor matter only when that resource is missing.
        /// </summary>
        public string TakeProfitColor { get; set; } = "#1A1A1A";
        public string StopLossColor { get; set; } = "#1A1A1A";
        public string DefaultColor { get; set; } = "#7A828C";
        public string TakeProfitIdleColor { get; set; } = "#2E8B2E";
        public string StopLossIdleColor { get; set; } = "#C62828";
        public string TakeProfitBackgroundColor { get; set; } = "#7ED77E";
        public string StopLossBackgroundColor { get; set; } = "#F5A8AA";
        public string RowProfitColor { get; set; } = "#C5E8C5";
        public string RowLossColor { get; set; } = "#F2C5C8";

        public string RowProfitResourceKey { get; set; } = "HistoryCloseRowProfitBrush";
        public string RowLossResourceKey { get; set; } = "HistoryCloseRowLossBrush";
        public string TakeProfitBackgroundResourceKey { get; set; } = "HistoryCloseTpCellBrush";
        public string StopLossBackgroundResourceKey { get; set; } = "HistoryCloseSlCellBrush";
        public string HitForegroundResourceKey { get; set; } = "HistoryCloseHitForegroundBrush";
        public string TakeProfitIdleResourceKey { get; set; } = "HistoryCloseTpIdleForegroundBrush";
        public string StopLossIdleResourceKey { get; set; } = "HistoryCloseSlIdleForegroundBrush";
        public string DefaultResourceKey { get; set; } = "HistoryCloseNeutralForegroundBrush";

        /// <summary>
        /// Values arrive as close, stop loss, take profit, comment, and any missing trailing entry
        /// counts as null.
        /// </summary>
        public object Convert(IList<object> values, Type targetType, object? parameter, CultureInfo culture)
        {
            var close = ToNullableDouble(values.Count > 0 ? values[0] : null);
            var stopLoss = ToNullableDouble(values.Count > 1 ? values[1] : null);
            var takeProfit = ToNullableDouble(values.Count > 2 ? values[2] : null);
            var comment = values.Count > 3 ? values[3]?.ToString() : null;
            var mode = parameter?.ToString();
            var useBackgroundNotForeground = mode != null
                && mode.EndsWith("Bg", StringComparison.OrdinalIgnoreCase);
            // Drops the suffix, so 'SLBg' becomes 'SL'. Mode is compared whole below, so 'RowBg'
            // skips the row branch and gets the side 'Row', which matches neither side.
            var effectiveSide = useBackgroundNotForeground ? mode![..^2] : mode;

            if (string.Equals(mode, "Row", StringComparison.OrdinalIgnoreCase))
            {
                // A comment naming exactly one side decides the row color. Otherwise the close
                // price is compared with each level.
                var (isTakeProfitComment, isStopLossComment) = ClassifyByComment(comment);

                if (!isTakeProfitComment && !isStopLossComment && close.HasValue)
                {
                    var closeValue = close.Value;
                    // Tolerance is 0.01% of the close, with a floor of 0.00001. A close of 1.2345
                    // allows 0.00012345, while a close of 0.05 would give 0.000005 and takes the
                    // floor instead. A level of zero or below never matches.
                    var epsilon = Math.Max(Math.Abs(closeValue) * 0.0001, 0.00001);
                    var closeEqualsTp = takeProfit.HasValue
                        && takeProfit.Value > 0
                        && Math.Abs(closeValue - takeProfit.Value) <= epsilon;
                    var closeEqualsSl = stopLoss.HasValue
                        && stopLoss.Value > 0
                        && Math.Abs(closeValue - stopLoss.Value) <= epsilon;

                    isTakeProfitComment = closeEqualsTp;
                    isStopLossComment = closeEqualsSl;
                }

                // TP is checked first, so a close matching both levels colors the row as profit.
                if (isTakeProfitComment)
                {
                    return ResolveBrush(RowProfitResourceKey, RowProfitColor);
                }

                if (isStopLossComment)
                {
                    return ResolveBrush(RowLossResourceKey, RowLossColor);
                }

                return Brushes.Transparent;
            }

            var explicitClassification = ClassifyByComment(comment);
            var isTakeProfit = explicitClassification.IsTakeProfitComment;
            var isStopLoss = explicitClassification.IsStopLossComment;
            var hasExplicitComment = isTakeProfit || isStopLoss;

            // An explicit comment skips the price test, so a TP comment leaves the SL cell idle
            // even when the close equals the stop loss.
            if (!hasExplicitComment)
            {
                if (!close.HasValue)
                {
                    // With no close price nothing was hit, so the result is a transparent
                    // background or the side's idle foreground.
                    return useBackgroundNotForeground
                        ? Brushes.Transparent
                        : IdleForeground(effectiveSide);
                }

                var value = close.Value;
                var epsilon = Math.Max(Math.Abs(value) * 0.0001, 0.00001);
                isTakeProfit = takeProfit.HasValue && takeProfit.Value > 0 && Math.Abs(value - takeProfit.Value) <= epsilon;
                isStopLoss = stopLoss.HasValue && stopLoss.Value > 0 && Math.Abs(value - stopLoss.Value) <= epsilon;

                // On a double match each cell keeps only the flag equal to its own effectiveSide,
                // and that comparison is exact here.
                if (isTakeProfit && isStopLoss)
                {
                    isTakeProfit = effectiveSide == "TP";
                    isStopLoss = effectiveSide == "SL";
                }
            }

            // A cell highlights only for its own side, so 'SLBg' with a take-profit close returns
            // Transparent.
            if (string.Equals(effectiveSide, "TP", StringComparison.OrdinalIgnoreCase) && isTakeProfit)
            {
                return useBackgroundNotForeground
                    ? ResolveBrush(TakeProfitBackgroundResourceKey, TakeProfitBackgroundColor)
                    : ResolveBrush(HitForegroundResourceKey, TakeProfitColor);
            }

            if (string.Equals(effectiveSide, "SL", StringComparison.OrdinalIgnoreCase) && isStopLoss)
            {
                return useBackgroundNotForeground
                    ? ResolveBrush(StopLossBackgroundResourceKey, StopLossBackgroundColor)
                    : ResolveBrush(HitForegroundResourceKey, StopLossColor);
            }

            return useBackgroundNotForeground
                ? Brushes.Transparent
                : IdleForeground(effectiveSide);
        }

        private IBrush IdleForeground(string? effectiveSide)
        {
            if (string.Equals(effectiveSide, "TP", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveBrush(TakeProfitIdleResourceKey, TakeProfitIdleColor);
            }

            if (string.Equals(effectiveSide, "SL", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveBrush(StopLossIdleResourceKey, StopLossIdleColor);
            }

            return ResolveBrush(DefaultResourceKey, DefaultColor);
        }

        /// <summary>
        /// A lookup exception, or a resource that is missing or not a brush, falls through to a new
        /// SolidColorBrush built from the fallback hex on each call.
        /// </summary>
        private static IBrush ResolveBrush(string resourceKey, string fallbackColor)
        {
            try
            {
                var app = Avalonia.Application.Current;
                if (app is not null && app.TryGetResource(resourceKey, app.ActualThemeVariant, out var resource)
                    && resource is IBrush brush)
                {
                    return brush;
                }
            }
            catch
            {
                // Resource resolution may not be safe outside UI contexts.
            }

            return new SolidColorBrush(Color.Parse(fallbackColor), 1.0);
        }

        /// <summary>
        /// Matches tag, phrase, slash and whole-word forms on invariant lower case. For example,
        /// 'Closed by SL' hits stop loss through the word 'sl'.
        /// </summary>
        private static (bool IsTakeProfitComment, bool IsStopLossComment) ClassifyByComment(string? comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
            {
                return (false, false);
            }

            var lowered = comment.ToLowerInvariant();
            var isTakeProfitComment = lowered.Contains("[tp]")
                || lowered.Contains("take profit")
                || lowered.Contains("takeprofit")
                || lowered.Contains("t/p")
                || HasWord(lowered, "tp");
            var isStopLossComment = lowered.Contains("[sl]")
                || lowered.Contains("stop loss")
                || lowered.Contains("stoploss")
                || lowered.Contains("s/l")
                || HasWord(lowered, "sl");

            // Both tokens together => ambiguous; caller falls back to numeric inference.
            return (isTakeProfitComment && !isStopLossComment, isStopLossComment && !isTakeProfitComment);
        }

        /// <summary>
        /// Accepts the first occurrence with no letter or digit on either side. 'tp' inside 'http'
        /// or 'tp2' is rejected, and 'tp' in 'hit tp.' is accepted.
        /// </summary>
        private static bool HasWord(string text, string word)
        {
            for (var start = text.IndexOf(word, StringComparison.Ordinal); start >= 0;
                 start = text.IndexOf(word, start + word.Length, StringComparison.Ordinal))
            {
                var leftBoundary = start == 0 || !char.IsLetterOrDigit(text[start - 1]);
                var end = start + word.Length;
                var rightBoundary = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (leftBoundary && rightBoundary)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Boxed numbers convert directly, and other values are parsed from their text with
        /// invariant culture and NumberStyles.Any, so '1,234.5' gives 1234.5. Unparsable text gives
        /// null, which the callers treat as no value.
        /// </summary>
        private static double? ToNullableDouble(object? value)
        {
            if (value is null)
            {
                return null;
            }

            return value switch
            {
                double d => d,
                float f => f,
                decimal m => (double)m,
                int i => i,
                long l => l,
                _ => double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : null
            };
        }
    }
}
