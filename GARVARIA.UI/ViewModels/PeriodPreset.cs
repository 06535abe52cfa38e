namespace GARVARIA.UI.ViewModels;

/// <summary>The periods the History tab offers.</summary>
public enum PeriodPreset
{
    None,
    Today,
    Last3Days,
    LastWeek,
    LastMonth,
    Last3Months,
    Last6Months,
    EntireHistory
}
