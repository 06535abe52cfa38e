/*
 * Styles Avalonia context menus for charts, builds their items, and keeps a record of which styled
 * menus are open. Brushes come from application resources by key, with hex fallbacks, and are also
 * bound to resource observables so they follow theme changes. ApplyChartStyle sets the menu's look
 * and hooks its Opened and Closed events once, so the static OpenMenus set feeds AnyOpen, CloseAll
 * and IsTracked. Existing menus can be restyled in place by walking their items and rebuilding
 * each header into a grid with a leading glyph tile, a label and an optional arrow or shortcut
 * column. New items get the same layout with an SVG icon coloured by keywords in its name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace GARVARIA.UI.Helpers;

public static class ChartContextMenuFactory
{
    public const double DefaultMinWidth = 192;
    public const double DefaultMaxWidth = 360;
    public const double MenuFontSize = 10;

    /// <summary>
    /// Menus that are open right now, added by OnMenuOpened and removed by OnMenuClosed or
    /// CloseAll; AnyOpen is true while it holds anything.
    /// </summary>
    private static readonly HashSet<ContextMenu> OpenMenus = new();
    /// <summary>
    /// Every menu whose events have been hooked; nothing ever removes an entry, so it only serves
    /// to stop a second subscription.
    /// </summary>
    private static readonly HashSet<ContextMenu> TrackedMenus = new();

    /// <summary>
    /// Each read resolves the resource again; when the key is missing, every read parses the
    /// fallback into a new brush.
    /// </summary>
    public static IBrush BackgroundBrush => Resource("ChartContextMenuBackgroundBrush", "#FFFFFF");
    public static IBrush BorderBrushColor => Resource("ChartContextMenuBorderBrush", "#EBEBEB");
    public static IBrush ForegroundBrush => Resource("ChartContextMenuForegroundBrush", "#0D1117");
    public static IBrush ShortcutBrush => Resource("ChartContextMenuShortcutBrush", "#909090");
    public static bool AnyOpen => OpenMenus.Count > 0;

    /// <summary>
    /// Returns the application's resource for the key only when it is an IBrush; a missing key, a
    /// non-brush value, no current application or a throwing lookup all end at the parsed fallback,
    /// e.g. a missing "ChartContextMenuShortcutBrush" gives a solid #909090 brush.
    /// </summary>
    private static IBrush Resource(string key, string fallback)
    {
        try
        {
            if (Avalonia.Application.Current?.FindResource(key) is IBrush brush)
            {
                return brush;
            }
        }
        catch
        {
            // No application/theme resources available in this context.
        }

        return new SolidColorBrush(Color.Parse(fallback));
    }

    /// <summary>
    /// Callers set a resolved brush just before calling this, so the control still has a colour
    /// when binding throws and the failure is swallowed.
    /// </summary>
    private static void BindThemeBrush(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable keeps the brush in step with theme changes.
        try
        {
            control.Bind(property, control.GetResourceObservable(key));
        }
        catch
        {
            // Control is not yet attached to a resource context.
        }
    }

    /// <summary>
    /// Equivalent to ApplyChartStyle on a fresh menu, so the result is already tracked.
    /// </summary>
    public static ContextMenu Create(double minWidth = DefaultMinWidth)
    {
        var menu = new ContextMenu();
        ApplyChartStyle(menu, minWidth);
        return menu;
    }

    /// <summary>
    /// Safe to call more than once on the same menu: properties are simply reassigned, the style
    /// class is added once and Track ignores repeats. The menu itself uses font size 9, while
    /// headers rebuilt by HeaderWithGlyph use MenuFontSize.
    /// </summary>
    public static void ApplyChartStyle(ContextMenu menu, double minWidth = DefaultMinWidth)
    {
        menu.Background = BackgroundBrush;
        menu.BorderBrush = BorderBrushColor;
        BindThemeBrush(menu, TemplatedControl.BackgroundProperty, "ChartContextMenuBackgroundBrush");
        BindThemeBrush(menu, TemplatedControl.BorderBrushProperty, "ChartContextMenuBorderBrush");
        menu.BorderThickness = new Thickness(1);
        menu.CornerRadius = new CornerRadius(4);
        menu.Padding = new Thickness(4);
        menu.MinWidth = minWidth;
        menu.MaxWidth = DefaultMaxWidth;
        menu.MaxHeight = 700;
        menu.FontFamily = new FontFamily("Manrope");
        menu.FontSize = 9;
        menu.FontWeight = FontWeight.Medium;
        menu.Foreground = ForegroundBrush;
        BindThemeBrush(menu, TemplatedControl.ForegroundProperty, "ChartContextMenuForegroundBrush");
        menu.FlowDirection = FlowDirection.LeftToRight;
        // Pointer placement makes Open show the menu at the pointer rather than at an edge of the
        // anchor.
        menu.Placement = PlacementMode.Pointer;
        if (!menu.Classes.Contains("chartctx"))
        {
            menu.Classes.Add("chartctx");
        }

        // Tracking comes last so the menu's opening and closing are counted from now on.
        Track(menu);
    }

    /// <summary>
    /// Adds header and separator rewriting to the plain style; repeated calls leave already rebuilt
    /// headers alone because they are Grids.
    /// </summary>
    public static void ApplyChartStyleDeep(ContextMenu menu, double minWidth = DefaultMinWidth)
    {
        ApplyChartStyle(menu, minWidth);
        RestyleTree(menu);
    }

    /// <summary>
    /// Applies the chart style to the root's context menu and to the context menu
    /// of every logical descendant that has one.
    /// </summary>
    public static void ApplyToAllMenus(Control root, double minWidth = DefaultMinWidth)
    {
        // Any exception ends the whole walk silently, so descendants after the failing one keep
        // their previous look.
        try
        {
            if (root.ContextMenu is { } own)
            {
                ApplyChartStyleDeep(own, minWidth);
            }

            // A menu shared by several controls is styled again for each one, which changes
            // nothing visible because of the Grid check in RestyleInPlace and the dedup in Track.
            foreach (var child in root.GetLogicalDescendants().OfType<Control>())
            {
                if (child.ContextMenu is { } menu)
                {
                    ApplyChartStyleDeep(menu, minWidth);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Walks menu children and restyles headers, glyph wrappers, and separators.</summary>
    private static void RestyleTree(ItemsControl host)
    {
        // Separators at this level are handled here; separators in submenus are reached through
        // the recursive call below.
        RestyleSeparators(host);
        // Only MenuItem entries are rebuilt; any other item type besides separators is left as it
        // is.
        foreach (var item in host.Items.OfType<MenuItem>())
        {
            RestyleInPlace(item);
            // Recursion goes one level per submenu, so every nested item is rebuilt too.
            if (item.ItemCount > 0)
            {
                RestyleTree(item); // parent has children; recurse for nested items
            }
        }
    }

    /// <summary>
    /// Restyles a menu item's header in place. Headers that are already a <c>Grid</c>
    /// are left alone; otherwise the header is rebuilt by <see cref="HeaderWithGlyph"/>.
    /// </summary>
    private static void RestyleInPlace(MenuItem item)
    {
        // Grid headers are what this class produces, so this check is what keeps restyling from
        // wrapping a header twice; a Grid header built elsewhere is skipped as well.
        if (item.Header is Grid)
        {
            return;
        }

        var title = ExtractTitle(item.Header);
        // Items with no readable text keep their original header and icon untouched.
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        // The gesture's string form becomes the trailing shortcut text; it is null when the item
        // has no gesture.
        var shortcut = item.InputGesture?.ToString();
        var isParent = item.ItemCount > 0;

        // Toggle items get a check mark bound to IsChecked, but only when no glyph was found.
        var toggle = item.ToggleType != MenuItemToggleType.None;
        var glyph = ExtractGlyph(item.Icon);
        // ExtractGlyph must run first: it detaches a wrapped child from its Viewbox or Border so
        // the glyph can be placed into the new header without having two parents.
        item.Icon = null; // move glyph into the fixed-width leading column

        item.Header = HeaderWithGlyph(title, glyph, shortcut, isParent, toggle ? item : null);
        item.FlowDirection = FlowDirection.LeftToRight;
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>Pulls plain text out of a legacy or shell menu-item header.</summary>
    private static string ExtractTitle(object? header) =>
        header switch
        {
            string s => s,
            TextBlock tb => tb.Text ?? string.Empty,
            Panel p => p.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty,
            ContentControl cc => ExtractTitle(cc.Content),
            _ => header?.ToString() ?? string.Empty
        };

    /// <summary>
    /// Pulls the glyph out of the legacy inner icon shells: a <c>Viewbox</c> or
    /// <c>Border</c> with a Child, a <c>CheckBox</c>, or a styled
    /// <c>TextBlock</c>. Everything else passes through as the glyph itself.
    /// </summary>
    private static Control? ExtractGlyph(object? icon)
    {
        // Case order matters: a Viewbox or Border with a Control child is unwrapped first, while
        // one without a child reaches the Control case and is returned whole.
        switch (icon)
        {
            case Viewbox { Child: Control g }:
                {
                    ((Viewbox)icon).Child = null;
                    return g;
                }
            case Border { Child: Control g }:
                {
                    ((Border)icon).Child = null;
                    return g;
                }
            // A CheckBox icon yields no glyph, which lets HeaderWithGlyph add its own bound check
            // mark for toggle items.
            case CheckBox:
                return null; // toggle indicator decides the mark; not a leading glyph
            // The TextBlock is copied with its text, foreground and size; the original is left in
            // the old icon.
            case TextBlock tb:
                return new TextBlock
                {
                    Text = tb.Text,
                    Foreground = tb.Foreground,
                    FontSize = tb.FontSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            case string s:
                return new TextBlock
                {
                    Text = s,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            // Any other control is reused as is and will be reparented into the new tile once the
            // item's Icon is cleared.
            case Control c:
                return c;
            default:
                return null;
        }
    }

    /// <summary>
    /// The leading column is 20 wide and holds a 16 by 16 tile; a third Auto column exists only for
    /// a parent arrow or a shortcut. For example, isParent true with shortcut "Ctrl+Z" gives three
    /// columns holding the arrow only, because the parent branch wins.
    /// </summary>
    private static Grid HeaderWithGlyph(string title, Control? glyph, string? shortcut, bool isParent,
        MenuItem? toggleSource = null)
    {
        var hasTrailing = isParent || !string.IsNullOrWhiteSpace(shortcut);
        var grid = new Grid
        {
            ColumnDefinitions = hasTrailing
                ? new ColumnDefinitions("20,*,Auto")
                : new ColumnDefinitions("20,*")
        };

        var tile = new Grid { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        if (glyph is not null)
        {
            tile.Children.Add(Tile(glyph, title));
        }

        // Parallel checked mark (toggling source only) — kept in sync with IsChecked,
        // replacing the pre-restyle CheckBox's mark with no toggle lost.
        if (toggleSource is not null && glyph is null)
        {
            // The mark is added only when a toggle source was passed and no glyph exists, so a
            // toggle item with its own glyph shows no check.
            var check = new TextBlock
            {
                Text = "\u2713", // ✓
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = ForegroundBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Visibility follows IsChecked through the observable, so toggling the item shows or
            // hides the mark without rebuilding the header.
            check.Bind(Visual.IsVisibleProperty, toggleSource.GetObservable(MenuItem.IsCheckedProperty));
            tile.Children.Add(check);
            BindThemeBrush(check, TextBlock.ForegroundProperty, "ChartContextMenuForegroundBrush");
        }

        Grid.SetColumn(tile, 0);
        grid.Children.Add(tile);

        // The right margin of 16 exists only when a trailing column follows, keeping the label
        // clear of the arrow or shortcut.
        var label = new TextBlock
        {
            Text = title,
            Margin = hasTrailing
                ? new Thickness(8, 0, 16, 0)
                : new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Manrope"),
            FontSize = MenuFontSize,
            FontWeight = FontWeight.Medium,
            Foreground = ForegroundBrush,
            TextAlignment = TextAlignment.Left
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        BindThemeBrush(label, TextBlock.ForegroundProperty, "ChartContextMenuForegroundBrush");

        // Parent items show the arrow instead of any shortcut text.
        if (isParent)
        {
            var arrow = new TextBlock
            {
                Text = "▸",
                Foreground = ShortcutBrush,
                FontSize = MenuFontSize,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 2);
            grid.Children.Add(arrow);
            BindThemeBrush(arrow, TextBlock.ForegroundProperty, "ChartContextMenuShortcutBrush");
        }
        else if (!string.IsNullOrWhiteSpace(shortcut))
        {
            var shortcutBlock = new TextBlock
            {
                Text = shortcut,
                Foreground = ShortcutBrush,
                FontFamily = new FontFamily("Chivo Mono"),
                FontSize = MenuFontSize,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(shortcutBlock, 2);
            grid.Children.Add(shortcutBlock);
            BindThemeBrush(shortcutBlock, TextBlock.ForegroundProperty, "ChartContextMenuShortcutBrush");
        }

        return grid;
    }

    /// <summary>
    /// The palette here is chosen from the title, not from an icon name, so a title such as "Delete
    /// drawing" takes the danger keys.
    /// </summary>
    private static Control Tile(Control glyph, string title)
    {
        var (background, foreground) = GetIconPalette(title);
        var tile = new Grid { Width = 16, Height = 16 };
        tile.Children.Add(TileBackground(background));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        // Shapes are recoloured and squeezed to 11 by 11; outline shapes that already have a
        // Stroke get the palette on the stroke, all others on the fill.
        if (glyph is Avalonia.Controls.Shapes.Shape shape)
        {
            var brush = Resource(foreground, "#4A6CF7");
            if (shape.Stroke is not null)
            {
                shape.Stroke = brush;
                BindThemeBrush(shape, Avalonia.Controls.Shapes.Shape.StrokeProperty, foreground);
            }
            else
            {
                shape.Fill = brush;
                BindThemeBrush(shape, Avalonia.Controls.Shapes.Shape.FillProperty, foreground);
            }
            shape.Stretch = Stretch.Uniform;
            shape.Width = 11;
            shape.Height = 11;
            tile.Children.Add(shape);
        }
        else if (glyph is TextBlock text)
        {
            text.FontSize = 9;
            // Only a text glyph with no foreground of its own gets the palette colour; a copied
            // TextBlock that carried a brush keeps it.
            if (text.Foreground is null)
            {
                text.Foreground = Resource(foreground, "#4A6CF7");
                BindThemeBrush(text, TextBlock.ForegroundProperty, foreground);
            }
            tile.Children.Add(text);
        }
        else
        {
            // Any other control is scaled into an 11 by 11 box so it fits the 16 by 16 tile.
            var contentShell = new Viewbox
            {
                Width = 11,
                Height = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
                Child = glyph
            };
            tile.Children.Add(contentShell);
        }

        return tile;
    }

    /// <summary>
    /// The handler is attached directly, so exceptions it throws are not caught here.
    /// </summary>
    public static MenuItem Item(string title, string iconName, EventHandler<RoutedEventArgs> onClick, string? shortcut = null)
    {
        var item = NewItem(title, iconName, shortcut, false);
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// This overload wraps the action so any exception it throws is discarded and the click ends
    /// quietly.
    /// </summary>
    public static MenuItem Item(string title, string iconName, Action onClick, string? shortcut = null) =>
        Item(title, iconName, (_, _) =>
        {
            try { onClick(); } catch (Exception) { }
        }, shortcut);

    /// <summary>
    /// Parent items get the arrow and no click handler; the caller adds the child items.
    /// </summary>
    public static MenuItem ParentItem(string title, string iconName) => NewItem(title, iconName, null, true);

    /// <summary>
    /// Builds exactly what Item builds; the danger colours appear only when the icon name contains
    /// "trash" or "delete" or equals "close".
    /// </summary>
    public static MenuItem DangerItem(string title, string iconName, Action onClick, string? shortcut = null) =>
        Item(title, iconName, onClick, shortcut);

    private static MenuItem NewItem(string title, string iconName, string? shortcut, bool isParent)
    {
        var item = new MenuItem { Header = Header(title, iconName, shortcut, isParent) };
        item.FlowDirection = FlowDirection.LeftToRight;
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        return item;
    }

    /// <summary>
    /// The title comes from the first TextBlock of a Grid header, which for headers built by Header
    /// or HeaderWithGlyph is the label, so restyling such an item keeps its text. The old icon and
    /// shortcut are not recovered: passing null for either drops it.
    /// </summary>
    public static MenuItem Restyle(MenuItem item, string? iconName = null, string? shortcut = null)
    {
        var title = item.Header switch
        {
            string s => s,
            Grid g => g.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty,
            StackPanel sp => sp.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty,
            TextBlock tb => tb.Text ?? string.Empty,
            _ => item.Header?.ToString() ?? string.Empty
        };
        // Parent status is read from the current item count, so children must be added before this
        // call to get the arrow.
        item.Header = Header(title, iconName, shortcut, item.ItemCount > 0);
        item.FlowDirection = FlowDirection.LeftToRight;
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        return item;
    }

    /// <summary>
    /// Same column layout as HeaderWithGlyph, but the icon is built from a name, and the label and
    /// shortcut use sizes 9 and 8 rather than MenuFontSize.
    /// </summary>
    public static Grid Header(string title, string? iconName, string? shortcut, bool isParent)
    {
        var hasTrailing = isParent || !string.IsNullOrWhiteSpace(shortcut);
        var grid = new Grid
        {
            ColumnDefinitions = hasTrailing
                ? new ColumnDefinitions("20,*,Auto")
                : new ColumnDefinitions("20,*")
        };

        var iconShell = new Viewbox { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrWhiteSpace(iconName))
        {
            // When building the icon throws, the empty 16 by 16 shell still takes column 0, so the
            // label stays aligned with its siblings.
            try
            {
                iconShell.Child = BuildColoredIcon(iconName);
            }
            catch (Exception)
            {
            }
        }

        Grid.SetColumn(iconShell, 0);
        grid.Children.Add(iconShell);

        var label = new TextBlock
        {
            Text = title,
            Margin = hasTrailing
                ? new Thickness(8, 0, 16, 0)
                : new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Manrope"),
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            Foreground = ForegroundBrush,
            TextAlignment = TextAlignment.Left
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        BindThemeBrush(label, TextBlock.ForegroundProperty, "ChartContextMenuForegroundBrush");

        if (isParent)
        {
            var arrow = new TextBlock
            {
                Text = "▸",
                Foreground = ShortcutBrush,
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 2);
            grid.Children.Add(arrow);
            BindThemeBrush(arrow, TextBlock.ForegroundProperty, "ChartContextMenuShortcutBrush");
        }
        else if (!string.IsNullOrWhiteSpace(shortcut))
        {
            var shortcutBlock = new TextBlock
            {
                Text = shortcut,
                Foreground = ShortcutBrush,
                FontFamily = new FontFamily("Chivo Mono"),
                FontSize = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(shortcutBlock, 2);
            grid.Children.Add(shortcutBlock);
            BindThemeBrush(shortcutBlock, TextBlock.ForegroundProperty, "ChartContextMenuShortcutBrush");
        }

        return grid;
    }

    /// <summary>
    /// Layers three parts in one 16 by 16 cell: the palette background, a centred 12 by 12 SVG icon
    /// and a 3 by 3 dot in the palette's foreground colour at the bottom right.
    /// </summary>
    private static Grid BuildColoredIcon(string iconName)
    {
        var (background, foreground) = GetIconPalette(iconName);
        var tile = new Grid { Width = 16, Height = 16 };
        tile.Children.Add(TileBackground(background));

        var inner = Infrastructure.Services.SvgIconProvider.CreateIcon(iconName, 12, 12);
        inner.HorizontalAlignment = HorizontalAlignment.Center;
        inner.VerticalAlignment = VerticalAlignment.Center;
        tile.Children.Add(inner);

        var dot = new Border
        {
            Width = 3, Height = 3,
            Background = Resource(foreground, "#4A6CF7"),
            CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 1, 1)
        };
        BindThemeBrush(dot, Border.BackgroundProperty, foreground);
        tile.Children.Add(dot);

        return tile;
    }

    /// <summary>
    /// Returns a pair of resource keys, not colours, and the first matching test wins. For example,
    /// "sell-order" gets the sell keys because sell is tested before order, "trash-line" gets the
    /// danger keys, and "closed" matches nothing and gets the default keys, since close is compared
    /// exactly.
    /// </summary>
    private static (string Background, string Foreground) GetIconPalette(string iconName)
    {
        // Trimming and lowercasing let names such as " Trash " match the lowercase keywords.
        var name = iconName.Trim().ToLowerInvariant();

        if (name.Contains("trash") || name.Contains("delete") || name == "close")
            return ("MenuIconDangerBgBrush", "MenuIconDangerFgBrush");
        if (name.Contains("sell") || name.Contains("loss"))
            return ("MenuIconSellBgBrush", "MenuIconSellFgBrush");
        if (name.Contains("buy") || name.Contains("profit"))
            return ("MenuIconBuyBgBrush", "MenuIconBuyFgBrush");
        if (name.Contains("trade") || name.Contains("position") || name.Contains("order"))
            return ("MenuIconTradeBgBrush", "MenuIconTradeFgBrush");
        if (name.Contains("edit") || name.Contains("setting") || name.Contains("custom"))
            return ("MenuIconEditBgBrush", "MenuIconEditFgBrush");
        // Trend, line and draw names share the buy keys, so "headline" also gets them through its
        // "line".
        if (name.Contains("trend") || name.Contains("line") || name.Contains("draw"))
            return ("MenuIconBuyBgBrush", "MenuIconBuyFgBrush");
        if (name.Contains("chart") || name.Contains("grid") || name.Contains("zoom") || name.Contains("refresh") || name.Contains("scroll"))
            return ("MenuIconChartBgBrush", "MenuIconChartFgBrush");
        if (name.Contains("lock") || name.Contains("hide"))
            return ("MenuIconLockBgBrush", "MenuIconLockFgBrush");
        if (name.Contains("print") || name.Contains("screen") || name.Contains("save"))
            return ("MenuIconSaveBgBrush", "MenuIconSaveFgBrush");

        return ("MenuIconDefaultBgBrush", "MenuIconDefaultFgBrush");
    }

    /// <summary>
    /// Every background key shares the same fallback colour, so without theme resources all tiles
    /// look alike.
    /// </summary>
    private static Border TileBackground(string backgroundKey)
    {
        var tile = new Border
        {
            Width = 16,
            Height = 16,
            Background = Resource(backgroundKey, "#E8F0FE"),
            CornerRadius = new CornerRadius(3)
        };
        BindThemeBrush(tile, Border.BackgroundProperty, backgroundKey);
        return tile;
    }

    /// <summary>
    /// The line uses the border brush at 1 high with horizontal insets, matching what
    /// RestyleSeparators applies to existing separators.
    /// </summary>
    public static Separator Separator()
    {
        var separator = new Separator
        {
            Background = BorderBrushColor,
            Height = 1,
            Margin = new Thickness(4, 2, 4, 2)
        };
        BindThemeBrush(separator, TemplatedControl.BackgroundProperty, "ChartContextMenuBorderBrush");
        return separator;
    }

    /// <summary>
    /// Only direct children are handled; RestyleTree calls this once for each level it visits.
    /// </summary>
    public static void RestyleSeparators(ItemsControl host)
    {
        foreach (var separator in host.Items.OfType<Separator>())
        {
            separator.Background = BorderBrushColor;
            separator.Height = 1;
            separator.Margin = new Thickness(4, 2, 4, 2);
            BindThemeBrush(separator, TemplatedControl.BackgroundProperty, "ChartContextMenuBorderBrush");
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a menu already tracked, so its handlers are never attached
    /// twice and each open or close updates OpenMenus once.
    /// </summary>
    public static void Track(ContextMenu menu)
    {
        if (!TrackedMenus.Add(menu))
        {
            return;
        }

        menu.Opened += OnMenuOpened;
        menu.Closed += OnMenuClosed;
    }

    private static void OnMenuOpened(object? sender, EventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            OpenMenus.Add(menu);
        }
    }

    private static void OnMenuClosed(object? sender, EventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            OpenMenus.Remove(menu);
        }
    }

    /// <summary>
    /// Checks the open set, not the tracked set, so it returns true only while a tracked menu is
    /// open.
    /// </summary>
    public static bool IsTracked(ContextMenu menu) => OpenMenus.Contains(menu);

    /// <summary>
    /// The loop runs over a copy because closing can raise Closed, whose handler removes the menu
    /// from OpenMenus during iteration.
    /// </summary>
    public static void CloseAll()
    {
        foreach (var menu in OpenMenus.ToArray())
        {
            try
            {
                menu.Close();
            }
            catch
            {
                // A menu can already be detaching during close/navigation.
            }
        }

        // Clearing afterwards empties the set even for menus whose close threw or raised no Closed
        // event.
        OpenMenus.Clear();
    }

    /// <summary>
    /// Closes the anchor's own open context menu when it is a different one, then opens the given
    /// menu on the anchor; any failure is swallowed and leaves the menu closed.
    /// </summary>
    public static void OpenAtPointer(ContextMenu menu, Control anchor)
    {
        try
        {
            // Close the anchor's own menu first if it is a different one and still open.
            if (anchor.ContextMenu is { } sibling
                && sibling.IsOpen
                && !ReferenceEquals(sibling, menu))
            {
                sibling.Close();
            }

            menu.Open(anchor);
        }
        catch (Exception)
        {
        }
    }
}
