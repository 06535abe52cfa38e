/*
 * Edits chart display options held in a ChartOptionsViewModel and draws a live candle preview from
 * them. Once loaded, any property change on the view model queues a preview redraw on the UI
 * thread. OK copies the edited values onto the chart through ApplyTo; Cancel closes without
 * applying them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GARVARIA.UI.Chart;

public partial class ChartOptionsWindow : Window
{
    private readonly StockChart? _chart;

    public ChartOptionsWindow()
    {
        InitializeComponent();
        // Drawing waits for Loaded because the preview needs measured canvas bounds.
        Loaded += OnWindowLoaded;
    }

    /// <summary>Edits the chart's options; OK applies them to the chart.</summary>
    public ChartOptionsWindow(ChartOptionsViewModel viewModel, StockChart chart) : this()
    {
        DataContext = viewModel;
        _chart = chart;
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // A window built with the parameterless constructor has no chart, so OK only closes it.
        if (DataContext is ChartOptionsViewModel viewModel && _chart != null) viewModel.ApplyTo(_chart);
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Draws a few candles in the chosen colours on the chosen background.</summary>
    private void RedrawPreview()
    {
        if (DataContext is not ChartOptionsViewModel viewModel) return;
        var canvas = PreviewCanvas;
        canvas.Children.Clear();
        double w = canvas.Bounds.Width, h = canvas.Bounds.Height;
        // Before layout the bounds can be zero, and then nothing is drawn.
        if (w <= 0 || h <= 0) return;
        canvas.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(viewModel.BackgroundColor));
        var grid = GetThemeBrush("ChartPropsBorderBrush", "#444C56");
        // This draws two grid lines, at one third and two thirds of the height.
        for (int i = 1; i < 3; i++)
            canvas.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new(0, h * i / 3), EndPoint = new(w, h * i / 3), Stroke = grid, StrokeThickness = 1 });
        // Each close is a fraction of the canvas height, measured up from the bottom.
        double[] closes = [0.5, 0.62, 0.55, 0.7, 0.66, 0.5, 0.42, 0.55, 0.6, 0.48, 0.38, 0.45];
        double step = w / (closes.Length + 1), open = 0.45;
        for (int i = 0; i < closes.Length; i++)
        {
            // For example, the first candle opens at 0.45 and closes at 0.5, so it is bullish. Its
            // body top sits at h*0.5 and its height is h*0.05, and the wick reaches h*0.06 beyond
            // each end.
            double close = closes[i], top = Math.Max(open, close), bottom = Math.Min(open, close);
            var brush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(close >= open ? viewModel.BullColor : viewModel.BearColor));
            double x = step * (i + 1);
            var wick = new Avalonia.Controls.Shapes.Line { StartPoint = new(x, h * (1 - top - 0.06)), EndPoint = new(x, h * (1 - bottom + 0.06)), Stroke = brush, StrokeThickness = 1 };
            // The height is kept at one pixel or more, so a flat candle stays visible.
            var body = new Avalonia.Controls.Shapes.Rectangle { Width = step * 0.6, Height = Math.Max(1, h * (top - bottom)), Fill = brush };
            Canvas.SetLeft(body, x - step * 0.3);
            Canvas.SetTop(body, h * (1 - top));
            canvas.Children.Add(wick);
            canvas.Children.Add(body);
            // Each candle opens at the previous close.
            open = close;
        }
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ChartOptionsViewModel viewModel)
        {
            viewModel.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(RedrawPreview);
        }
        Dispatcher.UIThread.Post(RedrawPreview);
    }

    private Avalonia.Media.IBrush GetThemeBrush(string key, string fallback)
    {
        // When the theme has no brush under this key, the fixed fallback colour is used instead.
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is Avalonia.Media.IBrush brush)
            return brush;
        
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
    }
}
