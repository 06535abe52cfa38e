using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The status bar's model.</summary>
public partial class StatusBarViewModel : ObservableObject
{
}
