namespace GARVARIA.UI.ViewModels;

/// <summary>The tabs of the trade panel.</summary>
public enum TerminalTab
{
    Trade,
    History,
    Journal,
    News,
    Alerts,
    Mailbox
}
