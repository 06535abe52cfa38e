/*
 * Turns a trade operation's outcome into feedback. Success writes only a TradePanel journal line.
 * Every failure writes an Error journal line and plays the error sound, and the toast appears only
 * when showError is set.
 */
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.Services;

/// <summary>Reports the outcome of a trade operation: a journal line, and on failure the error sound and a toast.</summary>
public static class TradeOperationGuard
{
    public static void ReportException(string operation, bool showError, Exception ex)
        => ReportFailure(operation, showError, $"{operation} failed: {ex.Message}");

    public static void ReportResult(string operation, bool showError, bool success, string? serverMessage = null, string? defaultFailure = null)
    {
        if (success)
        {
            Journal.Add(JournalSource.TradePanel, $"✅ {operation} succeeded");
            return;
        }
        // The message is the server's when it is not blank, otherwise defaultFailure, otherwise
        // "{operation} failed".
        ReportFailure(operation, showError, string.IsNullOrWhiteSpace(serverMessage) ? defaultFailure ?? $"{operation} failed" : serverMessage);
    }

    private static void ReportFailure(string operation, bool showError, string message)
    {
        Journal.Add(JournalSource.Error, $"❌ {operation}: {message}");
        SoundService.Instance.PlaySound(SoundType.Error);
        if (showError)
            ToastService.Instance.ShowError(message, operation);
    }
}
