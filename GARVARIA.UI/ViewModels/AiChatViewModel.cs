/*
 * Drives the AI assistant panel. Each question is appended to Messages, and the whole list is
 * turned into role-tagged turns and sent through AiChatService. The reply is then appended, or
 * shown as ErrorMessage. Each request gets its own CancellationTokenSource, so Clear can abandon
 * an answer in flight, and only the request that is still current resets the busy flags.
 * ActiveChartTracker feeds the chart caption, and AiSettings supplies the auto-speak and
 * auto-analyse choices. AiSpeechStandIn records and reads aloud, while _speaking marks the bubble
 * being read so a second click on it stops reading.
 */
using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.Views.ToolWindow;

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
    /// <summary>
    /// Only AskAsync pushes to it: once after the question and once after a successful answer. An
    /// error or a cancellation adds no second tick.
    /// </summary>
    private readonly Subject<bool> _scrollToEnd = new();

    // Every question carries the active chart's snapshot in the system prompt, captured when it is asked.
    private readonly AiChatService _chat = new(() => ChartAiSnapshotProvider.TryCapture());
    /// <summary>
    /// The request in flight, or null when idle. AskAsync compares it with its own source to tell
    /// whether it is still the current request.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Compared by reference, so ReadAloud on the same bubble stops reading instead of restarting
    /// it.
    /// </summary>
    private AiChatMessage? _speaking;

    public ObservableCollection<AiChatMessage> Messages { get; } = new();

    /// <summary>Ticks whenever the chat should scroll to its last message.</summary>
    public IObservable<bool> ScrollToEnd => _scrollToEnd;

    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private string _chartLabel = string.Empty;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isThinking;
    /// <summary>
    /// HasError is derived from this field, so the attribute raises a HasError change together with
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorMessage;
    [ObservableProperty] private bool _isSpeechEnabled;
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private bool _isTranscribing;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public AiChatViewModel()
    {
        // Starts from the saved choice. ToggleSpeech writes it back, and Settings reloads it when
        // its dialog closes.
        IsSpeechEnabled = AiSettings.Load().AutoSpeakReplies;
        // The caption follows every later change of the active chart, and the call below fills it
        // at once.
        ActiveChartTracker.Instance.Changed += (_, _) => UpdateChart();
        UpdateChart();
    }

    private void UpdateChart()
    {
        ChartLabel = ActiveChartTracker.Instance.CurrentLabel;
        // An empty label from the tracker means no chart. HasChart is true exactly when the label
        // is non-empty.
        HasChart = !string.IsNullOrEmpty(ChartLabel);
    }

    /// <summary>The panel was opened: the caption follows the active chart, and an empty chat analyses it when the settings ask so.</summary>
    public void OnPanelOpened()
    {
        // Refreshes the tracker first, so the label is current before the auto-analyse check
        // below.
        ActiveChartTracker.Instance.Refresh();
        UpdateChart();
        // Auto-analysis needs all five conditions: a chart, an empty chat, no request in flight, a
        // configured service and the AutoAnalyzeOnOpen setting. Reopening a panel that already
        // holds a conversation therefore never starts another analysis.
        if (HasChart && Messages.Count == 0 && !IsBusy && _chat.IsConfigured && AiSettings.Load().AutoAnalyzeOnOpen)
            AnalyzeCommand.Execute(null);
    }

    /// <summary>Sends the typed question; an empty one is not sent.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        // A whitespace-only entry trims to empty and is not sent. The input box is cleared only
        // when something is actually sent.
        var text = InputText?.Trim();
        // IsBusy blocks a second question while one is still being answered.
        if (string.IsNullOrEmpty(text) || IsBusy) return;
        InputText = string.Empty;
        await AskAsync(text);
    }

    /// <summary>Asks for the full analysis of the active chart.</summary>
    [RelayCommand]
    private Task AnalyzeAsync()
    {
        if (IsBusy) return Task.CompletedTask;
        // With a chart, the prompt names it; for a label X it reads "Analyse the X chart: trend,
        // …". Without a chart, a generic request still goes out.
        return AskAsync(HasChart
            ? $"Analyse the {ChartLabel} chart: trend, key levels and the best buy and sell zones."
            : "Analyse the chart.");
    }

    [RelayCommand]
    private Task NewAnalysisAsync()
    {
        // Clear cancels any request and resets IsBusy, so the analysis always starts on an empty
        // conversation and is not blocked by the busy check.
        Clear();
        return AnalyzeAsync();
    }

    private async Task AskAsync(string question)
    {
        // The question is added before the call, so the turns built below end with it as the last
        // user turn.
        Messages.Add(new AiChatMessage { IsAssistant = false, Content = question });
        _scrollToEnd.OnNext(true);
        ErrorMessage = null;
        IsBusy = IsThinking = true;
        // Kept in a local as well as the field. If Clear or a later question replaces _cts, this
        // call still checks and compares its own source.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // The whole chat is sent each time, with IsAssistant mapped to the role. A chat
            // holding two bubbles plus the new question sends three turns.
            var turns = Messages
                .Select(m => new AiChatTurn(m.IsAssistant ? AiChatRole.Assistant : AiChatRole.User, m.Content))
                .ToList();
            var reply = await _chat.AskAsync(turns, cts.Token);
            // A request that Clear cancelled while the reply was on its way drops that reply, so a
            // cleared chat stays empty.
            if (cts.IsCancellationRequested) return;
            // An error reply goes only to ErrorMessage and is never added to Messages, so it is
            // not sent as history with the next question.
            if (reply.IsError)
            {
                ErrorMessage = reply.Text;
                return;
            }
            var answer = new AiChatMessage { IsAssistant = true, Content = reply.Text };
            Messages.Add(answer);
            _scrollToEnd.OnNext(true);
            // Speak also sets _speaking, so clicking ReadAloud on this answer stops the automatic
            // reading.
            if (IsSpeechEnabled) Speak(answer);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clear has already nulled _cts, so a cancelled request finds it no longer owns the
            // field and leaves the flags of any newer request alone.
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                IsBusy = IsThinking = false;
            }
        }
    }

    [RelayCommand]
    private void ToggleSpeech()
    {
        IsSpeechEnabled = !IsSpeechEnabled;
        if (!IsSpeechEnabled) StopSpeaking();
        // The choice survives restarts.
        var settings = AiSettings.Load();
        settings.AutoSpeakReplies = IsSpeechEnabled;
        settings.Save();
    }

    /// <summary>First click starts recording; the second ends it and sends the transcription.</summary>
    [RelayCommand]
    private async Task ToggleMicAsync()
    {
        if (!IsListening)
        {
            AiSpeechStandIn.Instance.StartRecording();
            IsListening = true;
            return;
        }
        // IsListening is cleared before the await, so the view shows transcribing rather than
        // recording during the wait.
        IsListening = false;
        IsTranscribing = true;
        string text;
        // The finally drops IsTranscribing even when transcription throws; the exception still
        // leaves the command.
        try { text = await AiSpeechStandIn.Instance.StopAndTranscribeAsync(CancellationToken.None); }
        finally { IsTranscribing = false; }
        // An empty transcription sends nothing and leaves InputText as it was.
        if (string.IsNullOrWhiteSpace(text)) return;
        // Routed through InputText and SendAsync, so the text is trimmed and skipped while busy,
        // just as a typed question is.
        InputText = text;
        await SendAsync();
    }

    [RelayCommand]
    private void Academy()
    {
        var window = new AiEducationWindow();
        // Owned by the main window when that window is visible; otherwise the academy opens as a
        // free window.
        if (App.MainWindow is { IsVisible: true } owner) window.Show(owner);
        else window.Show();
    }

    [RelayCommand]
    private void Clear()
    {
        // Cancelling makes AskAsync discard any late reply. Nulling _cts keeps that call's finally
        // block from touching the flags again.
        _cts?.Cancel();
        _cts = null;
        IsBusy = IsThinking = false;
        StopSpeaking();
        Messages.Clear();
        ErrorMessage = null;
    }

    [RelayCommand]
    private void Settings()
    {
        var window = new AiSettingsWindow();
        // The dialog may have changed AutoSpeakReplies, so the toggle re-reads the saved value
        // once the dialog closes.
        window.Closed += (_, _) => IsSpeechEnabled = AiSettings.Load().AutoSpeakReplies;
        // Modal over a visible main window, with the returned task discarded. Otherwise the dialog
        // opens as a plain window.
        if (App.MainWindow is { IsVisible: true } owner) _ = window.ShowDialog(owner);
        else window.Show();
    }

    [RelayCommand] private void Close() => Services.AiAssistant.AiChatPanelService.Instance.Hide();

    /// <summary>Reads the message aloud, or stops it when it is the one being read.</summary>
    [RelayCommand]
    private void ReadAloud(AiChatMessage? message)
    {
        if (message == null) return;
        // A second click on the bubble being read stops it. A click on any other bubble switches
        // reading to that one.
        if (ReferenceEquals(_speaking, message)) StopSpeaking();
        else Speak(message);
    }

    private void Speak(AiChatMessage message)
    {
        _speaking = message;
        AiSpeechStandIn.Instance.Speak(message.Content);
    }

    private void StopSpeaking()
    {
        _speaking = null;
        AiSpeechStandIn.Instance.StopSpeaking();
    }
}
