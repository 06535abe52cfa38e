using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The configurable toolbar's model: which items it shows.</summary>
public partial class ToolbarConfigurationViewModel : ObservableObject
{
    public Task ResetToDefaultAsync() => Task.CompletedTask;
}
