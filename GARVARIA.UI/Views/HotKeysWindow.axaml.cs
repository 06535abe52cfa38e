using Avalonia.Controls;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views;

/// <summary>Lists the program's hot keys.</summary>
public partial class HotKeysWindow : Window
{
    public HotKeysWindow()
    {
        InitializeComponent();
        // The column widths the user gave the grid come back the next time the window opens.
        var columnWidths = new DataGridPersistenceHelper(HotKeysGrid, "HotKeys");
        Opened += async (_, _) => await columnWidths.InitializeAsync();
        Closing += async (_, _) => await columnWidths.CleanupAsync();
    }
}
