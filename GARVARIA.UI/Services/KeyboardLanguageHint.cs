using Avalonia.Controls;
using Avalonia.Threading;

namespace GARVARIA.UI.Services;

/// <summary>Why the English-only input filter refused input.</summary>
public enum KeyboardHintReason
{
    NonEnglishTyping,
    NonEnglishPaste
}

/// <summary>
/// The hint the English-only input filter shows on a field whose input it refused: a tooltip asking for English
/// input, open while the wrong language is typed and closed by the next English input (or after a few seconds).
/// </summary>
public static class KeyboardLanguageHint
{
    private static Control? _active;
    private static DispatcherTimer? _timer;

    public static void Flash(object? source, KeyboardHintReason reason)
    {
        if (source is not Control control) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_active, control)) Close();
            _active = control;
            ToolTip.SetTip(control, reason == KeyboardHintReason.NonEnglishPaste
                ? "Only English text can be pasted here."
                : "Only English input is accepted here: switch the keyboard layout to English.");
            ToolTip.SetIsOpen(control, true);
            _timer ??= new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Normal, (_, _) => Close());
            _timer.Stop();
            _timer.Start();
        });
    }

    /// <summary>English input again: the hint goes.</summary>
    public static void NotifyEnglishInput()
    {
        if (_active != null) Dispatcher.UIThread.Post(Close);
    }

    private static void Close()
    {
        _timer?.Stop();
        if (_active == null) return;
        ToolTip.SetIsOpen(_active, false);
        ToolTip.SetTip(_active, null);
        _active = null;
    }
}
