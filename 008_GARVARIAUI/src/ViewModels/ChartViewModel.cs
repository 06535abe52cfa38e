using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

public partial class ChartViewModel : ObservableObject
{
}
