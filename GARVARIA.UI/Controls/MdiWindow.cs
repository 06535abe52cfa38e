using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Controls;

/// <summary>
/// A chart window inside the MDI host: a title bar (drag to move, double-click to maximize or restore; buttons
/// maximize/restore, detach, close) over its content, and a grip at the bottom right to resize it.
/// </summary>
public class MdiWindow : ContentControl
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<MdiWindow, string>(nameof(Title), string.Empty);
    /// <summary>
    /// Windows start maximized, filling the host. Moving and resizing stay off until the window is
    /// restored to WindowBounds.
    /// </summary>
    public static readonly StyledProperty<bool> IsMaximizedProperty = AvaloniaProperty.Register<MdiWindow, bool>(nameof(IsMaximized), true);

    /// <summary>Smallest size a resize leaves.</summary>
    private const double MinSize = 120;

    private Point? _moveStart;
    private Point? _resizeStart;
    private Rect _startBounds;
    private bool _isActive;
    private Grid? _titleBar;

    static MdiWindow()
    {
        // The host lays its windows out again whenever this flag flips, so a window switches
        // between filling the host and standing at WindowBounds.
        IsMaximizedProperty.Changed.AddClassHandler<MdiWindow>((w, _) => (w.Parent as Layoutable)?.InvalidateMeasure());
    }

    public MdiWindow()
    {
        Template = new FuncControlTemplate<MdiWindow>(BuildTemplate);
        // Any press inside the window, the chart's own included, makes it the active one.
        AddHandler(PointerPressedEvent, (_, _) => BringToFront(), RoutingStrategies.Tunnel);
    }

    public string ChartId { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public SymbolId SymbolId { get; set; }
    public int Timeframe { get; set; }

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>A maximized window fills the host; otherwise it stands at WindowBounds.</summary>
    public bool IsMaximized { get => GetValue(IsMaximizedProperty); set => SetValue(IsMaximizedProperty, value); }

    /// <summary>Place and size of the window in the host when not maximized.</summary>
    public Rect WindowBounds { get; set; } = new(0, 0, 640, 400);

    /// <summary>The host's active window (title bar highlighted).</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            ShowActive();
        }
    }

    public event EventHandler? CloseRequested;
    public event EventHandler? Activated;
    public event EventHandler? DetachRequested;

    public void BringToFront()
    {
        if (Parent is Panel panel)
        {
            // Puts this window one above the highest sibling window. For example, with siblings at
            // 3 and 5 it gets 6. DefaultIfEmpty keeps Max from throwing when the host has no
            // windows.
            var top = panel.Children.OfType<MdiWindow>().Select(w => w.ZIndex).DefaultIfEmpty(0).Max();
            ZIndex = top + 1;
        }
        // Activated is raised even when the parent is not a Panel, so the service still marks the
        // window active.
        Activated?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    public void RequestDetach() => DetachRequested?.Invoke(this, EventArgs.Empty);

    private Control BuildTemplate(MdiWindow window, INameScope scope)
    {
        var title = new TextBlock { Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        title.Bind(TextBlock.TextProperty, window.GetObservable(TitleProperty));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("MdiWindowTitleTextBrush"));

        _titleBar = new Grid { Height = 24, ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        _titleBar.Children.Add(title);
        AddCaptionButton(_titleBar, 1, "□", "Maximize / restore", () => IsMaximized = !IsMaximized);
        AddCaptionButton(_titleBar, 2, "⧉", "Detach", RequestDetach);
        AddCaptionButton(_titleBar, 3, "✕", "Close", RequestClose);
        _titleBar.DoubleTapped += (_, _) => IsMaximized = !IsMaximized;
        _titleBar.PointerPressed += (_, e) => BeginDrag(e, ref _moveStart);
        DockPanel.SetDock(_titleBar, Avalonia.Controls.Dock.Top);
        // IsActive can be set before the template exists, when _titleBar is still null and
        // ShowActive does nothing. Applying it here catches that up.
        ShowActive();

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, window.GetObservable(ContentProperty));
        // The presenter is registered under its name in the template's scope so it can be found by
        // that name.
        presenter.RegisterInNameScope(scope);
        var grip = new Border
        {
            Width = 12, Height = 12, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom
        };
        grip.PointerPressed += (_, e) => BeginDrag(e, ref _resizeStart);

        // The grip is added after the presenter in the same Panel, so it draws above the chart and
        // receives presses in its corner.
        var frame = new Border { BorderThickness = new Thickness(1), Child = new DockPanel { Children = { _titleBar, new Panel { Children = { presenter, grip } } } } };
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("MdiWindowBorderBrush"));
        return frame;
    }

    private static void AddCaptionButton(Grid titleBar, int column, string glyph, string tip, Action click)
    {
        var button = new Button { Content = glyph, Background = Brushes.Transparent, Padding = new Thickness(8, 0), FontSize = 11, VerticalAlignment = VerticalAlignment.Stretch };
        button.Bind(ForegroundProperty, button.GetResourceObservable("MdiWindowTitleTextBrush"));
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        Grid.SetColumn(button, column);
        titleBar.Children.Add(button);
    }

    /// <summary>
    /// A new binding replaces the old one, so repeated calls don't stack brushes.
    /// </summary>
    private void ShowActive()
        => _titleBar?.Bind(Panel.BackgroundProperty, _titleBar.GetResourceObservable(_isActive ? "MdiWindowActiveTitleBarBrush" : "MdiWindowTitleBarBrush"));

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // This only acts during a drag. Positions are taken in host coordinates, because the
        // window itself moves while the pointer moves.
        if (Parent is not Visual host || (_moveStart == null && _resizeStart == null)) return;
        var p = e.GetPosition(host);
        if (_moveStart is { } m)
            WindowBounds = _startBounds.WithX(_startBounds.X + p.X - m.X).WithY(Math.Max(0, _startBounds.Y + p.Y - m.Y));
        else if (_resizeStart is { } r)
            WindowBounds = _startBounds.WithWidth(Math.Max(MinSize, _startBounds.Width + p.X - r.X)).WithHeight(Math.Max(MinSize, _startBounds.Height + p.Y - r.Y));
        (Parent as Layoutable)?.InvalidateMeasure();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _moveStart = _resizeStart = null;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture also ends a drag, so the window never keeps following the pointer without
        // a button held.
        _moveStart = _resizeStart = null;
    }

    private void BeginDrag(PointerPressedEventArgs e, ref Point? start)
    {
        // No drag starts while maximized, outside a visual host, or with any button but the left
        // one.
        if (IsMaximized || Parent is not Visual host || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The start point and the start bounds are taken together, because OnPointerMoved offsets
        // both by the same pointer delta.
        start = e.GetPosition(host);
        _startBounds = WindowBounds;
        // Capture keeps move events coming to this window after the pointer leaves it. Marking the
        // press handled stops it from going further up the tree.
        e.Pointer.Capture(this);
        e.Handled = true;
    }
}
