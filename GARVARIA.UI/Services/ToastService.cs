/*
 * Shows short error or warning notices, each in its own small, borderless, topmost window. Show
 * posts the work to the UI thread, so the public methods can be called from any thread. Every
 * notice is independent: notices shown close together open at the same spot and overlap. Each one
 * closes when clicked or after five seconds, whichever comes first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Services;

/// <summary>Short notices in a small borderless window at the main window's lower right; each closes after a few seconds.</summary>
public sealed class ToastService
{
    public static ToastService Instance { get; } = new();

    private const int ShowSeconds = 5;

    /// <summary>
    /// Without a title, "Error" is used; the accent colour is drawn as the notice's left border.
    /// </summary>
    public void ShowError(string message, string? title = null) => Show(message, title ?? "Error", Color.Parse("#C62828"));

    public void ShowWarning(string message, string? title = null) => Show(message, title ?? "Warning", Color.Parse("#EF6C00"));

    private static void Show(string message, string title, Color accent)
    {
        // Posted because windows may only be created and shown on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // It does not take focus, so a notice never interrupts typing in the main window.
            var toast = new Window
            {
                Title = title,
                SystemDecorations = SystemDecorations.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                CanResize = false,
                Width = 320,
                SizeToContent = SizeToContent.Height,
                Background = Brushes.Transparent,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#FF2B2B2B")),
                    BorderBrush = new SolidColorBrush(accent),
                    BorderThickness = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(12, 8),
                    Child = new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = title, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                            new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gainsboro }
                        }
                    }
                }
            };
            var main = WindowPinningHelper.GetMainWindow();
            // With a visible main window, the notice sits near its lower right: a main window at
            // (100, 50) sized 1280×720 puts it at (1040, 650). Math.Max keeps the offsets at 0 for
            // windows smaller than that. Otherwise the default startup location is used.
            if (main is { IsVisible: true })
            {
                toast.WindowStartupLocation = WindowStartupLocation.Manual;
                toast.Position = new PixelPoint(
                    main.Position.X + (int)Math.Max(0, main.Bounds.Width - 340),
                    main.Position.Y + (int)Math.Max(0, main.Bounds.Height - 120));
            }
            toast.PointerPressed += (_, _) => toast.Close();
            DispatcherTimer.RunOnce(() => toast.Close(), TimeSpan.FromSeconds(ShowSeconds));
            toast.Show();
        });
    }
}
