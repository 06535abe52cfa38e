using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class AiChatPanel : UserControl
{
    private ScrollViewer? _scroll;
    private AiChatViewModel? _vm;

    public AiChatPanel()
    {
        InitializeComponent();

        DataContext = new AiChatViewModel();

        AttachedToVisualTree += (_, _) =>
        {
            _scroll = this.FindControl<ScrollViewer>("ChatScroll");

            // Bind to the initial DataContext (set in the constructor).
            HookViewModel(DataContext as AiChatViewModel);
        };

        // Re-hook if the DataContext changes later.
        DataContextChanged += (_, _) => HookViewModel(DataContext as AiChatViewModel);
    }

    private void HookViewModel(AiChatViewModel? next)
    {
        // Attaching and DataContext changes both call this; the check stops the handler being
        // subscribed twice.
        if (ReferenceEquals(_vm, next)) return;

        // Unsubscribe so the old collection no longer scrolls this view.
        if (_vm != null)
            _vm.Messages.CollectionChanged -= OnMessagesChanged;

        _vm = next;

        if (_vm != null)
            _vm.Messages.CollectionChanged += OnMessagesChanged;

        ScrollToEnd();
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Posted at Background priority so the scroll runs after layout has measured the new
        // message; scrolling at once could stop short of it.
        Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Background);
    }

    private void ScrollToEnd()
    {
        try
        {
            _scroll?.ScrollToEnd();
        }
        catch
        {
            // Scrolling failures are ignored so a chat-list refresh never
            // brings down the view.
        }
    }

    /// <summary>
    /// Called when the AI panel is opened; lets the view model refresh itself.
    /// </summary>
    public void NotifyOpened() => _vm?.OnPanelOpened();

    /// <summary>
    /// Enter sends to the AI. Shift+Enter inserts a newline.
    /// </summary>
    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if ((e.KeyModifiers & KeyModifiers.Shift) != 0) return;  // Shift+Enter => newline

        // Marked handled before the checks below, so a plain Enter never inserts a newline, even
        // when nothing gets sent.
        e.Handled = true;
        if (_vm is null) return;
        if (_vm.IsProcessing) return;
        if (_vm.SendMessageCommand.CanExecute(null))
            _vm.SendMessageCommand.Execute(null);
    }
}
