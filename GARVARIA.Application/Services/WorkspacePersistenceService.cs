using System.Text.Json;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>The open MDI and detached chart windows of a user, saved at shutdown and restored after login.</summary>
public class WorkspacePersistenceService
{
    private readonly PerUserJsonFile<WorkspaceStateDto> _file = new("workspace");

    public void SetClientId(string clientId) => _file.ClientId = clientId;

    public Task<WorkspaceStateDto?> LoadWorkspaceAsync() => Task.FromResult(_file.Load());

    /// <summary>Writes the workspace at once (the program may be shutting down).</summary>
    public Task SaveWorkspaceAsync(WorkspaceStateDto state)
    {
        _file.Save(state);
        return Task.CompletedTask;
    }

    /// <summary>Deletes the current user's saved workspace.</summary>
    public void Delete() => _file.Delete();
}

/// <summary>The dock panels' state of a user, saved at shutdown and restored after login.</summary>
public class DockStatePersistenceService
{
    private readonly PerUserJsonFile<DockPanelStateDto> _file = new("dock-state");

    public void SetClientId(string clientId) => _file.ClientId = clientId;

    /// <summary>Writes the state at once (the program may be shutting down).</summary>
    public Task SaveAsync(DockPanelStateDto state)
    {
        _file.Save(state);
        return Task.CompletedTask;
    }

    public Task<DockPanelStateDto?> LoadAsync() => Task.FromResult(_file.Load());

    /// <summary>Deletes the current user's saved panel state.</summary>
    public void Delete() => _file.Delete();
}

/// <summary>One JSON file per user (&lt;name&gt;.&lt;client&gt;.json) under the program's data folder; nothing without a user.</summary>
internal sealed class PerUserJsonFile<T>(string name) where T : class
{
    private readonly Lock _gate = new();

    public string? ClientId { get; set; }

    private string? FilePath => string.IsNullOrEmpty(ClientId) ? null : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, $"{name}.{ClientId}.json");

    public T? Load()
    {
        var path = FilePath;
        if (path == null) return null;
        lock (_gate)
        {
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
            catch (JsonException) { return null; }
        }
    }

    public void Save(T value)
    {
        var path = FilePath;
        if (path == null) return;
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public void Delete()
    {
        var path = FilePath;
        if (path == null) return;
        lock (_gate)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
