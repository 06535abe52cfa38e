using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The model of a legacy chart tab.</summary>
public partial class ChartTabViewModel : ObservableObject
{
    private int _timeframe;

    [ObservableProperty] private string? _symbolName;

    /// <summary>The tab's timeframe; a change raises OnTimeframeChanged.</summary>
    public int Timeframe
    {
        get => _timeframe;
        set
        {
            if (SetProperty(ref _timeframe, value)) OnTimeframeChanged?.Invoke(value);
        }
    }

    public event Action<int>? OnTimeframeChanged;
}
