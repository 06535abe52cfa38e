/*
 * Gives the process one logging entry point: a lazily created singleton that owns a single
 * FileLogger writing a per-date file under the user's application-data folder. Each call appends
 * the caller's file name, member and line, supplied by caller-info attributes, to the message
 * before passing it on to the FileLogger. Logging can be switched off at runtime, and CleanOldLogs
 * deletes log files by age.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BriveTra.Infrastructure.Logging;

public sealed class LogManager : IDisposable
{
    /// <summary>
    /// Lazy in its default mode creates the instance once, even when it is first used from several
    /// threads.
    /// </summary>
    private static readonly Lazy<LogManager> _instance = new(() => new LogManager());

    private readonly FileLogger _logger;
    private readonly string _baseLogDirectory;
    private bool _disposed;
    private bool _isEnabled;

    public static LogManager Instance => _instance.Value;

    private LogManager()
    {
        _baseLogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DaltaVex", "Journal", "logs");
        _isEnabled = true;

        // Console output is enabled only in the Development environment
        var environment = 
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ??
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
            "Production";
        // DOTNET_ENVIRONMENT takes precedence over ASPNETCORE_ENVIRONMENT, and the comparison
        // ignores case, so development also turns the console on.
        var enableConsole = environment.Equals("Development", StringComparison.OrdinalIgnoreCase);
        // The UTC date is read once here, so every entry of this process goes to the file named
        // for the day the manager was created.
        var logFileName = $"brivetra_{DateTime.UtcNow:yyyy-MM-dd}.log";
        _logger = new FileLogger(_baseLogDirectory, logFileName, enableConsole);
    }

    public void SetEnabled(bool enabled) => _isEnabled = enabled;

    public FileLogger GetLogger(string category)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LogManager));
        // Every category receives the same FileLogger; the argument does not choose a file.
        return _logger;
    }

    #region Main Log API

    public void Log(
        string category,
        LogLevel level,
        string message,
        Exception? exception = null,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        // Disposal is checked here, so the convenience methods, which test only the enabled flag,
        // also stop after Dispose.
        if (!_isEnabled || _disposed) return;

        // Optimization: avoid StackTrace (costly) and AsyncTrace (meaningless)
        var fileName = Path.GetFileName(filePath);
        var locationInfo = $"{fileName}:{memberName}:{lineNumber}";
        var fullMessage = $"{message} (at {locationInfo})";

        _logger.Log(level, fullMessage, category, exception);
    }

    #endregion

    #region Convenience API (filePath/member/line auto-injected)

    public void Debug(string category, string message,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        // The received caller values are passed on so the location is that of the code calling
        // Debug, not this method; the other convenience methods do the same.
        Log(category, LogLevel.Debug, message, null, filePath, memberName, lineNumber);
    }

    public void Info(string category, string message,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        Log(category, LogLevel.Info, message, null, filePath, memberName, lineNumber);
    }

    public void Info(string message,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        Log("", LogLevel.Info, message, null, filePath, memberName, lineNumber);
    }

    public void Warning(string category, string message, Exception? exception = null,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        Log(category, LogLevel.Warning, message, exception, filePath, memberName, lineNumber);
    }

    public void Error(string category, string message, Exception? exception = null,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        Log(category, LogLevel.Error, message, exception, filePath, memberName, lineNumber);
    }

    public void Critical(string category, string message, Exception? exception = null,
        [CallerFilePath] string? filePath = null,
        [CallerMemberName] string? memberName = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        if (!_isEnabled) return;
        Log(category, LogLevel.Critical, message, exception, filePath, memberName, lineNumber);
    }

    #endregion

    public void CleanOldLogs(int daysToKeep = 7)
    {
        if (_disposed) return;

        try
        {
            // Example with the default of 7: a file last written eight days ago is deleted, and
            // the active file is kept because it was written recently.
            var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);
            // Only .log files directly in this folder are matched; a missing folder makes GetFiles
            // throw, and the outer catch prints the error.
            var logFiles = Directory.GetFiles(_baseLogDirectory, "*.log");

            foreach (var logFile in logFiles)
            {
                var fileInfo = new FileInfo(logFile);
                if (fileInfo.LastWriteTimeUtc < cutoffDate)
                {
                    // Each delete has its own catch, so a file that cannot be deleted does not
                    // stop the rest.
                    try
                    {
                        File.Delete(logFile);
                    }
                    catch (Exception ex)
                    {
                        // ignore log cleanup failures
                        Console.Error.WriteLine($"LogManager failed to delete log file '{logFile}': {ex}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"LogManager failed to clean old logs: {ex}");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The FileLogger's dispose waits for its queued entries to be written and flushed.
        _logger.Dispose();
    }
}
