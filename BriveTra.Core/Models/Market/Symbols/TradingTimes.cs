/*
 * A symbol's trading schedule: an expiry switch and date, a weekly open day and time, a weekly
 * close day and time, and a list of daily closing windows. It is filled either through the public
 * parameterless constructor and setters, or in one step through Create, which forwards to the
 * private constructor.
 */
namespace BriveTra.Core.Models.Market.Symbols;

public sealed class TradingTimes
{
    private TradingTimes(
        bool enableExpiry,
        DateOnly expiryDate,
        DayOfWeek weeklyOpenDay,
        TimeOnly weeklyOpenFrom,
        DayOfWeek weeklyCloseDay,
        TimeOnly weeklyCloseTo,
        List<DailyClosingTime> dailyClosingTimes)
    {
        EnableExpiry = enableExpiry;
        ExpiryDate = expiryDate;
        WeeklyOpenDay = weeklyOpenDay;
        WeeklyOpenFrom = weeklyOpenFrom;
        WeeklyCloseDay = weeklyCloseDay;
        WeeklyCloseTo = weeklyCloseTo;
        DailyClosingTimes = dailyClosingTimes;
    }

    /// <summary>
    /// Leaves ExpiryDate and DailyClosingTimes null, so readers of such an instance must allow for
    /// both.
    /// </summary>
    public TradingTimes()
    {
    }

    public bool EnableExpiry { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    public DayOfWeek WeeklyOpenDay { get; set; }
    public TimeOnly WeeklyOpenFrom { get; set; }

    public DayOfWeek WeeklyCloseDay { get; set; }
    public TimeOnly WeeklyCloseTo { get; set; }

    public List<DailyClosingTime> DailyClosingTimes { get; set; }

    /// <summary>
    /// Always sets an expiry date, even when enableExpiry is false, and stores the list reference
    /// it is given rather than a copy.
    /// </summary>
    public static TradingTimes Create(
        bool enableExpiry,
        DateOnly expiryDate,
        DayOfWeek weeklyOpenDay,
        TimeOnly weeklyOpenFrom,
        DayOfWeek weeklyCloseDay,
        TimeOnly weeklyCloseTo,
        List<DailyClosingTime> dailyClosingTimes)
    {
        return new TradingTimes(
            enableExpiry,
            expiryDate,
            weeklyOpenDay,
            weeklyOpenFrom,
            weeklyCloseDay,
            weeklyCloseTo,
            dailyClosingTimes);
    }
}
