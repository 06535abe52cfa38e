using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>The Navigator: the accounts tree, and the Chat Support and Telegram tabs.</summary>
public class Navigator : UserControl
{
    public void ActivateChatSupportTab() { }
    public void ActivateTelegramTab() { }
}
