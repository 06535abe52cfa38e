using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Enforces English-only text entry across the trading UI.
/// Non-English typing and non-English paste are blocked at the TextInput / Pasting level,
/// with a hint pulse on the source control via <see cref="KeyboardLanguageHint.Flash"/>.
/// Registered once via <see cref="Register"/>.
/// </summary>
public static class EnglishOnlyTextInputFilter
{
    /// <summary>
    /// Set but never reset, so repeat calls to Register add no duplicate class handlers; it is not
    /// guarded against concurrent first calls.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;

        // Tunneling so we run before the TextBox processes the event.
        InputElement.TextInputEvent.AddClassHandler<TopLevel>(OnTextInput, RoutingStrategies.Tunnel);

        // Pasting is a RoutedEvent<RoutedEventArgs>; setting Handled = true prevents default paste.
        // We then async-read the clipboard, and paste only if it's English-only —
        // otherwise we flash the hint on the target.
        TextBox.PastingFromClipboardEvent.AddClassHandler<TextBox>(OnPastingFromClipboard, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Permitted characters:
    /// - \t (tab, used by TextBox to focus-out / shift focus)
    /// - \n / \r (Enter, when AcceptsReturn matters)
    /// - 0x20..0x7E (printable ASCII: letters, digits, punctuation)
    /// </summary>
    private static bool IsEnglishOnly(string text)
    {
        foreach (var c in text)
        {
            switch (c)
            {
                case '\t':
                case '\n':
                case '\r':
                    continue;
            }
            // Anything outside printable ASCII, including other control characters, DEL and every
            // non-Latin letter, rejects the whole string.
            if (c < 0x20 || c > 0x7E) return false;
        }
        return true;
    }

    private static void OnTextInput(TopLevel topLevel, TextInputEventArgs e)
    {
        var s = e.Text;
        // Empty or null text carries nothing to filter and is left for the TextBox to handle as it
        // is.
        if (string.IsNullOrEmpty(s)) return;
        if (IsEnglishOnly(s))
        {
            // English input — toggle any active KeyboardLanguageHint back OFF so it
            // only stays on while the user is actively typing the wrong language.
            KeyboardLanguageHint.NotifyEnglishInput();
            return;
        }

        // If the source control is explicitly marked for multilingual input, let
        // the keystrokes through unchanged.
        if (MultilingualInputScope.IsAllowed(e.Source))
        {
            return;
        }

        // Swallow the input event.
        e.Text = string.Empty;
        e.Handled = true;
        KeyboardLanguageHint.Flash(e.Source, KeyboardHintReason.NonEnglishTyping);
    }

    private static void OnPastingFromClipboard(TextBox textBox, RoutedEventArgs e)
    {
        // Allow pastes through unconditionally when the source has opted in.
        if (MultilingualInputScope.IsAllowed(textBox))
        {
            return;
        }

        // Always swallow the default paste, then check the clipboard manually.
        e.Handled = true;
        // Fire-and-forget: the handler returns before the clipboard is read, so the default paste
        // must already be cancelled above.
        _ = PasteEnglishOnlyAsync(textBox);
    }

    private static async Task PasteEnglishOnlyAsync(TextBox textBox)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(textBox)?.Clipboard;
            if (clipboard is null) return;

            string? text;
            // A clipboard read failure is treated like an empty clipboard: nothing is pasted and
            // no hint is shown.
            try { text = await clipboard.GetTextAsync(); }
            catch { return; }
            if (string.IsNullOrEmpty(text)) return;

            if (!IsEnglishOnly(text))
            {
                KeyboardLanguageHint.Flash(textBox, KeyboardHintReason.NonEnglishPaste);
                return;
            }

            // The await above may resume off the UI thread, so the TextBox is touched only inside
            // the dispatcher call.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // State is re-checked here because the box may have become read-only or disabled
                // while the clipboard was being read.
                if (textBox.IsReadOnly || !textBox.IsEnabled) return;

                // Strip multi-line content if the TextBox is not multi-line.
                var pasted = text;
                if (!textBox.AcceptsReturn)
                {
                    // Keeps only the first line, for example "AAPL\r\nMSFT" becomes "AAPL"; text
                    // that starts with a newline pastes nothing.
                    var nl = pasted.IndexOfAny(new[] { '\r', '\n' });
                    if (nl >= 0) pasted = pasted[..nl];
                }
                // Assigning SelectedText replaces the current selection, or inserts at the caret
                // when nothing is selected.
                if (pasted.Length > 0) textBox.SelectedText = pasted;
            });
        }
        catch
        {
            /* defensive — never let paste filtering crash the UI */
        }
    }
}
