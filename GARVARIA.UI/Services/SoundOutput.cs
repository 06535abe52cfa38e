// Stand-in for the sound device: the program's sounds are blank placeholder files and this machine has no audio
// output, so playing records what would have played (event, file, size) instead of driving a device.
namespace GARVARIA.UI.Services;

public sealed record PlayedSound(SoundType Type, string Path, int Bytes, DateTime Time);

public static class SoundOutput
{
    private static readonly List<PlayedSound> PlayedList = new();

    private const int MaxKept = 100;

    /// <summary>What was played (the last 100), oldest first.</summary>
    public static IReadOnlyList<PlayedSound> Played
    {
        get { lock (PlayedList) return PlayedList.ToArray(); }
    }

    public static bool IsPlaying { get; private set; }

    public static void Play(SoundType type, string path, byte[] data)
    {
        lock (PlayedList)
        {
            PlayedList.Add(new PlayedSound(type, path, data.Length, DateTime.Now));
            if (PlayedList.Count > MaxKept) PlayedList.RemoveAt(0);
        }
        IsPlaying = true;
    }

    public static void Stop() => IsPlaying = false;
}
