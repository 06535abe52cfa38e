using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;

namespace GARVARIA.UI.ViewModels;

/// <summary>The Journal tab's model: the lines the whole program adds to the journal, newest first.</summary>
public partial class JournalViewModel : ObservableObject
{
    private const int MaxEntries = 5000;

    public JournalViewModel()
    {
        Entries = new ObservableCollection<JournalEntry>(Journal.Entries.Reverse());
        Journal.EntryAdded += entry => Dispatcher.UIThread.Post(() =>
        {
            Entries.Insert(0, entry);
            if (Entries.Count > MaxEntries) Entries.RemoveAt(Entries.Count - 1);
        });
    }

    public ObservableCollection<JournalEntry> Entries { get; }
}
