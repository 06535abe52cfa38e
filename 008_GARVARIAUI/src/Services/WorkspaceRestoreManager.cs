namespace GARVARIA.UI.Services;

/// <summary>Announces the progress of a workspace restore.</summary>
public sealed class WorkspaceRestoreManager
{
    public static WorkspaceRestoreManager Instance { get; } = new();

    public event EventHandler<RestoreProgressEventArgs>? RestoreProgressChanged;
    public event EventHandler? RestoreCompleted;
}
