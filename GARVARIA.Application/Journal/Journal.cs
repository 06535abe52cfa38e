using GARVARIA.Domain.Journal;

namespace GARVARIA.Application.Journal;

/// <summary>One line of the journal.</summary>
public sealed record JournalEntry(DateTime Time, JournalSource Source, string Text);

/// <summary>
/// The program's journal: every part adds its lines here, the Journal tab shows them.
/// Lines are kept in memory for the session, oldest first.
/// </summary>
public static class Journal
{
    private const int MaxEntries = 5000;
    private static readonly Lock Sync = new();
    private static readonly List<JournalEntry> EntryList = new();

    /// <summary>Raised after a line is added, on the thread that added it.</summary>
    public static event Action<JournalEntry>? EntryAdded;

    public static IReadOnlyList<JournalEntry> Entries
    {
        get { lock (Sync) return EntryList.ToArray(); }
    }

    public static void Add(JournalSource source, string text)
    {
        var entry = new JournalEntry(DateTime.Now, source, text);
        lock (Sync)
        {
            EntryList.Add(entry);
            if (EntryList.Count > MaxEntries) EntryList.RemoveAt(0);
        }
        EntryAdded?.Invoke(entry);
    }
}
