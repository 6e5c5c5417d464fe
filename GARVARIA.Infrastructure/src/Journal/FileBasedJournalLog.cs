/*
 * Keeps a bounded in-memory list of journal entries and also appends each one as a text line to a
 * per-day file in the user's application data folder. Add stores and writes an entry under one
 * lock, then raises EntryAdded outside it. Snapshot copies the list under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Journal;

namespace GARVARIA.Infrastructure.Journal
{
    /// <summary>
    /// Service de journal persistant qui sauvegarde les logs dans un fichier.
    /// Un fichier par date.
    /// </summary>
    public sealed class FileBasedJournalLog : IJournalLog
    {
        private readonly List<JournalEntry> _entries = new();
        private readonly object _lock = new();
        private readonly string _baseLogPath;
        private string _currentLogFile;
        private DateTime _currentLogDate;
        /// <summary>
        /// Past this count Add drops the oldest entry, so memory holds at most 5000 entries while
        /// the files are never trimmed.
        /// </summary>
        private const int MaxEntries = 5000;

        public FileBasedJournalLog()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            _baseLogPath = Path.Combine(appDataPath, Brand.AppDataFolder, "Journal");
            // The folder must exist before AppendAllText, which creates the file but not its
            // directory.
            Directory.CreateDirectory(_baseLogPath);

            _currentLogDate = DateTime.Today;
            _currentLogFile = GetLogFilePath(DateTime.Now);
        }

        public event Action<JournalEntry>? EntryAdded;

        public void Add(JournalSource source, string message, DateTime? time = null)
        {
            var entry = new JournalEntry
            {
                Time = time ?? DateTime.Now,
                Source = source,
                Message = message
            };

            // Storing and writing under one lock keeps file lines in list order and guards the
            // current-file fields.
            lock (_lock)
            {
                _entries.Add(entry);

                // Limiter le nombre d'entrées en mémoire
                if (_entries.Count > MaxEntries)
                {
                    _entries.RemoveAt(0);
                }

                // Écrire dans le fichier
                WriteToFile(entry);
            }

            // Raised after the lock is released, so handler code never runs while other threads
            // wait on it.
            EntryAdded?.Invoke(entry);
        }

        public IReadOnlyList<JournalEntry> Snapshot()
        {
            lock (_lock)
            {
                return _entries.ToList();
            }
        }

        /// <summary>
        /// Failures are swallowed, so a lost line leaves no trace while the entry stays in memory.
        /// </summary>
        private void WriteToFile(JournalEntry entry)
        {
            try
            {
                // Vérifier si on doit changer de fichier (nouvelle journée)
                if (entry.Time.Date != _currentLogDate)
                {
                    // The date comes from the entry, so a caller-supplied past time sends writing
                    // back to that day's file until a later entry moves it forward.
                    _currentLogDate = entry.Time.Date;
                    _currentLogFile = GetLogFilePath(entry.Time);
                }

                var logLine = $"[{entry.Time:yyyy-MM-dd HH:mm:ss}] [{entry.Source}] {entry.Message}";
                File.AppendAllText(_currentLogFile, logLine + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Ignorer les erreurs d'écriture pour ne pas bloquer l'application
            }
        }

        private string GetLogFilePath(DateTime date)
        {
            // Format du nom de fichier : yyyy-MM-dd.log
            var fileName = $"{date:yyyy-MM-dd}.log";
            return Path.Combine(_baseLogPath, fileName);
        }
    }
}
