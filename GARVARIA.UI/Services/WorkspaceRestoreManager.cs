namespace GARVARIA.UI.Services;

/// <summary>Announces the progress of a workspace restore.</summary>
public sealed class WorkspaceRestoreManager
{
    public static WorkspaceRestoreManager Instance { get; } = new();

    public event EventHandler<RestoreProgressEventArgs>? RestoreProgressChanged;
    public event EventHandler? RestoreCompleted;

    /// <summary>One step of the restore (e.g. a chart window reopened) for the progress overlay.</summary>
    public void ReportProgress(string message, int currentStep, int totalSteps, string? currentItem = null)
        => RestoreProgressChanged?.Invoke(this, new RestoreProgressEventArgs(message, currentStep, totalSteps, currentItem!));

    /// <summary>The restore is over: the overlay shows 100% and goes.</summary>
    public void Complete() => RestoreCompleted?.Invoke(this, EventArgs.Empty);
}
