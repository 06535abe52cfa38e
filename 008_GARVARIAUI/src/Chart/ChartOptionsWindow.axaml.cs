using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GARVARIA.UI.Chart;

public partial class ChartOptionsWindow : Window
{
    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ChartOptionsViewModel viewModel)
        {
            // Any property change queues a redraw on the UI thread, so several quick changes queue
            // several redraws; each runs later, after the change that triggered it.
            viewModel.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(RedrawPreview);
        }
        Dispatcher.UIThread.Post(RedrawPreview);
    }

    private Avalonia.Media.IBrush GetThemeBrush(string key, string fallback)
    {
        // Only a brush resource is used; a key found under the current theme variant that holds
        // another type falls through to the fallback.
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is Avalonia.Media.IBrush brush)
            return brush;
        
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
    }
}
