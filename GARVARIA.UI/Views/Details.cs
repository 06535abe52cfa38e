/*
 * Declares two user controls with no members of their own.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

public class Details : UserControl
{
}

public class DataView : UserControl
{
}
