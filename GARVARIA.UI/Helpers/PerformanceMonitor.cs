/*
 * Times named operations with one Stopwatch per name and records each Start/Stop interval in whole
 * milliseconds, with every access going through one lock so calls from several threads share the
 * dictionaries consistently. Start creates the timer and its sample list on first use and restarts
 * it; Stop appends the elapsed time only if that name has a timer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace GARVARIA.UI.Helpers;
public static class PerformanceMonitor
{
    private static readonly Dictionary<string, Stopwatch> _timers = new();
    private static readonly Dictionary<string, List<long>> _measurements = new();
    private static readonly object _lock = new();
    public static void Start(string operation)
    {
        lock (_lock)
        {
            if (!_timers.ContainsKey(operation))
            {
                _timers[operation] = new Stopwatch();
                _measurements[operation] = new List<long>();
            }
            _timers[operation].Restart();
        }
    }
    public static void Stop(string operation)
    {
        lock (_lock)
        {
            if (_timers.TryGetValue(operation, out var sw))
            {
                sw.Stop();
                // A second Stop without a new Start appends the same value again, since the
                // stopwatch is halted but not reset.
                _measurements[operation].Add(sw.ElapsedMilliseconds);
            }
        }
    }
    public static void LogStats(string operation)
    {
        lock (_lock)
        {
            if (_measurements.TryGetValue(operation, out var measurements) && measurements.Count > 0)
            {
                var avg = measurements.Average();
                var max = measurements.Max();
                var min = measurements.Min();
            }
        }
    }
    public static void Reset(string operation)
    {
        lock (_lock)
        {
            // Only the samples are cleared; the stopwatch stays, so a running timing can still be
            // recorded by Stop.
            if (_measurements.ContainsKey(operation))
                _measurements[operation].Clear();
        }
    }
    public static void ResetAll()
    {
        lock (_lock)
        {
            // After this, Stop is ignored for every name until Start creates its timer again.
            _measurements.Clear();
            _timers.Clear();
        }
    }
}
