/*
 * Builds the sound settings window from its paired markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The sound settings window.</summary>
public partial class SoundSettingsWindow : Window
{
    public SoundSettingsWindow()
    {
        InitializeComponent();
    }
}
