using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// AI Assistant chat dock panel. The header actions, the chat list and the
/// input row are data-bound via the XAML.
/// </summary>
public partial class AiChatPanel : UserControl
{
    private IDisposable? _scrollToEnd;

    /// <summary>
    /// User messages align right, all others left.
    /// </summary>
    public static readonly IValueConverter AlignConverter =
        new FuncValueConverter<bool, Avalonia.Layout.HorizontalAlignment>(
            isUser => isUser ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left);

    public static readonly IValueConverter FlowConverter =
        new FuncValueConverter<string?, string>(
            text => IsLeftToRight(text) ? "LeftToRight" : "RightToLeft");

    /// <summary>
    /// The first letter decides: Hebrew, Arabic, Syriac, Thaana and N'Ko letters (and the Hebrew and Arabic
    /// presentation forms) read right to left; any other text, and text without letters, left to right.
    /// </summary>
    private static bool IsLeftToRight(string? text)
    {
        foreach (var ch in text ?? string.Empty)
        {
            if (char.IsLetter(ch))
                return ch is not ((>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'));
        }
        return true;
    }

    /// <summary>
    /// Hooks up the scroll-to-end behaviour once both the ScrollViewer and the
    /// view-model are available.
    /// </summary>
    public void AttachScrollHandler()
    {
        if (DataContext is not AiChatViewModel vm) return;
        // Named controls exist only after InitializeComponent, so this guards a context change
        // that arrives earlier.
        if (ChatScroll is null) return;

        // Dispose the previous subscription first, so a replaced view-model's ScrollToEnd stream
        // stops driving the scroller and repeated context changes don't stack handlers.
        _scrollToEnd?.Dispose();
        _scrollToEnd = AutoScrollBehavior.ScrollToEnd(vm.ScrollToEnd, ChatScroll);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        AttachScrollHandler();
    }
}
