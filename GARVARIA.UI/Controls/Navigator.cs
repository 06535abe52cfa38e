using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Controls;

/// <summary>The Navigator: the accounts tree, and the Chat Support and Telegram tabs.</summary>
public class Navigator : UserControl
{
    private readonly TabControl _tabs;
    private readonly TabItem _chatSupportTab = new() { Header = "Chat Support", FontSize = 13 };
    private readonly TabItem _telegramTab = new() { Header = "Telegram", FontSize = 13 };

    /// <summary>The login's trading accounts; a double-click switches to one.</summary>
    private readonly TreeViewItem _accountsNode = new() { Header = "Accounts", Tag = "Accounts" };

    /// <summary>The saved logins; a double-click switches to one.</summary>
    private readonly TreeViewItem _savedAccountsNode = new() { Header = "Saved accounts", Tag = "SavedAccounts" };

    public TreeView NavigatorTreeView { get; }

    public Navigator()
    {
        NavigatorTreeView = new TreeView { Name = "NavigatorTreeView" };
        NavigatorTreeView.Items.Add(_accountsNode);
        NavigatorTreeView.Items.Add(_savedAccountsNode);
        _tabs = new TabControl();
        _tabs.Items.Add(new TabItem { Header = "Navigator", FontSize = 13, Content = NavigatorTreeView });
        _tabs.Items.Add(_chatSupportTab);
        _tabs.Items.Add(_telegramTab);
        Content = _tabs;

        // Subscribing on attach and unsubscribing on detach keeps the singletons from holding a
        // detached Navigator. The Refresh on attach catches changes made while it was detached.
        AttachedToVisualTree += (_, _) =>
        {
            ManagerEventBus.Instance.AccountChanged += OnAccountChanged;
            AccountsManagerService.Instance.OnAccountsChanged += Refresh;
            Refresh();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            ManagerEventBus.Instance.AccountChanged -= OnAccountChanged;
            AccountsManagerService.Instance.OnAccountsChanged -= Refresh;
        };
    }

    public void ActivateChatSupportTab() => _tabs.SelectedItem = _chatSupportTab;

    public void ActivateTelegramTab() => _tabs.SelectedItem = _telegramTab;

    private void OnAccountChanged(object? sender, AccountChangedEventArgs e) => Refresh();

    /// <summary>Fills both nodes again: the login's accounts (the active one in bold) and the saved logins.</summary>
    private void Refresh() => Dispatcher.UIThread.Post(async () =>
    {
        var accounts = new List<TreeViewItem>();
        var client = BriveTraClientService.Instance.Client;
        // Without an authenticated client the accounts node is emptied.
        if (client is { IsAuthenticated: true })
        {
            try
            {
                foreach (var account in await client.GetAccessibleAccountsAsync())
                {
                    var id = account.Id;
                    // The current account is bold and gets no double-click action.
                    var current = client.Session.AccountId == id;
                    accounts.Add(Leaf($"{id.Value} ({(account.DemoAccount ? "Demo" : "Real")})", $"Account:{id.Value}", current,
                        current ? null : async () => await App.SwitchTradingAccountAsync(id)));
                }
            }
            catch (Exception ex)
            {
                // A failed load is logged and leaves the accounts node empty. The saved logins are
                // still filled.
                Console.WriteLine($"[Navigator] accounts not loaded: {ex.Message}");
            }
        }
        Fill(_accountsNode, accounts);

        var active = AccountsManagerService.Instance.GetActiveAccount();
        Fill(_savedAccountsNode, AccountsManagerService.Instance.GetAllAccounts().Select(saved =>
            Leaf($"{saved.Login} ({saved.Server})", $"Saved:{saved.Login}@{saved.Server}", saved == active,
                saved == active ? null : async () => await App.SwitchSavedAccountAsync(saved.Login, saved.Server))).ToList());
    });

    private static void Fill(TreeViewItem node, List<TreeViewItem> children)
    {
        node.Items.Clear();
        foreach (var child in children) node.Items.Add(child);
    }

    private static TreeViewItem Leaf(string header, string tag, bool current, Func<Task>? open)
    {
        var item = new TreeViewItem { Header = header, Tag = tag, FontWeight = current ? FontWeight.Bold : FontWeight.Normal };
        // Handling the double-tap stops it from reaching the parent node.
        if (open != null) item.DoubleTapped += async (_, e) => { e.Handled = true; await open(); };
        return item;
    }
}
