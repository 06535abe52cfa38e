using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The model of a legacy chart tab.</summary>
public partial class ChartTabViewModel : ObservableObject
{
    public event Action<int>? OnTimeframeChanged;
}
