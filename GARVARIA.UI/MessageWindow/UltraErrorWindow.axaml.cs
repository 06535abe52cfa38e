using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.MessageWindow;

/// <summary>The blocking error box of a refused trade: a title, the message and OK.</summary>
public partial class UltraErrorWindow : Window
{
    public UltraErrorWindow()
    {
        InitializeComponent();
    }

    public UltraErrorWindow(string message, string title) : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
    }

    /// <summary>Shows the box (modal to the owner, else to the main window when it is visible) until it is closed.</summary>
    public static Task ShowAsync(string message, string title, Window? owner)
    {
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = new UltraErrorWindow(message, title);
            owner ??= WindowPinningHelper.GetMainWindow();
            if (owner is { IsVisible: true })
            {
                await window.ShowDialog(owner);
                return;
            }
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        });
    }

    private void OnOkClick(object? sender, RoutedEventArgs e) => Close();
}
