using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The toolbar under the menu bar: timeframes, drawing tools and chart actions.</summary>
public partial class ConfigurableToolbarView : UserControl
{
    public ConfigurableToolbarView()
    {
        InitializeComponent();
        AuthenticationService.Instance.OnLoginSucceeded += _ => Dispatcher.UIThread.Post(Load);
    }

    private ToolbarConfigurationViewModel? Configuration => (DataContext as MainViewModel)?.ToolbarViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Load();
    }

    /// <summary>Shows the logged-in user's own toolbar.</summary>
    private async void Load()
    {
        if (Configuration is { } configuration && AuthenticationService.Instance.IsAuthenticated)
            await configuration.LoadAsync();
    }

    /// <summary>The right-click menu: every item, checked when shown, grouped; and a reset.</summary>
    private void OnCustomizeMenuOpening(object? sender, CancelEventArgs e)
    {
        var configuration = Configuration;
        if (configuration == null)
        {
            e.Cancel = true;
            return;
        }
        var items = new List<Control>();
        foreach (var group in ToolbarConfigurationViewModel.AllItems.GroupBy(i => i.GroupId))
        {
            var groupItem = new MenuItem { Header = group.Key };
            foreach (var item in group)
            {
                var visible = configuration.IsVisible(item.Id);
                var menuItem = new MenuItem { Header = item.Title, ToggleType = MenuItemToggleType.CheckBox, IsChecked = visible };
                menuItem.Click += async (_, _) => await configuration.SetItemVisibleAsync(item.Id, !visible);
                groupItem.Items.Add(menuItem);
            }
            items.Add(groupItem);
        }
        items.Add(new Separator());
        var reset = new MenuItem { Header = "Reset toolbar" };
        reset.Click += async (_, _) => await configuration.ResetToDefaultAsync();
        items.Add(reset);
        CustomizeMenu.ItemsSource = items;
    }
}
