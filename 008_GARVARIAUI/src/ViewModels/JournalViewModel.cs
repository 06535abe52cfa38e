using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The Journal tab's model.</summary>
public partial class JournalViewModel : ObservableObject
{
}
