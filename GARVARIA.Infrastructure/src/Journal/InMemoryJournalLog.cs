/*
 * Holds only the most recent 5000 journal entries in memory, with the same locking and trimming as
 * the file-based journal but no disk writes. Add raises EntryAdded after releasing the lock, and
 * Snapshot returns a copy taken under it.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;

namespace GARVARIA.Infrastructure.Journal
{
    /// <summary>
    /// Stockage en mémoire des logs de journal.
    /// </summary>
    public sealed class InMemoryJournalLog : IJournalLog
    {
        private readonly List<JournalEntry> _entries = new();
        private readonly object _lock = new();
        private const int MaxEntries = 5000;

        public event Action<JournalEntry>? EntryAdded;

        public void Add(JournalSource source, string message, DateTime? time = null)
        {
            var entry = new JournalEntry
            {
                Time = time ?? DateTime.Now,
                Source = source,
                Message = message
            };

            lock (_lock)
            {
                _entries.Add(entry);

                // Limiter le nombre d'entrées en mémoire
                if (_entries.Count > MaxEntries)
                {
                    _entries.RemoveAt(0);
                }
            }

            EntryAdded?.Invoke(entry);
        }

        public IReadOnlyList<JournalEntry> Snapshot()
        {
            lock (_lock)
            {
                // Copying under the lock lets callers enumerate while other threads keep adding.
                return new List<JournalEntry>(_entries);
            }
        }
    }
}
