using Avalonia.Controls;
using Avalonia.Threading;

namespace GARVARIA.UI.Helpers;

/// <summary>Scrolls a ScrollViewer to its end each time a signal arrives.</summary>
public static class AutoScrollBehavior
{
    public static IDisposable ScrollToEnd<T>(IObservable<T> signal, ScrollViewer scroller)
        => signal.Subscribe(_ => Dispatcher.UIThread.Post(scroller.ScrollToEnd, DispatcherPriority.Background));
}
