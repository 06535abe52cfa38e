/*
 * Builds the frameless, themed window chrome and the small set of controls used by tool property
 * dialogs. BuildShell applies the chrome and the dialog stylesheet, then returns a frame holding a
 * draggable title bar and an empty body border for the caller to fill. The factory methods only
 * create controls tagged with props-* style classes. Their look comes from the
 * ToolPropertiesDialog.axaml stylesheet loaded by CreateStyles, so a class renamed here has to be
 * renamed there too. The brush properties look up colour resources on every read and fall back to
 * gray when a resource is missing.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Input;

namespace GARVARIA.UI.Helpers;


internal static class ToolPropertiesTheme
{
    /// <summary>
    /// Title bar height in pixels. It is shared by the shell's first grid row, the title bar's
    /// Height and the window's title-bar hint, so all three stay aligned.
    /// </summary>
    public const int TitleBarHeight = 34;

    /// <summary>
    /// The avares URIs are built from the running assembly's name, falling back to the literal name
    /// when GetName returns no name.
    /// </summary>
    private static readonly string AssemblyName = typeof(ToolPropertiesTheme).Assembly.GetName().Name ?? "GARVARIA.UI";
    private static readonly Uri BaseUri = new($"avares://{AssemblyName}/");
    private static readonly Uri StyleSheetUri = new($"avares://{AssemblyName}/Styles/ToolPropertiesDialog.axaml");

    /// <summary>
    /// Comma-separated list of font families, so the first family available on the platform is
    /// used.
    /// </summary>
    public static FontFamily DialogFont { get; } = new("SF Pro Text, Segoe UI, Inter");
    public static Cursor HandCursor { get; } = new(StandardCursorType.Hand);

    /// <summary>Primary text on the dialog body -- reads the tool's chart-property colour resource.</summary>
    public static IBrush BodyTextBrush => Brush("ChartPropsBodyTextBrush");

    /// <summary>Field labels, checkbox/radio labels and other secondary text.</summary>
    public static IBrush AccentBrush => Brush("ChartPropsAccentBrush");

    /// <summary>
    /// Like the other brush properties, this looks the resource up on each access and yields gray
    /// if it is absent or not a brush.
    /// </summary>
    public static IBrush BorderBrush => Brush("ChartPropsBorderBrush");

    /// <summary>Emphasised (semi-bold) weight.</summary>
    public static FontWeight EmphasisWeight => FontWeight.DemiBold;

    public static Styles CreateStyles()
    {
        var styles = new Styles();
        // The base URI lets relative references inside the included stylesheet resolve against
        // this assembly.
        styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(BaseUri) { Source = StyleSheetUri });
        return styles;
    }

    /// <summary>
    /// Makes the window borderless and transparent with no system chrome, so its whole look, title
    /// bar included, comes from its content.
    /// </summary>
    public static void ApplyChrome(Window win)
    {
        win.Background = Brushes.Transparent;
        win.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        win.SystemDecorations = SystemDecorations.None;
        win.ExtendClientAreaToDecorationsHint = true;
        win.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        win.ExtendClientAreaTitleBarHeightHint = TitleBarHeight;
        win.FontFamily = DialogFont;
        win.FontSize = 11.5;
        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Adds a fresh Styles instance on each call, so applying the chrome twice to one window
        // includes the stylesheet twice.
        win.Styles.Add(CreateStyles());
    }

    /// <summary>
    /// Calls ApplyChrome itself. The body border is handed back through the out parameter so the
    /// caller can fill it after setting the returned frame as the window content.
    /// </summary>
    public static Border BuildShell(Window win, string title, out Border body)
    {
        ApplyChrome(win);

        var frame = new Border { Classes = { "props-frame" } };

        // Example: with TitleBarHeight at 34, this parses "34,*", giving a fixed 34-pixel title
        // row and a body row that takes the remaining height.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse($"{TitleBarHeight},*") };
        frame.Child = root;

        var bar = BuildTitleBar(win, title);
        Grid.SetRow(bar, 0);
        root.Children.Add(bar);

        body = new Border { Classes = { "props-body" } };
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        return frame;
    }

    /// <summary>A draggable title bar with the window title and a close button.</summary>
    public static Border BuildTitleBar(Window win, string title)
    {
        var bar = new Border { Height = TitleBarHeight, Classes = { "props-titlebar" } };

        var layers = new Grid();
        bar.Child = layers;
        // The hairline border shares the grid cell with the content row added after it, so it is
        // layered behind the title and close button.
        layers.Children.Add(new Border { Classes = { "props-titlebar-hairline" } });

        var row = new Grid
        {
            Margin = new Thickness(14, 0, 8, 0),
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
        };
        layers.Children.Add(row);

        var titleBlock = new TextBlock { Text = title, Classes = { "props-titletext" } };
        Grid.SetColumn(titleBlock, 0);
        row.Children.Add(titleBlock);

        // Keeps the displayed title in step with later changes to Window.Title. A null title shows
        // as empty text.
        win.PropertyChanged += (_, e) =>
        {
            if (e.Property == Window.TitleProperty)
                titleBlock.Text = win.Title ?? string.Empty;
        };

        // IsCancel lets the Escape key trigger this button, so Escape closes the window as well as
        // a click does.
        var close = new Button { Content = "✕", IsCancel = true, Classes = { "props-titleclose" } };
        ToolTip.SetTip(close, "Close");
        close.Click += (_, _) => win.Close();
        Grid.SetColumn(close, 1);
        row.Children.Add(close);

        // Only a left-button press starts the platform move drag, which stands in for dragging a
        // native title bar.
        bar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed)
                win.BeginMoveDrag(e);
        };

        return bar;
    }

    /// <summary>A grouped section container.</summary>
    public static Border Section()
    {
        return new Border { Classes = { "props-section" } };
    }

    /// <summary>A floating popup/dropdown surface.</summary>
    public static Border PopupSurface()
    {
        return new Border { Classes = { "props-popup" } };
    }

    // ---- footer -----------------------------------------------------------

    /// <summary>Lays <paramref name="buttons"/> out right-aligned inside a footer <see cref="Border"/>.</summary>
    public static Border Footer(params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        // Buttons are added in argument order, so the last one passed sits at the right edge.
        foreach (var b in buttons)
            row.Children.Add(b);

        return new Border { Classes = { "props-footer" }, Child = row };
    }

    // ---- control factories --------------------------------------------------

    /// <summary>A field/section label.</summary>
    public static TextBlock Label(string text) => new() { Text = text, Classes = { "props-label" } };

    /// <summary>A larger section/group heading.</summary>
    public static TextBlock Header(string text) => new() { Text = text, Classes = { "props-header" } };

    /// <summary>Subdued helper/secondary text.</summary>
    public static TextBlock Muted(string text) => new() { Text = text, Classes = { "props-muted" } };

    /// <summary>A full-width rule.</summary>
    public static Border Separator() => new() { Classes = { "props-separator" } };

    /// <summary>
    /// IsDefault lets the Enter key activate this button.
    /// </summary>
    public static Button PrimaryButton(string text) => new() { Content = text, IsDefault = true, Classes = { "props-primary" } };

    public static Button SecondaryButton(string text) => new() { Content = text, Classes = { "props-secondary" } };

    public static Button DangerButton(string text) => new() { Content = text, Classes = { "props-danger" } };

    /// <summary>A small icon-only button with an optional tooltip.</summary>
    public static Button IconButton(object content, string? tooltip = null)
    {
        var b = new Button { Content = content, Classes = { "props-icon" } };
        if (tooltip != null)
            ToolTip.SetTip(b, tooltip);
        return b;
    }

    /// <summary>A card container.</summary>
    public static Border Card() => new Border { Classes = { "props-card" } };

    /// <summary>A flat, full-width list row (for lists, e.g. saved templates).</summary>
    public static Button ListItemButton(object content) => new() { Content = content, Classes = { "props-listitem" } };

    /// <summary>A colour swatch filled with <paramref name="fill"/>.</summary>
    public static Button SwatchButton(IBrush fill, string? tooltip = null)
    {
        var b = new Button { Background = fill, Classes = { "props-swatch" } };
        if (tooltip != null)
            ToolTip.SetTip(b, tooltip);
        return b;
    }

    /// <summary>A header tab: an invisible underline (<paramref name="underline"/>, show it on selection) behind a flat label.</summary>
    public static Button TabButton(string label, out Border underline)
    {
        // The underline is handed back separately for the caller to place. It starts hidden and is
        // shown through SetTabActive.
        underline = new Border { Classes = { "props-tab-underline" }, IsVisible = false };
        return new Button { Content = label, Classes = { "props-tab" } };
    }

    /// <summary>Toggles the tab's "active" (selected) state and <paramref name="underline"/>'s visibility together.</summary>
    public static void SetTabActive(Button tab, Border underline, bool active)
    {
        if (active)
            tab.Classes.Add("active");
        else
            tab.Classes.Remove("active");
        underline.IsVisible = active;
    }

    // ---- internals ----------------------------------------------------------

    /// <summary>Resolves a brush from the application resources, with a neutral fallback.</summary>
    public static Avalonia.Media.IBrush Brush(
        string key,
        Avalonia.Media.IBrush? fallback = null)
    {
        var app = Avalonia.Application.Current;
        // A resource that exists but is not an IBrush counts as missing, so a Color resource gives
        // the fallback here rather than being wrapped.
        if (app != null && app.TryFindResource(key, out var res) &&
            res is Avalonia.Media.IBrush b)
        {
            return b;
        }
        // Gray is used when the caller passes no fallback.
        return fallback ?? Avalonia.Media.Brushes.Gray;
    }

    /// <summary>
    /// Sets the grid row and column and returns the same control so it can be added inline, for
    /// example grid.Children.Add(At(label, 2, 0)).
    /// </summary>
    public static Control At(Control c, int row, int col)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        return c;
    }

    /// <summary>Vertically centres a control inside its host row.</summary>
    public static T Centered<T>(T control) where T : Control
    {
        control.VerticalAlignment = VerticalAlignment.Center;
        return control;
    }
}
