using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services;

/// <summary>Opens a symbol's chart in the MDI host.</summary>
public static class ChartHelper
{
    public static void OpenChart(string symbolName, SymbolId symbolId) { }
}
