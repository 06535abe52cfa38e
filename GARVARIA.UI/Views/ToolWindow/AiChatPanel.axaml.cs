using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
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

        // The bubble template (ChatPanelBuilder) resolves its converters as resources of the panel.
        Resources["AlignConv"] = AlignConverter;
        Resources["FlowConv"] = FlowConverter;
        MessageList.ItemTemplate = new FuncDataTemplate<AiChatMessage>(
            (_, _) => (Control)ChatPanelBuilder.BuildChatPanel(new ResourceScope(this)));

        // Tunnelling, so Enter arrives before the TextBox turns it into a new line (AcceptsReturn).
        InputBox.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);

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

        // Scrolling follows the view model's ScrollToEnd signal (AttachScrollHandler).
        _vm = next;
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
        if (_vm.IsBusy) return;
        if (_vm.SendCommand.CanExecute(null))
            _vm.SendCommand.Execute(null);
    }
}
