/*
 * Maps each sound event to a location, which starts as a packaged avares resource, and plays it by
 * reading the whole file into memory and passing the bytes to SoundOutput. Paths sit behind a lock
 * because SetSoundPath may run while a sound is being read. I/O and access failures are written to
 * the console and swallowed, so a missing file never stops the caller.
 */
using Avalonia.Platform;
using GARVARIA.Domain;

namespace GARVARIA.UI.Services;

/// <summary>The events the program plays a sound for.</summary>
public enum SoundType
{
    Login,
    PositionOpen,
    PositionClose,
    Error,
    Warning,
    Success,
    Notification,
    Alert,
    AlarmMarketClosed,
    AlarmTradeBlocked
}

/// <summary>
/// Plays the program's sounds: each event has its file under Assets/Sounds (SetSoundPath overrides one), read and
/// handed to the sound output. IsEnabled turns all sounds off.
/// </summary>
public sealed class SoundService
{
    public static SoundService Instance { get; } = new();

    /// <summary>
    /// Every SoundType has an entry, so GetSoundPath finds a path for each named value.
    /// </summary>
    private readonly Dictionary<SoundType, string> _paths = new()
    {
        [SoundType.Login] = AvaresHelper.Avares("Assets/Sounds/login.wav"),
        [SoundType.PositionOpen] = AvaresHelper.Avares("Assets/Sounds/position_open.wav"),
        [SoundType.PositionClose] = AvaresHelper.Avares("Assets/Sounds/position_close.wav"),
        [SoundType.Error] = AvaresHelper.Avares("Assets/Sounds/error.wav"),
        [SoundType.Warning] = AvaresHelper.Avares("Assets/Sounds/warning.wav"),
        [SoundType.Success] = AvaresHelper.Avares("Assets/Sounds/success.wav"),
        [SoundType.Notification] = AvaresHelper.Avares("Assets/Sounds/notification.wav"),
        [SoundType.Alert] = AvaresHelper.Avares("Assets/Sounds/alert.wav"),
        [SoundType.AlarmMarketClosed] = AvaresHelper.Avares("Assets/Sounds/alarm_market_closed.wav"),
        [SoundType.AlarmTradeBlocked] = AvaresHelper.Avares("Assets/Sounds/alarm_trade_blocked.wav"),
    };

    /// <summary>
    /// Checked only when a sound starts; turning it off does not stop a sound already handed to the
    /// output.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public void SetSoundPath(SoundType type, string path)
    {
        // The path is not checked here; a bad one surfaces only when it is read, and is logged
        // then.
        lock (_paths) _paths[type] = path;
    }

    public string GetSoundPath(SoundType type)
    {
        lock (_paths) return _paths[type];
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, so exceptions outside the filter below are never
    /// observed by the caller.
    /// </summary>
    public void PlaySound(SoundType type) => _ = PlaySoundAsync(type);

    /// <summary>Reads the event's file (an avares:// resource or a file path) and starts playing it.</summary>
    public async Task PlaySoundAsync(SoundType type)
    {
        if (!IsEnabled) return;
        var path = GetSoundPath(type);
        try
        {
            byte[] data;
            // The prefix match is case-sensitive; anything else is read as a file-system path.
            if (path.StartsWith("avares://", StringComparison.Ordinal))
            {
                await using var stream = AssetLoader.Open(new Uri(path));
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                data = buffer.ToArray();
            }
            else
            {
                data = await File.ReadAllBytesAsync(path);
            }
            SoundOutput.Play(type, path, data);
        }
        catch (Exception ex) when (ex is IOException or FileNotFoundException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[Sound] {type}: {path} could not be read: {ex.Message}");
        }
    }

    public void StopCurrentSound() => SoundOutput.Stop();
}
