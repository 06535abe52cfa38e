/*
 * Holds one entry of the Market Watch column chooser: a fixed key and header, and an IsChecked
 * flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One entry of the Market Watch column chooser.</summary>
public partial class ColumnOption : ObservableObject
{
    public ColumnOption(MarketWatchColumn key, string header, bool isChecked)
    {
        Key = key;
        Header = header;
        // Setting the field directly skips the change notification while the object is being
        // built.
        _isChecked = isChecked;
    }

    public MarketWatchColumn Key { get; }
    public string Header { get; }

    [ObservableProperty] private bool _isChecked;
}
