/*
 * Backs the AI settings dialog. The constructor copies the saved AiSettings and the token state
 * into bindable properties. ToSettings builds a fresh AiSettings from them for saving or testing,
 * and CloseRequested tells the dialog to close. The token is kept apart from the settings, in
 * AiTokenVault; Token holds only what is typed and is emptied once saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.Services.AiAssistant;

namespace GARVARIA.UI.ViewModels;

/// <summary>The AI settings dialog: provider, model, base URL, sampling, the panel's choices and the token.</summary>
public partial class AiSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Lists every value of the enum, in declaration order.
    /// </summary>
    public IReadOnlyList<AiProvider> Providers { get; } = Enum.GetValues<AiProvider>();

    [ObservableProperty] private AiProvider _provider;
    [ObservableProperty] private IReadOnlyList<string> _models = Array.Empty<string>();
    [ObservableProperty] private string _model = string.Empty;
    [ObservableProperty] private string? _baseUrl;
    [ObservableProperty] private double _temperature;
    /// <summary>
    /// Held as a decimal and truncated by ToSettings, so 1500.9 is saved as 1500.
    /// </summary>
    [ObservableProperty] private decimal _maxOutputTokens;
    [ObservableProperty] private bool _autoAnalyzeOnOpen;
    [ObservableProperty] private bool _autoSpeakReplies;
    [ObservableProperty] private string _token = string.Empty;
    [ObservableProperty] private bool _hasToken;
    [ObservableProperty] private string? _status;

    /// <summary>Raised by Save and Cancel: the dialog closes.</summary>
    public event Action? CloseRequested;

    public AiSettingsViewModel()
    {
        var s = AiSettings.Load();
        Provider = s.Provider;
        // Setting Provider above may already run OnProviderChanged. Model is assigned after it, so
        // the saved model is kept even when the list does not contain it.
        Models = AiSettings.AvailableModelsFor(s.Provider);
        Model = s.Model;
        BaseUrl = s.CustomProxyBaseUrl;
        Temperature = s.Temperature;
        MaxOutputTokens = s.MaxOutputTokens;
        AutoAnalyzeOnOpen = s.AutoAnalyzeOnOpen;
        AutoSpeakReplies = s.AutoSpeakReplies;
        HasToken = AiTokenVault.HasToken;
    }

    partial void OnProviderChanged(AiProvider value)
    {
        Models = AiSettings.AvailableModelsFor(value);
        // CustomProxy keeps any typed model. Other providers replace a model missing from their
        // list with their default, as happens when switching away from a provider that offered it.
        if (value != AiProvider.CustomProxy && !Models.Contains(Model))
            Model = AiSettings.DefaultModelFor(value);
    }

    [RelayCommand]
    private void SaveToken()
    {
        // The status follows the vault afterwards: if it then reports no token, the message says
        // the token was cleared.
        AiTokenVault.Save(Token.Trim());
        Token = string.Empty;
        HasToken = AiTokenVault.HasToken;
        Status = HasToken ? "Token saved." : "Token cleared.";
    }

    [RelayCommand]
    private void ClearToken()
    {
        AiTokenVault.Clear();
        Token = string.Empty;
        HasToken = AiTokenVault.HasToken;
        Status = "Token cleared.";
    }

    /// <summary>A short question to the provider with these settings and the typed token, or the saved one.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        // A typed token is tested first. An empty box falls back to the token already saved.
        var token = string.IsNullOrWhiteSpace(Token) ? AiTokenVault.TryRead() : Token.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            Status = "✗ No token to test.";
            return;
        }
        Status = "Testing…";
        // Tests the values currently in the dialog; nothing is saved by testing.
        var (ok, message) = await AiChatService.TestTokenAsync(ToSettings(), token, CancellationToken.None);
        Status = ok ? $"✓ Connected. {message}" : $"✗ {message}";
    }

    [RelayCommand]
    private void Save()
    {
        // A typed token is stored along with the settings. An empty box leaves the stored token as
        // it is.
        if (!string.IsNullOrWhiteSpace(Token)) SaveToken();
        ToSettings().Save();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();

    /// <summary>
    /// The model is trimmed, with null becoming empty. A blank base URL is stored as null.
    /// </summary>
    private AiSettings ToSettings() => new()
    {
        Provider = Provider,
        Model = Model?.Trim() ?? string.Empty,
        CustomProxyBaseUrl = string.IsNullOrWhiteSpace(BaseUrl) ? null : BaseUrl.Trim(),
        Temperature = Temperature,
        MaxOutputTokens = (int)MaxOutputTokens,
        AutoAnalyzeOnOpen = AutoAnalyzeOnOpen,
        AutoSpeakReplies = AutoSpeakReplies
    };
}
