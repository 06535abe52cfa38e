/*
 * Builds, in code, a dimmed full-area layer with a centered card holding a bold message, a
 * progress bar and a gray item line. Callers feed it progress steps and then a completion message,
 * and toggle it with ShowAsync and HideAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Controls;

/// <summary>The overlay that shows the progress of a workspace restore.</summary>
public class WorkspaceRestoreProgressOverlay : UserControl
{
    private readonly TextBlock _message = new() { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _item = new() { Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Width = 280 };

    public WorkspaceRestoreProgressOverlay()
    {
        // Black at alpha 170 of 255 dims what lies underneath while leaving it faintly visible.
        Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0));
        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#22272E")), CornerRadius = new CornerRadius(6), Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 8, Children = { _message, _progress, _item } }
        };
        _message.Foreground = Brushes.White;
    }

    public void UpdateProgress(string message, int currentStep, int totalSteps, string? currentItem, double percentComplete)
    {
        // With totalSteps 5 and currentStep 2 the text reads "Restoring charts (2/5)"; with
        // totalSteps 0 or less the counter is left off.
        _message.Text = totalSteps > 0 ? $"{message} ({currentStep}/{totalSteps})" : message;
        _item.Text = currentItem ?? string.Empty;
        // Out-of-range percentages are clamped, so 130 shows a full bar and -5 an empty one.
        _progress.Value = Math.Clamp(percentComplete, 0, 100);
    }

    public void SetComplete(string message)
    {
        _message.Text = message;
        _item.Text = string.Empty;
        _progress.Value = 100;
    }

    /// <summary>
    /// Both only flip visibility at once and return a finished task, so awaiting them never waits.
    /// </summary>
    public Task ShowAsync() { IsVisible = true; return Task.CompletedTask; }
    public Task HideAsync() { IsVisible = false; return Task.CompletedTask; }
}
