/*
 * Row model for a tree of groups and symbols, with layout values derived from Level to draw
 * indentation and connector lines.
 */
using Avalonia;
using System.Collections.ObjectModel;

namespace GARVARIA.UI.ViewModels;

public class CopyFromItem
{
    public string Name { get; set; } = "";
    public string SymbolName { get; set; } = "";
    public ulong GroupId { get; set; }
    public ObservableCollection<CopyFromItem> Children { get; } = new();
    public int Level { get; set; }
    public bool IsGroup { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsLastChild { get; set; }
    public string Chevron => IsGroup ? (IsExpanded ? "⊟" : "⊞") : "";
    public Thickness RowMargin => new Thickness(Level * 18, 0, 0, 0);
    public bool ShowTreeLines => Level > 0;
    public double IndentWidth => Level * 18;
    public Point VLineStart => new Point(IndentWidth - 9, 0);
    /// <summary>
    /// Each level indents 18 px and lines sit at the indent midpoint: Level 2 draws at x=27, down
    /// the full 28 px row, or only to 14 for the last child, forming an elbow with the horizontal
    /// line to x=36.
    /// </summary>
    public Point VLineEnd => new Point(IndentWidth - 9, IsLastChild ? 14 : 28);
    public Point HLineStart => new Point(IndentWidth - 9, 14);
    public Point HLineEnd => new Point(IndentWidth, 14);
    public override string ToString() => Name;
}
