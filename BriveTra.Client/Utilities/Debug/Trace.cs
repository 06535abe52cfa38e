using System.Diagnostics;
using System.Text.Json;

namespace BriveTra.Utilities.Debug;

/// <summary>
/// Developer settings: brivetra.dev.json beside the program, overridden by environment variables BRIVETRA_&lt;key&gt;.
/// A key that is set nowhere reads as null.
/// </summary>
public static class BriveTraDev
{
    public sealed class Config(IReadOnlyDictionary<string, string?> values)
    {
        public string? this[string key]
            => Environment.GetEnvironmentVariable("BRIVETRA_" + key) ?? (values.TryGetValue(key, out var v) ? v : null);
    }

    public static Config GetConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "brivetra.dev.json");
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var p in doc.RootElement.EnumerateObject())
                values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        return new Config(values);
    }
}

/// <summary>Trace set-up: the traces folder and a file listener on System.Diagnostics.Trace.</summary>
public static class TraceSetup
{
    public static string Traces
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriveTra", "Traces");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static void SetupTrace(string name, string outputPath, bool enable)
    {
        if (!enable) return;
        Trace.Listeners.Add(new TextWriterTraceListener(outputPath, name));
        Trace.AutoFlush = true;
    }
}

/// <summary>Trace lines: time, category, message.</summary>
public static class TraceLog
{
    public static void Info(string category, string message)
        => Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}");
}
