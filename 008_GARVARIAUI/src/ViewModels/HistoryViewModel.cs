using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The History tab's model: the account's closed trades, orders and balance operations.</summary>
public partial class HistoryViewModel : ObservableObject
{
    public Task RefreshLatestAsync() => Task.CompletedTask;

    public Task ResetForAccountChangeAsync() => Task.CompletedTask;

    public Task ActivateAsync() => Task.CompletedTask;
}
