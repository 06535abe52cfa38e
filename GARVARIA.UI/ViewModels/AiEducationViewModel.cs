/*
 * Runs the academy chat the same way as the assistant panel, but under the education system prompt
 * and without a chart. Typed questions and topic buttons both go through AskAsync, which sends the
 * whole message list as turns and then appends the reply or shows the error. Each request owns a
 * CancellationTokenSource so Clear can drop an answer in flight, and only the current request
 * resets IsBusy. Speech goes through AiSpeechStandIn, with _speaking tracking the bubble being
 * read. Unlike the panel, toggling speech here is not saved to the settings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.ViewModels;

/// <summary>One bubble of the academy chat.</summary>
public sealed class ChatMessage
{
    public bool IsAssistant { get; init; }
    public string Text { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

/// <summary>The technical-analysis academy: questions and topic lessons under the education prompt, no chart.</summary>
public partial class AiEducationViewModel : ObservableObject
{
    /// <summary>
    /// The education prompt is built anew for every question, when the question is asked.
    /// </summary>
    private readonly AiChatService _chat = new(() => AiEducationSystemPrompt.Build());
    private CancellationTokenSource? _cts;
    private ChatMessage? _speaking;

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    [ObservableProperty] private string _inputText = string.Empty;
    /// <summary>
    /// IsSending and IsProcessing both mirror IsBusy, so the attribute raises their changes
    /// together with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSending), nameof(IsProcessing))] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorMessage;
    [ObservableProperty] private bool _isSpeechEnabled;
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private bool _isTranscribing;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsSending => IsBusy;
    public bool IsProcessing => IsBusy;

    /// <summary>
    /// Another name for the generated SendCommand, for views that bind SendMessageCommand.
    /// </summary>
    public IAsyncRelayCommand SendMessageCommand => SendCommand;

    public AiEducationViewModel()
    {
        IsSpeechEnabled = AiSettings.Load().AutoSpeakReplies;
    }

    /// <summary>Sends the typed question; an empty one is not sent.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        var text = InputText?.Trim();
        if (string.IsNullOrEmpty(text) || IsBusy) return;
        InputText = string.Empty;
        await AskAsync(text);
    }

    /// <summary>A topic button: its lesson request is asked as the learner's question.</summary>
    [RelayCommand]
    private Task AskTopicAsync(string? prompt)
    {
        // Null, empty or whitespace prompts and clicks while busy are ignored. A valid prompt is
        // sent untrimmed.
        if (string.IsNullOrWhiteSpace(prompt) || IsBusy) return Task.CompletedTask;
        return AskAsync(prompt);
    }

    private async Task AskAsync(string question)
    {
        // Added before the call, so the turns built below end with this question.
        Messages.Add(new ChatMessage { IsAssistant = false, Text = question });
        ErrorMessage = null;
        IsBusy = true;
        // Held in a local so that, after Clear or a newer question replaces the field, this call
        // still checks its own token.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // The whole chat, with IsAssistant mapped to the role, is sent as history on each
            // question.
            var turns = Messages
                .Select(m => new AiChatTurn(m.IsAssistant ? AiChatRole.Assistant : AiChatRole.User, m.Text))
                .ToList();
            var reply = await _chat.AskAsync(turns, cts.Token);
            // If the chat was cleared while the reply was pending, the reply is dropped.
            if (cts.IsCancellationRequested) return;
            // An error reply is shown only as ErrorMessage and never joins Messages, so it is not
            // resent as history.
            if (reply.IsError)
            {
                ErrorMessage = reply.Text;
                return;
            }
            var answer = new ChatMessage { IsAssistant = true, Text = reply.Text };
            Messages.Add(answer);
            if (IsSpeechEnabled) Speak(answer);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the request that still owns _cts resets IsBusy. A cancelled request finds the
            // field nulled or replaced and leaves it alone.
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private void Clear()
    {
        // Cancelling makes the pending AskAsync drop its reply, and nulling the field keeps that
        // call's finally block from touching IsBusy.
        _cts?.Cancel();
        _cts = null;
        IsBusy = false;
        StopSpeaking();
        Messages.Clear();
        ErrorMessage = null;
    }

    [RelayCommand]
    private void ToggleSpeech()
    {
        // Changed only in memory: the saved AutoSpeakReplies stays as it was, so a new view model
        // starts from the setting again.
        IsSpeechEnabled = !IsSpeechEnabled;
        if (!IsSpeechEnabled) StopSpeaking();
    }

    /// <summary>First click starts recording; the second ends it and sends the transcription.</summary>
    [RelayCommand]
    private async Task ToggleListeningAsync()
    {
        if (!IsListening)
        {
            AiSpeechStandIn.Instance.StartRecording();
            IsListening = true;
            return;
        }
        IsListening = false;
        IsTranscribing = true;
        string text;
        // IsTranscribing drops even if transcription throws; the exception still leaves the
        // command.
        try { text = await AiSpeechStandIn.Instance.StopAndTranscribeAsync(CancellationToken.None); }
        finally { IsTranscribing = false; }
        if (string.IsNullOrWhiteSpace(text)) return;
        // Sent through SendAsync, so the text is trimmed and skipped while busy, like a typed
        // question.
        InputText = text;
        await SendAsync();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        var window = new AiSettingsWindow();
        // Modal over a visible main window, with the task discarded; otherwise the dialog opens as
        // a plain window. The speech toggle is not re-read after it closes.
        if (App.MainWindow is { IsVisible: true } owner) _ = window.ShowDialog(owner);
        else window.Show();
    }

    /// <summary>Reads the message aloud, or stops it when it is the one being read.</summary>
    [RelayCommand]
    private void Speak(ChatMessage? message)
    {
        if (message == null) return;
        // A second click on the bubble being read stops it. A click on another bubble switches
        // reading to that one.
        if (ReferenceEquals(_speaking, message))
        {
            StopSpeaking();
            return;
        }
        _speaking = message;
        AiSpeechStandIn.Instance.Speak(message.Text);
    }

    private void StopSpeaking()
    {
        _speaking = null;
        AiSpeechStandIn.Instance.StopSpeaking();
    }
}
