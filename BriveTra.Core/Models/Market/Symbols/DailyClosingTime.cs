/*
 * One daily window from From to To; the parameterless constructor leaves both at midnight, the
 * default for TimeOnly.
 */
namespace BriveTra.Core.Models.Market.Symbols;

public sealed class DailyClosingTime
{
    public DailyClosingTime(
        TimeOnly from,
        TimeOnly to)
    {
        From = from;
        To = to;
    }

    public DailyClosingTime()
    {
    }

    public TimeOnly From { get; set; }
    public TimeOnly To { get; set; }
}
