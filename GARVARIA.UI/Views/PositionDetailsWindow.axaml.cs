/*
 * Builds a read-only list of one position's fields in code. Each field becomes a grid row with a
 * dimmed label and a selectable, semi-bold value that can be copied.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>The details of one open position, as the trade panel knows them.</summary>
public partial class PositionDetailsWindow : Window
{
    /// <summary>
    /// The markup-only constructor leaves the grid empty and Position null.
    /// </summary>
    public PositionDetailsWindow()
    {
        InitializeComponent();
    }

    public PositionDetailsWindow(PositionViewModel position) : this()
    {
        Position = position;
        Title = $"Position #{position.Ticket} – {position.Symbol}";
        // Open time is shown in local time. A trailing stop of 0 or below shows as "-".
        var rows = new (string Label, string Value)[]
        {
            ("Ticket", position.Ticket.ToString()),
            ("Symbol", position.Symbol),
            ("Type", position.Type),
            ("Volume", position.Volume),
            ("Open time", position.OpenTime.ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss")),
            ("Open price", position.OpenPrice),
            ("Current price", position.CurrentPrice),
            ("Stop loss", position.StopLossDisplay),
            ("Take profit", position.TakeProfitDisplay),
            ("Trailing stop", position.TrailingStopPoints > 0 ? $"{position.TrailingStopPoints} points" : "-"),
            ("Commission", position.Commission),
            ("Interest", position.Interest),
            ("Profit", position.Profit),
            ("Comment", position.Comment)
        };
        // Each field adds an auto-height row. The label stays in column 0 and the value goes to
        // column 1 of that row.
        for (var i = 0; i < rows.Length; i++)
        {
            DetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = rows[i].Label + ":", Margin = new Avalonia.Thickness(0, 0, 8, 4), Opacity = 0.7 };
            var value = new SelectableTextBlock { Text = rows[i].Value, FontWeight = FontWeight.SemiBold };
            Grid.SetRow(label, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            DetailsGrid.Children.Add(label);
            DetailsGrid.Children.Add(value);
        }
    }

    public PositionViewModel? Position { get; }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
