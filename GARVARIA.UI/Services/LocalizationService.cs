namespace GARVARIA.UI.Services;

/// <summary>Translations of the program's texts by key. The program ships no translations: a key stands for itself.</summary>
public sealed class LocalizationService
{
    public static LocalizationService Instance { get; } = new();

    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    /// <summary>The text for the key, or the key itself when there is none.</summary>
    public string Translate(string key) => _texts.TryGetValue(key, out var text) ? text : key;
}
