using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>The overlay that shows the progress of a workspace restore.</summary>
public class WorkspaceRestoreProgressOverlay : UserControl
{
    public void UpdateProgress(string message, int currentStep, int totalSteps, string? currentItem, double percentComplete) { }
    public void SetComplete(string message) { }
    public Task ShowAsync() { IsVisible = true; return Task.CompletedTask; }
    public Task HideAsync() { IsVisible = false; return Task.CompletedTask; }
}
