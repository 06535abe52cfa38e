using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>The area of the Charts tool that holds the MDI chart windows.</summary>
public class MdiHost : Panel
{
}
