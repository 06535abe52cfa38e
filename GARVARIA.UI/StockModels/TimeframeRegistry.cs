/*
 * Maps integer period codes to timeframe entries from TimeframeManagerWindow.AllTimeframes and
 * derives labels, minute lengths, interval strings, toolbar actions and candle open times from
 * them. Every lookup rescans that collection with FirstOrDefault, so the first match on period,
 * action, title or minutes wins. SortWeight serves as the timeframe length in minutes throughout.
 * Unknown periods fall back to one-minute values, and reverse lookups return -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.StockModels
{
    public static class TimeframeRegistry
    {
        /// <summary>
        /// Sorts and copies into a new list on each access, so callers get a snapshot of the
        /// collection at that moment.
        /// </summary>
        public static IReadOnlyList<Views.ToolsMenu.TimeframeDefinition> AllOrderedByDuration =>
            Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes.OrderBy(t => t.SortWeight).ToList();

        public static IReadOnlyCollection<string> AllLabels =>
            Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes.Select(t => t.Title).ToList();

        public static Views.ToolsMenu.TimeframeDefinition GetByPeriod(int period)
        {
            return Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes
                .FirstOrDefault(t => t.Period == period);
        }

        public static string GetLabel(int period) => GetByPeriod(period)?.Title ?? "M1";

        public static string GetDescription(int period) => GetByPeriod(period)?.Description ?? GetLabel(period);

        public static int GetMinutes(int period) => GetByPeriod(period)?.SortWeight ?? 1;

        public static string GetIntervalString(int period)
        {
            var tf = GetByPeriod(period);
            if (tf == null) return "1m";

            // Integer division truncates: 240 gives "4h", but 90 gives "1h". Only 1440, 10080 and
            // 43200 get fixed suffixes; any other value of 1440 or more, such as 2880, reaches the
            // last arm as "2880m".
            return tf.SortWeight switch
            {
                < 60 => $"{tf.SortWeight}m",
                < 1440 => $"{tf.SortWeight / 60}h",
                1440 => "1d",
                10080 => "1w",
                43200 => "1mn",
                _ => $"{tf.SortWeight}m"
            };
        }

        /// <summary>
        /// The long literal makes the product 64-bit, and an unknown period yields 60000.
        /// </summary>
        public static long GetIntervalMs(int period) => GetMinutes(period) * 60000L;

        public static ChartToolbarAction GetAction(int period)
        {
            return GetByPeriod(period)?.Action ?? ChartToolbarAction.OneMinute;
        }

        public static int GetPeriodFromAction(ChartToolbarAction action)
        {
            var entry = Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => t.Action == action);
            return entry?.Period ?? -1;
        }

        public static int GetPeriodFromLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return -1;

            var entry = Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes
                .FirstOrDefault(t => string.Equals(t.Title, label, StringComparison.OrdinalIgnoreCase));
            return entry?.Period ?? -1;
        }

        public static int GetPeriodFromMinutes(int minutes)
        {
            var entry = Views.ToolsMenu.TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => t.SortWeight == minutes);
            return entry?.Period ?? -1;
        }

        public static DateTime GetCandleOpenTime(DateTime now, int period, DateTime lastCandleOpen)
        {
            switch (period)
            {
                case 8:
                {
                    var weekTicks = TimeSpan.FromDays(7).Ticks;
                    // Advances from the previous open in whole seven-day steps: with now ten days
                    // after lastCandleOpen, diff/weekTicks is 1, giving lastCandleOpen plus seven
                    // days. Without an earlier valid open, it falls back to calendar alignment.
                    if (lastCandleOpen > DateTime.MinValue && now >= lastCandleOpen)
                    {
                        long diff = now.Ticks - lastCandleOpen.Ticks;
                        return lastCandleOpen.AddTicks((diff / weekTicks) * weekTicks);
                    }

                    var todayStart = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, now.Kind);
                    // Renumbers days so Monday is 0: Sunday (0) goes back 6 days and Wednesday (3)
                    // back 2, both landing on Monday.
                    int dayOffset = ((int)todayStart.DayOfWeek + 6) % 7;
                    return todayStart.AddDays(-dayOffset);
                }

                case 9:
                    return new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind);

                default:
                {
                    // Floors now to a multiple of the period length in ticks, so with 15 minutes
                    // 10:37 becomes 10:30. The next line guards against a zero or negative
                    // SortWeight reaching the modulo.
                    var tickInterval = TimeSpan.FromMinutes(GetMinutes(period)).Ticks;
                    if (tickInterval <= 0) tickInterval = TimeSpan.FromMinutes(1).Ticks;
                    return new DateTime(now.Ticks - (now.Ticks % tickInterval), now.Kind);
                }
            }
        }
    }
}
