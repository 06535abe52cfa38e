using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GARVARIA.UI.ViewModels;

/// <summary>One bubble of the AI chat.</summary>
public sealed class AiChatMessage
{
    public bool IsAssistant { get; init; }
    public string Content { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

/// <summary>State and commands of the AI assistant panel.</summary>
public partial class AiChatViewModel : ObservableObject
{
    private readonly Subject<bool> _scrollToEnd = new();

    public ObservableCollection<AiChatMessage> Messages { get; } = new();

    /// <summary>Ticks whenever the chat should scroll to its last message.</summary>
    public IObservable<bool> ScrollToEnd => _scrollToEnd;

    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private string _chartLabel = string.Empty;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isThinking;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isSpeechEnabled;
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private bool _isTranscribing;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsProcessing => IsBusy;

    public IRelayCommand SendMessageCommand => SendCommand;

    public void OnPanelOpened() { }

    [RelayCommand] private void Send() { }
    [RelayCommand] private void Analyze() { }
    [RelayCommand] private void NewAnalysis() { }
    [RelayCommand] private void ToggleSpeech() => IsSpeechEnabled = !IsSpeechEnabled;
    [RelayCommand] private void ToggleMic() { }
    [RelayCommand] private void Academy() { }
    [RelayCommand] private void Clear() => Messages.Clear();
    [RelayCommand] private void Settings() { }
    [RelayCommand] private void Close() => Services.AiAssistant.AiChatPanelService.Instance.Hide();
    [RelayCommand] private void ReadAloud(AiChatMessage? message) { }
}
