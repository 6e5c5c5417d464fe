/*
 * Records journal messages per source, returns a read-only snapshot, and raises EntryAdded for new
 * entries.
 */
using GARVARIA.Domain.Journal;

namespace GARVARIA.Application.Journal;

public interface IJournalLog
{
    void Add(JournalSource source, string message, DateTime? time = null);
    IReadOnlyList<JournalEntry> Snapshot();
    event Action<JournalEntry> EntryAdded;
}
