using Avalonia.Threading;
using BriveTra.Client.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The status bar's model: the session's connection state, account, server and the account's leverage.</summary>
public partial class StatusBarViewModel : ObservableObject
{
    [ObservableProperty] private string _connectionText = "Disconnected";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _accountText = "—";
    [ObservableProperty] private string _serverText = "—";
    [ObservableProperty] private string _leverageText = "—";

    private readonly DispatcherTimer _timer;

    public StatusBarViewModel()
    {
        // The session raises no event on a state change, so the bar reads it once a second.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Refresh());
        _timer.Start();
        ManagerEventBus.Instance.AccountChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    /// <summary>Reads the session: state, account number, server and the leverage of the cached margin settings.</summary>
    public void Refresh()
    {
        var client = BriveTraClientService.Instance.Client;
        var session = client is { IsAuthenticated: true } ? client.Session : null;
        ConnectionText = session?.State switch
        {
            null => "Disconnected",
            SessionState.Connected => "Connected",
            SessionState.Authenticated => "Connected (no event stream)",
            SessionState.Connecting or SessionState.Authenticating => "Connecting…",
            SessionState.Reconnecting => "Reconnecting…",
            SessionState.Error => $"Connection error",
            var state => state.ToString()!
        };
        IsConnected = session?.State is SessionState.Connected or SessionState.Authenticated;
        AccountText = session?.AccountId is { } account ? $"#{account.Value}" : "—";
        ServerText = session == null ? "—" : session.ServerName ?? AuthenticationService.Instance.Server ?? "—";
        LeverageText = session == null ? "—" : AccountLeverageHelper.GetActiveAccountLeverageString() ?? "—";
    }
}
