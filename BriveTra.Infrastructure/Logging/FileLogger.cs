/*
 * Writes log entries to one append-mode file from a background task. Log wraps each call in a
 * LogEntry and offers it to a bounded channel without blocking, and ProcessLogQueue, started by
 * the constructor, is the channel's only reader. It writes entries in batches, echoes them to the
 * console when enabled, and flushes on a timer or whenever the queue runs empty. DisposeAsync
 * closes the channel, stops the loop and waits for the remaining entries to reach the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BriveTra.Infrastructure.Logging;

public sealed class FileLogger : IDisposable, IAsyncDisposable
{
    private readonly string _logFilePath;
    private readonly string _logDirectory;
    private readonly Channel<LogEntry> _logChannel;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Task _writeTask;
    private readonly bool _enableConsoleLogging;
    private readonly int _batchSize;
    private readonly TimeSpan _flushInterval;
    /// <summary>
    /// Counts entries the channel refused since the last notice; it is changed only through
    /// Interlocked because Log runs on caller threads while the writer task reads and resets it.
    /// </summary>
    private int _droppedCount;
    private bool _disposed;

    public FileLogger(
        string logDirectory,
        string logFileName,
        bool enableConsoleLogging = false,
        int maxQueueSize = 8192,
        int batchSize = 128,
        TimeSpan? flushInterval = null)
    {
        _logDirectory = logDirectory;
        _logFilePath = Path.Combine(logDirectory, logFileName);
        // SingleReader matches the one ProcessLogQueue loop; SingleWriter is false because Log may
        // be called from any thread.
        _logChannel = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(maxQueueSize)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false
        });
        _cancellationTokenSource = new CancellationTokenSource();
        _enableConsoleLogging = enableConsoleLogging;
        // Clamped to at least 1: with 0, DrainChannel would add nothing while entries stayed
        // queued, so the loop would keep waking to an empty batch.
        _batchSize = Math.Max(1, batchSize);
        _flushInterval = flushInterval ?? TimeSpan.FromMilliseconds(500);

        // Runs before the writer task starts because that task opens the file in this directory;
        // an exception while opening the file ends the task, and DisposeAsync later prints it.
        EnsureLogDirectoryExists();
        _writeTask = Task.Run(ProcessLogQueue);
    }

    private void EnsureLogDirectoryExists()
    {
        if (!Directory.Exists(_logDirectory))
        {
            Directory.CreateDirectory(_logDirectory);
        }
    }

    public void Log(LogLevel level, string message, string category = "", Exception? exception = null)
    {
        if (_disposed)
        {
            return;
        }

        var entry = new LogEntry
        {
            Timestamp = DateTime.UtcNow,
            Level = level,
            Message = message,
            Category = category,
            Exception = exception
        };

        // TryWrite never waits; a false result, for example after DisposeAsync has completed the
        // writer, only increments the counter.
        if (!_logChannel.Writer.TryWrite(entry))
        {
            Interlocked.Increment(ref _droppedCount);
        }
    }

    public void Debug(string message, string category = "")
    {
        Log(LogLevel.Debug, message, category);
    }

    public void Info(string message, string category = "")
    {
        Log(LogLevel.Info, message, category);
    }

    public void Warning(string message, string category, Exception? exception = null)
    {
        Log(LogLevel.Warning, message, category, exception);
    }

    public void Warning(string message, Exception? exception = null)
    {
        Log(LogLevel.Warning, message, "", exception);
    }

    public void Error(string message, string category, Exception? exception = null)
    {
        Log(LogLevel.Error, message, category, exception);
    }

    public void Error(string message, Exception? exception = null)
    {
        Log(LogLevel.Error, message, "", exception);
    }

    public void Critical(string message, string category = "", Exception? exception = null)
    {
        Log(LogLevel.Critical, message, category, exception);
    }

    private async Task ProcessLogQueue()
    {
        await using var fileStream = new FileStream(
            _logFilePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 16 * 1024,
            useAsync: true);

        await using var writer = new StreamWriter(fileStream, Encoding.UTF8, bufferSize: 16 * 1024)
        {
            AutoFlush = false
        };

        var batch = new List<LogEntry>(_batchSize);
        // TickCount64 is a monotonic millisecond count, so wall-clock changes do not move the
        // flush schedule.
        var nextFlushTick = Environment.TickCount64 + (long)_flushInterval.TotalMilliseconds;

        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                // Returns false once the writer is completed and the queue is empty, and throws
                // OperationCanceledException if the token is cancelled during the wait.
                if (!await _logChannel.Reader.WaitToReadAsync(_cancellationTokenSource.Token).ConfigureAwait(false))
                {
                    break;
                }

                // Example with batch size 128 and 300 queued entries: successive passes write 128,
                // 128 and 44 entries, and the third pass flushes because the queue is then empty.
                DrainChannel(batch);
                await WriteBatchAsync(writer, batch).ConfigureAwait(false);

                var nowTick = Environment.TickCount64;
                // Flushing on an empty queue gets a quiet logger's lines to disk promptly, while
                // under steady load flushes happen about once per interval.
                if (nowTick >= nextFlushTick || _logChannel.Reader.Count == 0)
                {
                    await writer.FlushAsync().ConfigureAwait(false);
                    nextFlushTick = nowTick + (long)_flushInterval.TotalMilliseconds;
                }
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("FileLogger log processing cancelled.");
                break;
            }
            catch (Exception ex)
            {
                // Other failures, such as a flush error, are printed and the loop continues; the
                // batch already taken is not read again.
                Console.Error.WriteLine($"FileLogger failed to process log queue: {ex}");
            }
        }

        // After cancellation, the remaining queued entries are written in batches and flushed.
        do
        {
            // The channel writer was completed before cancellation, so no new entries arrive and
            // this loop ends once DrainChannel returns an empty batch.
            DrainChannel(batch);
            await WriteBatchAsync(writer, batch).ConfigureAwait(false);
        }
        while (batch.Count > 0);
        await writer.FlushAsync().ConfigureAwait(false);
    }

    private void DrainChannel(List<LogEntry> batch)
    {
        // One list is reused for every batch, so it is cleared here instead of being allocated on
        // each pass.
        batch.Clear();

        while (batch.Count < _batchSize && _logChannel.Reader.TryRead(out var entry))
        {
            batch.Add(entry);
        }
    }

    private async Task WriteBatchAsync(StreamWriter writer, List<LogEntry> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // Exchange reads and resets in one step, so drops counted by other threads are not lost;
        // the notice is written only when a non-empty batch follows.
        var droppedCount = Interlocked.Exchange(ref _droppedCount, 0);
        if (droppedCount > 0)
        {
            var droppedNotice = new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = LogLevel.Warning,
                Message = $"Dropped {droppedCount} log entries due to full queue.",
                Category = nameof(FileLogger)
            };

            await WriteLogEntryAsync(writer, droppedNotice).ConfigureAwait(false);
        }

        foreach (var logEntry in batch)
        {
            await WriteLogEntryAsync(writer, logEntry).ConfigureAwait(false);
        }
    }

    private async Task WriteLogEntryAsync(StreamWriter writer, LogEntry logEntry)
    {
        var logLine = FormatLogEntry(logEntry);

        if (_enableConsoleLogging)
        {
            Console.WriteLine(logLine);
        }

        try
        {
            // A failed write is printed and skipped so the rest of the batch is still written.
            await writer.WriteLineAsync(logLine).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FileLogger failed to write log entry: {ex}");
        }
    }

    private string FormatLogEntry(LogEntry logEntry)
    {
        var builder = new StringBuilder();
        // Lines read as [timestamp] [Level] [Category] message, with the UTC time from Log to the
        // millisecond; an empty category gives [].
        builder.Append($"[{logEntry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] ");
        builder.Append($"[{logEntry.Level}] ");
        builder.Append($"[{logEntry.Category}] ");
        builder.Append(logEntry.Message);

        // Exception details add lines, so one entry can span several lines in the file; only the
        // inner exception's message is kept.
        if (logEntry.Exception is not null)
        {
            builder.AppendLine();
            builder.Append($"Exception: {logEntry.Exception.GetType().Name}");
            builder.AppendLine();
            builder.Append($"Message: {logEntry.Exception.Message}");
            builder.AppendLine();
            builder.Append($"StackTrace: {logEntry.Exception.StackTrace}");

            if (logEntry.Exception.InnerException is not null)
            {
                builder.AppendLine();
                builder.Append($"Inner Exception: {logEntry.Exception.InnerException.Message}");
            }
        }

        return builder.ToString();
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that later Log calls return early.
        _disposed = true;
        // Completing the writer first rejects further entries; cancelling then stops the wait in
        // the loop.
        _logChannel.Writer.TryComplete();
        _cancellationTokenSource.Cancel();

        try
        {
            // Waits for the final drain and flush; a fault in the write task, such as failing to
            // open the file, is printed and not thrown from dispose.
            await _writeTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FileLogger disposal failed while waiting for write task: {ex}");
        }

        _cancellationTokenSource.Dispose();
    }
}

internal sealed class LogEntry
{
    public DateTime Timestamp { get; set; }
    public string Category { get; set; } = string.Empty;
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
}
