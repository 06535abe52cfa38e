using System.Text.Json;
using GARVARIA.Domain.Branding;

namespace GARVARIA.Application.Services;

/// <summary>
/// Per-user UI settings (key → JSON value) in ui-settings.&lt;client&gt;.json under the program's data folder.
/// </summary>
public class UISettingsPersistenceService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _clientId;

    public void SetClientId(string clientId) => _clientId = clientId;

    private string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder,
        string.IsNullOrEmpty(_clientId) ? "ui-settings.json" : $"ui-settings.{_clientId}.json");

    public async Task<T?> LoadSettingAsync<T>(string key)
    {
        var all = await ReadAllAsync();
        return all.TryGetValue(key, out var element) ? element.Deserialize<T>() : default;
    }

    public async Task SaveSettingAsync<T>(string key, T value)
    {
        await _gate.WaitAsync();
        try
        {
            var all = await ReadAllUnlockedAsync();
            all[key] = JsonSerializer.SerializeToElement(value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally { _gate.Release(); }
    }

    private async Task<Dictionary<string, JsonElement>> ReadAllAsync()
    {
        await _gate.WaitAsync();
        try { return await ReadAllUnlockedAsync(); }
        finally { _gate.Release(); }
    }

    private async Task<Dictionary<string, JsonElement>> ReadAllUnlockedAsync()
    {
        if (!File.Exists(FilePath)) return new();
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await File.ReadAllTextAsync(FilePath)) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
