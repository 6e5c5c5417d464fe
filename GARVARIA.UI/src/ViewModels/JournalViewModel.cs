using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Lines of the journal for the terminal's Journal tool: the entries already logged when the view
/// model is made, then every entry as the journal adds it.
/// </summary>
public class JournalViewModel : ObservableObject
{
    /// <summary>
    /// Only the newest entries are kept on screen; the journal itself keeps its own history.
    /// </summary>
    private const int MaxEntries = 2000;

    public JournalViewModel()
    {
        foreach (var entry in Journal.Log.Snapshot())
            Add(entry);

        Journal.Log.EntryAdded += entry => Dispatcher.UIThread.Post(() => Add(entry));
    }

    public ObservableCollection<JournalEntry> Entries { get; } = new();

    private void Add(JournalEntry entry)
    {
        Entries.Add(entry);
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
    }
}
