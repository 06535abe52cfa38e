using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow : Window
{
    private void OnSymbolSearchKeyDown(object? sender, KeyEventArgs e)
    {
        var popup = this.FindControl<Avalonia.Controls.Primitives.Popup>("SymbolPickerPopup");
        switch (e.Key)
        {
            case Key.Enter:
                // The text is trimmed here but the filter receives its query untrimmed, so
                // trailing spaces can dim entries that Enter would still pick.
                var query = (sender as TextBox)?.Text?.Trim() ?? string.Empty;
                var match = FindFirstMatchingLeaf(ViewModel.SymbolTree, query);
                if (match?.Symbol is not null && match.IsTradeAllowed)
                {
                    ViewModel.SelectedSymbol = match.Symbol;
                    if (popup is not null) popup.IsOpen = false;
                }
                // Enter is marked handled even when nothing matched, so the key never reaches
                // other handlers.
                e.Handled = true;
                break;
            case Key.Escape:
                if (popup is not null) popup.IsOpen = false;
                e.Handled = true;
                break;
            case Key.Down:
                var tree = this.FindControl<TreeView>("SymbolTreeView");
                tree?.Focus();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Marks every node in the tree as dim or leave-alone for the current
    /// filter query. Folders that contain ≥ 1 match stay opacity-1 and
    /// auto-expand; folders / symbols with zero matches fall to 0.25. Empty
    /// query → everything back to full opacity. Symbols a user can't trade
    /// anyway (disabled) are filtered in too — we don't restrict here.
    /// </summary>
    private void ApplySymbolFilter(string? query)
    {
        foreach (var root in ViewModel.SymbolTree)
            ApplyFilterRecursive(root, query);
    }

    /// <summary>Recursive worker. Returns true when the node (or any descendant) is a match.</summary>
    private static bool ApplyFilterRecursive(SymbolPickerNode node, string? query)
    {
        // A folder's opacity and expansion depend only on its descendants' matches, so every child
        // must be visited before either is set, and a folder with no children always reports no
        // match.
        if (node.IsFolder)
        {
            bool anyChildMatch = false;
            foreach (var child in node.Children)
                if (ApplyFilterRecursive(child, query)) anyChildMatch = true;

            node.NodeOpacity = anyChildMatch || string.IsNullOrEmpty(query) ? 1.0 : 0.25;
            // Auto-expand matched folders so the user sees the matches; all
            // other folders collapse.
            node.IsExpanded = !string.IsNullOrEmpty(query) && anyChildMatch;
            return anyChildMatch;
        }

        var name = node.Name ?? string.Empty;
        // The prefix test is already covered by Contains, so a leaf matches when the query appears
        // anywhere in its name; an empty or null query matches every leaf, which is what restores
        // full opacity.
        bool isMatch = string.IsNullOrEmpty(query) ||
                      name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ||
                      name.Contains(query, StringComparison.OrdinalIgnoreCase);
        node.NodeOpacity = isMatch ? 1.0 : 0.25;
        return isMatch;
    }

    /// <summary>
    /// Walks the picker tree depth-first and returns the first leaf whose
    /// name starts-with the query (or contains it, falling back to the first
    /// contains-match). Returns null when nothing matches.
    /// </summary>
    private static SymbolPickerNode? FindFirstMatchingLeaf(IEnumerable<SymbolPickerNode> roots, string query)
    {
        // An empty query picks nothing, so Enter on a blank box leaves the selection unchanged.
        if (string.IsNullOrEmpty(query)) return null;

        SymbolPickerNode? startsWithMatch = null;
        SymbolPickerNode? containsMatch = null;

        void Walk(SymbolPickerNode n)
        {
            // Once a prefix match is found the rest of the tree is skipped, so a prefix match
            // anywhere wins over an earlier contains-match. Example: query "USD" over "EURUSD"
            // then "USDJPY" returns "USDJPY".
            if (startsWithMatch is not null) return;          // short-circuit once we find a prefix match
            if (n.IsFolder)
            {
                foreach (var c in n.Children) Walk(c);
                return;
            }
            // Leaves that cannot be traded never count, so Enter can only pick a tradable symbol,
            // unlike the filter which keeps them bright.
            if (!n.IsTradeAllowed || string.IsNullOrEmpty(n.Name)) return;
            if (n.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                startsWithMatch = n;                          // commit immediately on prefix
            else if (n.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && containsMatch is null)
                containsMatch = n;                            // remember first contains-match
        }

        foreach (var r in roots) Walk(r);
        return startsWithMatch ?? containsMatch;
    }

    private void OnSymbolTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a TreeView sender is handled; any other sender is ignored.
        if (sender is not TreeView tree) return;

        // Picker disabled → swallow the selection and reset SelectedItem
        // so the click doesn't leave a ghost highlight on the node.
        if (!ViewModel.IsSymbolPickerEnabled)
        {
            tree.SelectedItem = null;
            return;
        }

        if (tree.SelectedItem is not SymbolPickerNode node) return;

        // Folder click → toggle expansion, don't push a non-symbol into the VM.
        if (node.IsFolder)
        {
            // Clearing the selection afterwards lets a second click on the same folder raise the
            // event again and toggle it back.
            node.IsExpanded = !node.IsExpanded;
            tree.SelectedItem = null;
            return;
        }

        // Defensive: leaf has no Symbol → ignore.
        if (node.Symbol is null) return;

        // Disabled → swallow + deselect so the user gets no visual
        // feedback that the row "is selected".
        if (!node.IsTradeAllowed)
        {
            tree.SelectedItem = null;
            return;
        }

        ViewModel.SelectedSymbol = node.Symbol;

        var popup = this.FindControl<Avalonia.Controls.Primitives.Popup>("SymbolPickerPopup");
        if (popup is not null) popup.IsOpen = false;
    }
}
