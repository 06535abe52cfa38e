using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using BriveTra.Core.Enums;
using GARVARIA.Domain;

namespace GARVARIA.UI.Services;

/// <summary>
/// Per-alert runtime state:
///  - the alarm trigger interval (seconds between alarm cycles)
///  - the maximum number of alarm cycles
///  - the registered price
///  - how many times the alert actually triggered a sound.
/// Persisted together with the UI settings.
/// </summary>
public sealed class AlertRuntimeConfig
{
    /// <summary>Alert id.</summary>
    public ulong AlertId { get; set; } = 0;

    /// <summary>Symbol name.</summary>
    public string SymbolName { get; set; } = string.Empty;

    /// <summary>Symbol digits.</summary>
    public int Digits { get; set; } = 5;

    /// <summary>Timeout in seconds between trigger notifications.</summary>
    public int TimeoutSeconds { get; set; } = 10;

    /// <summary>Maximum number of trigger notifications.</summary>
    public int MaxIterations { get; set; } = 10;

    /// <summary>Expiration timestamp for the alert (null = infinite).</summary>
    public DateTime? ExpirationAt { get; set; }

    /// <summary>Last saved action.</summary>
    public string Action { get; set; } = "Sound";

    /// <summary>Sound file name, when Action == "Sound".</summary>
    public string SoundName { get; set; } = string.Empty;

    /// <summary>Sound file path, when Action == "Sound".</summary>
    public string SoundPath { get; set; } = string.Empty;

    /// <summary>Price at the moment the alert was registered.</summary>
    public double RegisteredPrice { get; set; } = 0;

    /// <summary>Number of times the alert already fired its sound.</summary>
    public int TriggerCount { get; set; } = 0;

    /// <summary>Snapshot of the original condition (e.g. "Bid >= 1.20000").</summary>
    public string ConditionText { get; set; } = string.Empty;

    /// <summary>Created at timestamp (local time).</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Timestamp when the alert fired its sound for the first time.</summary>
    public DateTime? FirstTriggeredAt { get; set; }

    /// <summary>Timestamp of the most recent trigger.</summary>
    public DateTime? LastTriggeredAt { get; set; }

    /// <summary>Price that was observed when the alert last fired.</summary>
    public double? LastTriggeredPrice { get; set; }

    /// <summary>True once the alarm loop has finished for this alert.
    /// Prevents us from re-firing on subsequent ticks.</summary>
    public bool Completed { get; set; }

    /// <summary>Timestamp at which the runtime marked the alert as completed.</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Renders the result text from the trigger statistics.</summary>
    public string ResultText
    {
        get
        {
            // Completed with no triggers is only reachable when the loop ended before its first
            // cycle, for example when cancelled at once.
            if (Completed)
            {
                return TriggerCount > 0
                    ? $"Fired {TriggerCount}/{MaxIterations} — finished"
                    : "Expired — never fired";
            }
            return TriggerCount > 0
                ? $"Firing {TriggerCount}/{MaxIterations}"
                : "Waiting";
        }
    }

    /// <summary>Resets the trigger statistics (called on Save &amp; Activate).</summary>
    public void ResetStatistics()
    {
        TriggerCount = 0;
        FirstTriggeredAt = null;
        LastTriggeredAt = null;
        LastTriggeredPrice = null;
        Completed = false;
        CompletedAt = null;
    }
}

/// <summary>
/// In-memory + persisted runtime config registry for alerts.
/// Fires the alarm loop and persists state.
/// </summary>
public sealed class AlertRuntimeService
{
    /// <summary>
    /// Trigger tolerance in points.
    /// </summary>
    public const int TriggerTolerancePoints = 100;

    /// <summary>
    /// Process-wide singleton; the private constructor stops other instances.
    /// </summary>
    public static AlertRuntimeService Instance { get; } = new AlertRuntimeService();

    /// <summary>Persisted as a single blob under this key in the UI settings.</summary>
    private const string SettingKey = "alert-runtime-v1";

    /// <summary>
    /// Keyed by alert id; id 0 is never stored, so unsaved alerts stay transient.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, AlertRuntimeConfig> _configs = new();
    private bool _loaded;
    private readonly SemaphoreSlim _persistGate = new(1, 1);

    /// <summary>Cancellation for alert-alarm loops currently running.</summary>
    private readonly ConcurrentDictionary<ulong, CancellationTokenSource> _running = new();

    /// <summary>Raised for every alarm cycle (config, price, iteration).</summary>
    public event Action<AlertRuntimeConfig, double, int>? AlarmIteration;

    /// <summary>Raised once the alarm loop of an alert has finished.</summary>
    public event Action<AlertRuntimeConfig>? AlarmCompleted;

    private static GARVARIA.Application.Services.UISettingsPersistenceService? Persistence
        => App.Services?.GetService<GARVARIA.Application.Services.UISettingsPersistenceService>();

    private AlertRuntimeService() { }

    /// <summary>Loads runtime configs from the persistent store.</summary>
    public async Task LoadAsync(bool force = false)
    {
        // Quick exit without the gate; the check is repeated inside because two callers may both
        // pass here.
        if (_loaded && !force) return;

        await _persistGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded && !force) return;
            var svc = Persistence;
            if (svc != null)
            {
                var stored = await svc.LoadSettingAsync<List<AlertRuntimeConfig>>(SettingKey).ConfigureAwait(false);
                if (stored != null)
                {
                    // Skips entries with id 0 and lets later duplicates overwrite earlier ones.
                    foreach (var c in stored.Where(c => c.AlertId != 0))
                        _configs[c.AlertId] = c;
                }
            }
            _loaded = true;
        }
        catch (Exception)
        {
            // A corrupt or unreadable blob still marks the store as loaded, so the service starts
            // empty instead of retrying on every call.
            _loaded = true;
        }
        finally
        {
            _persistGate.Release();
        }
    }

    /// <summary>Persists the runtime configs. Fire-and-forget safe.</summary>
    private void PersistLater()
    {
        // Each call saves a full snapshot on the thread pool, outside the gate, so two saves can
        // finish in either order.
        _ = Task.Run(async () =>
        {
            try
            {
                var svc = Persistence;
                if (svc == null) return;
                var all = _configs.Values.ToList();
                await svc.SaveSettingAsync(SettingKey, all).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>Returns the runtime config for an alert, or null if none has been customised.</summary>
    public AlertRuntimeConfig? Get(ulong alertId)
        => alertId == 0 ? null : (_configs.TryGetValue(alertId, out var c) ? c : null);

    /// <summary>Returns (or creates) a default runtime config for the given alert.</summary>
    public AlertRuntimeConfig GetOrCreate(ulong alertId, string symbolName = "", int digits = 5)
    {
        // Id 0 always gets a fresh unregistered config, so its changes are never persisted.
        if (alertId != 0 && _configs.TryGetValue(alertId, out var existing))
            return existing;

        var c = new AlertRuntimeConfig
        {
            AlertId = alertId,
            SymbolName = symbolName,
            Digits = digits,
        };

        if (alertId != 0)
        {
            _configs[alertId] = c;
            PersistLater();
        }
        return c;
    }

    /// <summary>Stores the runtime config for an alert.</summary>
    public void Register(AlertRuntimeConfig config)
    {
        if (config.AlertId == 0) return;
        _configs[config.AlertId] = config;
        PersistLater();
    }

    /// <summary>Removes the runtime config for an alert (deletion).</summary>
    public void Remove(ulong alertId)
    {
        // The loop is cancelled first; its finally block then marks the config completed before it
        // leaves the registry.
        StopAlarm(alertId);
        if (_configs.TryRemove(alertId, out _))
            PersistLater();
    }

    /// <summary>Resets the alert's trigger statistics (called on Save &amp; Activate).</summary>
    public void Rearm(ulong alertId)
    {
        var cfg = Get(alertId);
        if (cfg == null) return;
        // Stopping first matters: the cancelled loop's finally sets Completed, which the reset
        // below then clears so the alert can fire again.
        StopAlarm(alertId);
        cfg.ResetStatistics();
        PersistLater();
    }

    /// <summary>Determines whether an alarm loop is currently running for the given alert.</summary>
    public bool IsAlarmRunning(ulong alertId) => _running.ContainsKey(alertId);

    /// <summary>Immediately stops the running alarm loop (Stop button).</summary>
    public void StopAlarm(ulong alertId)
    {
        if (_running.TryRemove(alertId, out var cts))
        {
            try { cts.Cancel(); cts.Dispose(); }
            catch { }
        }
    }

    /// <summary>
    /// Size of one point for the given number of digits.
    /// </summary>
    public static double PointSize(int digits)
    {
        // 1 point = 10^(-digits); digits outside 1..10 fall back to 5.
        int d = digits > 0 && digits <= 10 ? digits : 5;
        // Digits 5 give 0.00001, and digits 0 or 11 fall back to 0.00001.
        return Math.Pow(10, -d);
    }

    /// <summary>
    /// Determines whether a price snapshot satisfies a condition for a bid/ask quote,
    /// with a tolerance of 100 points.
    /// </summary>
    public static bool IsHit(EnAlertConditions condition, double alertValue,
        double bid, double ask, int digits)
    {
        // Tolerance is 100 points: 0.001 at 5 digits, 0.1 at 3 digits.
        double point     = PointSize(digits) * 100;
        // Only the Ask conditions read the ask; every other condition is judged on the bid.
        double px        = condition is EnAlertConditions.AskGreater or EnAlertConditions.AskLess
                         ? ask : bid;
        // A non-positive quote or threshold is treated as no data and never hits.
        if (px <= 0 || alertValue <= 0)
            return false;

        // Conditions not listed below hit only when the price is within the tolerance on either
        // side, e.g. bid 1.2008 against 1.2000 at 5 digits.
        bool within      = Math.Abs(px - alertValue) <= point;
        return condition switch
        {
            EnAlertConditions.BidGreater  => bid >= alertValue - point,
            EnAlertConditions.BidLess     => bid <= alertValue + point,
            EnAlertConditions.AskGreater  => ask >= alertValue - point,
            EnAlertConditions.AskLess     => ask <= alertValue + point,
            _                             => within,
        };
    }

    /// <summary>
    /// Account-level alert hit.
    /// Account alerts store thresholds in account currency/value terms, not quote points.
    /// </summary>
    public static bool IsAccountHit(EnAlertConditions condition, double alertValue,
        double balance, double equity, double marginLevel, double profitLoss)
    {
        // A threshold of zero or less never hits, so zero balance or P/L levels and negative P/L
        // thresholds cannot be used.
        if (alertValue <= 0) return false;

        return condition switch
        {
            EnAlertConditions.BalanceGreater => balance >= alertValue,
            EnAlertConditions.BalanceLess   => balance <= alertValue,
            EnAlertConditions.EquityGreater => equity >= alertValue,
            EnAlertConditions.EquityLess    => equity <= alertValue,
            EnAlertConditions.MarginLevelGreater => marginLevel >= alertValue,
            EnAlertConditions.MarginLevelLess   => marginLevel <= alertValue,
            EnAlertConditions.ProfitLossGreater => profitLoss >= alertValue,
            EnAlertConditions.ProfitLossLess    => profitLoss <= alertValue,
            _ => false,
        };
    }

    /// <summary>
    /// Fires the alarm loop for the supplied alert (called once per hit).
    /// Pauses TimeoutSeconds between fires.
    /// </summary>
    public void TriggerAlarm(AlertRuntimeConfig config, double price)
    {
        // Id 0 is never looped, since it could not be tracked or stopped.
        if (config.AlertId == 0) return;
        // Already completed for this alert — do not restart.
        if (config.Completed) return;
        var cts = new CancellationTokenSource();
        // At most one loop runs per alert; a second hit while running is dropped and its token
        // source disposed.
        if (!_running.TryAdd(config.AlertId, cts))
        {
            cts.Dispose();
            return;
        }
        // Not awaited; the loop clears itself from _running when it ends.
        _ = RunAlarmLoopAsync(config, price, cts.Token);
    }

    /// <summary>
    /// Plays the configured action up to MaxIterations times,
    /// waiting TimeoutSeconds between cycles, until cancelled.
    /// </summary>
    private async Task RunAlarmLoopAsync(AlertRuntimeConfig config, double price, CancellationToken token)
    {
        // At least one cycle and one second between cycles, even if the config holds 0 or a
        // negative value.
        int maxIterations = Math.Max(1, config.MaxIterations);
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, config.TimeoutSeconds));

        try
        {
            for (int iteration = 1; iteration <= maxIterations; iteration++)
            {
                if (token.IsCancellationRequested) break;

                // TriggerCount is overwritten with the cycle number, not added to, so a loop
                // restarted after Rearm counts from 1.
                config.TriggerCount = iteration;
                config.LastTriggeredAt = DateTime.Now;
                config.LastTriggeredPrice = price;
                if (config.FirstTriggeredAt == null)
                    config.FirstTriggeredAt = config.LastTriggeredAt;

                PlayAction(config);

                // Raised on the loop's thread, which after the first delay is a thread-pool
                // thread, so UI handlers must marshal.
                AlarmIteration?.Invoke(config, price, iteration);

                if (iteration < maxIterations)
                {
                    // Sleep with ability to react to Stop / cancellation.
                    await Task.Delay(interval, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // User asked to stop the loop.
        }
        catch (Exception)
        {
        }
        finally
        {
            // Removes the entry by id only; by then StopAlarm may already have removed and
            // disposed it, and Dispose on a second call does nothing.
            _running.TryRemove(config.AlertId, out var running);
            running?.Dispose();

            // Mark as completed & persist
            config.Completed = true;
            // Marked completed on both normal end and cancel, so later ticks do not restart the
            // alert until Rearm.
            config.CompletedAt = DateTime.Now;
            PersistLater();

            AlarmCompleted?.Invoke(config);
        }
    }

    /// <summary>
    /// Plays the configured alert sound once.
    ///
    /// "Mail", "Telegram", "Notification" → Notification sound.
    /// Anything else → the per-alert sound path saved at configuration time.
    /// </summary>
    private static void PlayAction(AlertRuntimeConfig config)
    {
        // Sound failures are swallowed so one bad file cannot end the alarm loop.
        try
        {
            switch (config.Action)
            {
                // Mail and Telegram only play the notification sound here.
                case "Mail":
                case "Telegram":
                    SoundService.Instance.PlaySound(SoundType.Notification);
                    break;
                case "Notification":
                    SoundService.Instance.PlaySound(SoundType.Notification);
                    break;
                default:
                    PlayConfiguredSound(config);
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Plays the per-alert configured sound path.
    /// If a path is set it is registered against SoundType.Alert and played;
    /// otherwise SoundService's default Alert file is played.
    /// </summary>
    private static void PlayConfiguredSound(AlertRuntimeConfig config)
    {
        // An empty path falls back to the Alert type's current file, which may still be an earlier
        // alert's override.
        string path = config.SoundPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            SoundService.Instance.PlaySound(SoundType.Alert);
            return;
        }

        // If it's not a URI and the file does not exist, treat it as an avares resource path.
        string playPath = path.Contains("://", StringComparison.Ordinal) || File.Exists(path)
            ? path
            : AvaresHelper.Avares(path);

        // Register an ad-hoc override so SoundService reads from it.
        SoundService.Instance.SetSoundPath(SoundType.Alert, playPath);
        // The override stays registered after playback, so later plays of SoundType.Alert use this
        // file.
        SoundService.Instance.PlaySound(SoundType.Alert);
    }
}
