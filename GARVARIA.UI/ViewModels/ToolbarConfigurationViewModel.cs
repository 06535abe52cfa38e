/*
 * Tracks which toolbar items are shown and stores that choice per logged-in user under one
 * settings key. AllItems fixes the full set of items and their order. Show filters any list of ids
 * against AllItems, so VisibleItems follows AllItems' order and unknown ids drop out. Each change
 * rebuilds VisibleItems, points the settings service at the current user, and then saves the ids.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Services;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.ViewModels;

/// <summary>The configurable toolbar's model: which items it shows, kept per user.</summary>
public partial class ToolbarConfigurationViewModel : ObservableObject
{
    private const string SettingKey = "ToolbarItems";
    /// <summary>Prefix of the drawing tools' item ids; the rest is the ChartDrawingMode.</summary>
    public const string DrawItemPrefix = "Draw:";

    /// <summary>
    /// The drawing modes offered on the toolbar, in this order; None appears as the Cursor item.
    /// </summary>
    private static readonly ChartDrawingMode[] ToolbarDrawingModes =
    [
        ChartDrawingMode.None, ChartDrawingMode.TrendLine, ChartDrawingMode.Ray, ChartDrawingMode.HorizontalLine,
        ChartDrawingMode.VerticalLine, ChartDrawingMode.Rectangle, ChartDrawingMode.FibonacciRetracement, ChartDrawingMode.AddText
    ];

    private readonly UISettingsPersistenceService _settings;

    public ToolbarConfigurationViewModel(UISettingsPersistenceService settings)
    {
        _settings = settings;
        // Every item is shown at first, until LoadAsync reads the user's choice.
        Show(AllItems.Select(i => i.Id));
    }

    /// <summary>Every item the toolbar can show: trading, timeframes, drawing tools, chart actions.</summary>
    public static IReadOnlyList<ToolbarCustomizeItem> AllItems { get; } =
    [
        new(nameof(ChartToolbarAction.NewOrder), "New Order", "Trading"),
        new(nameof(ChartToolbarAction.AiAssistant), "AI", "Trading"),
        .. TimeframeRegistry.AllOrderedByDuration.Select(t => new ToolbarCustomizeItem(t.Action.ToString(), t.Title, "Timeframes")),
        .. ToolbarDrawingModes.Select(m => new ToolbarCustomizeItem(DrawItemPrefix + m, m == ChartDrawingMode.None ? "Cursor" : Title(m), "Drawing tools")),
        new(nameof(ChartToolbarAction.ChartOptions), "Options", "Chart"),
        new(nameof(ChartToolbarAction.DeleteAllDrawings), "Clear drawings", "Chart"),
    ];

    /// <summary>The items shown, in the order of AllItems.</summary>
    public ObservableCollection<ToolbarCustomizeItem> VisibleItems { get; } = new();

    public bool IsVisible(string itemId) => VisibleItems.Any(i => i.Id == itemId);

    /// <summary>Reads the logged-in user's toolbar; a user without one gets every item.</summary>
    public async Task LoadAsync()
    {
        SelectUser();
        // The user is selected first so the setting is read from that user's store. A missing
        // setting gives every item.
        var ids = await _settings.LoadSettingAsync<List<string>>(SettingKey);
        Show(ids ?? AllItems.Select(i => i.Id));
    }

    public async Task SetItemVisibleAsync(string itemId, bool visible)
    {
        // Removing the id before adding it back keeps it from being listed twice; Show then puts
        // it back in AllItems' order.
        var ids = VisibleItems.Select(i => i.Id).Where(id => id != itemId).ToList();
        if (visible) ids.Add(itemId);
        Show(ids);
        await SaveAsync();
    }

    public async Task ResetToDefaultAsync()
    {
        Show(AllItems.Select(i => i.Id));
        await SaveAsync();
    }

    private async Task SaveAsync()
    {
        SelectUser();
        await _settings.SaveSettingAsync(SettingKey, VisibleItems.Select(i => i.Id).ToList());
    }

    private void SelectUser()
    {
        // With no user id, the settings service keeps whatever client it had before.
        if (AuthenticationService.Instance.UserId is { Length: > 0 } userId) _settings.SetClientId(userId);
    }

    private void Show(IEnumerable<string> ids)
    {
        // A hash set makes duplicate ids harmless, and ids not in AllItems are ignored.
        var set = ids.ToHashSet();
        VisibleItems.Clear();
        foreach (var item in AllItems.Where(i => set.Contains(i.Id))) VisibleItems.Add(item);
    }

    /// <summary>
    /// Splits the enum name at its inner capitals, so FibonacciRetracement gives 'Fibonacci
    /// retracement' and AddText gives 'Add text'.
    /// </summary>
    private static string Title(ChartDrawingMode mode)
        => string.Concat(mode.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));
}
