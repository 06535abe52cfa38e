using Avalonia.Controls;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Controls;

/// <summary>A chart detached from the MDI host into a window of its own.</summary>
public class MtWindow : Window
{
    public string ChartId { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public SymbolId SymbolId { get; set; }
    public int Timeframe { get; set; }

    public MtWindow()
    {
        Width = 900;
        Height = 560;
    }
}
