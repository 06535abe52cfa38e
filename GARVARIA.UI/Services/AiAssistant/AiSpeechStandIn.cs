// Stand-in for the assistant's voice service and devices (reading replies aloud through the speakers, recording
// the microphone and transcribing it): neither a speech engine nor a microphone can be had here. The commands
// and their state work against it; what is spoken goes nowhere (it is only remembered in Spoken), and a
// recording transcribes to nothing.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services.AiAssistant;

public sealed class AiSpeechStandIn
{
    public static AiSpeechStandIn Instance { get; } = new();

    private readonly List<string> _spoken = new();

    /// <summary>Everything read aloud so far.</summary>
    public IReadOnlyList<string> Spoken { get { lock (_spoken) return _spoken.ToArray(); } }

    public bool IsRecording { get; private set; }

    public void Speak(string text)
    {
        lock (_spoken)
        {
            _spoken.Add(text);
            if (_spoken.Count > 100) _spoken.RemoveAt(0);
        }
    }

    public void StopSpeaking()
    {
    }

    public void StartRecording() => IsRecording = true;

    /// <summary>Ends the recording and returns its transcription: with no microphone, nothing.</summary>
    public Task<string> StopAndTranscribeAsync(CancellationToken ct)
    {
        IsRecording = false;
        return Task.FromResult(string.Empty);
    }
}
