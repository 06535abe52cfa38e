using System.Collections.ObjectModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Backs the "Hot Keys" window. Holds a static catalog of keyboard
/// shortcuts advertised as pairs — the left cell is "primary" copy,
/// the right cell is "secondary" copy.
/// </summary>
public sealed class HotKeysWindowViewModel
{
    /// <summary>
    /// Flat row list. Each row carries up to two HotKey/concept
    /// pairs.
    /// </summary>
    public ObservableCollection<HotKeyRow> Rows { get; } = new()
    {
        new HotKeyRow("F9",               "Open New Order window",          "F10",             "Maximize Market Watch panel"),
        new HotKeyRow("F11",              "Toggle full screen mode",        "Ctrl + U",        "Open Symbols window"),
        new HotKeyRow("Ctrl + M",         "Show/hide Market Watch",         "Ctrl + N",        "Show/hide Navigator"),
        new HotKeyRow("Ctrl + T",         "Focus Trade panel",              "Ctrl + F9",       "Focus Trade tab"),
        new HotKeyRow("F8",               "Chart: open chart properties",   "Ctrl + W / Ctrl + F4", "Chart: close active chart"),
        new HotKeyRow("Ctrl + B",         "Chart: open objects list",       "Ctrl + I",        "Chart: open indicators list"),
        new HotKeyRow("Ctrl + F",         "Chart: crosshair measurement mode", "Ctrl + G",     "Chart: show/hide grid"),
        new HotKeyRow("Ctrl + L",         "Chart: show/hide tick volumes",  "Ctrl + P",        "Chart: print/save picture"),
        new HotKeyRow("Ctrl + S",         "Chart: export data to CSV",      "NumPad 5",        "Chart: reset zoom"),
        new HotKeyRow("+ / -",            "Chart: zoom in/out",             "Home / End",      "Chart: move to first/last record"),
        new HotKeyRow("Arrow keys",       "Chart: scroll left/right",       "Page Up / Page Down", "Chart: fast scroll left/right"),
        new HotKeyRow("Alt + 1",          "Chart: bar chart",               "Alt + 2",         "Chart: candlestick chart"),
        new HotKeyRow("Alt + 3",          "Chart: line chart",              "Delete / Backspace", "Chart: delete selected/last drawing"),
        new HotKeyRow("Enter",            "Market Watch: open chart for selected symbol", "Type letters", "Market Watch: jump to matching symbol"),
        new HotKeyRow("Enter",            "Market Watch search: add/select symbol and open chart", "Escape", "Market Watch search: clear or close search"),
        new HotKeyRow("Ctrl + C",         "Journal: copy selected row",     "Ctrl + A",        "Journal: select all rows"),
        new HotKeyRow("Ctrl + F",         "Journal: focus search",          "Escape",          "Journal: clear search"),
        new HotKeyRow("Enter",            "AI Chat: send message",          "Shift + Enter",   "AI Chat: insert a new line"),
        new HotKeyRow("Ctrl + P",         "Print Preview: print",           "Escape",          "Print Preview: close window"),
        new HotKeyRow("Enter",            "Dialog: confirm/default action", "Escape",          "Dialog: cancel or close"),
        new HotKeyRow("Ctrl + Shift + C", "Account created: copy all credentials", "Ctrl + C", "Account created: copy focused credential"),
        new HotKeyRow("Enter",            "New Order symbol picker: select first match", "Escape", "New Order symbol picker: close"),
        new HotKeyRow("Down Arrow",       "New Order symbol picker: focus symbol tree", "",      ""),
        new HotKeyRow("Enter",            "Chart text editor: apply text", "Escape",           "Chart text editor: cancel editing")
    };
}
