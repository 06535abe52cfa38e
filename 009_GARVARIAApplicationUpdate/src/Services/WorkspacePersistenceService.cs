using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>The open MDI and detached chart windows of a user, saved at shutdown and restored after login.</summary>
public class WorkspacePersistenceService
{
    private string? _clientId;

    public void SetClientId(string clientId) => _clientId = clientId;

    public Task<WorkspaceStateDto?> LoadWorkspaceAsync() => Task.FromResult<WorkspaceStateDto?>(null);
}

/// <summary>The dock panels' state of a user, saved at shutdown and restored after login.</summary>
public class DockStatePersistenceService
{
    private string? _clientId;

    public void SetClientId(string clientId) => _clientId = clientId;

    public Task SaveAsync(DockPanelStateDto state) => Task.CompletedTask;

    public Task<DockPanelStateDto?> LoadAsync() => Task.FromResult<DockPanelStateDto?>(null);
}
