using GARVARIA.Domain.Journal;

namespace GARVARIA.Application.Journal;

/// <summary>
/// The program's journal: every part writes through Add, and the Journal tool reads Log. The
/// program's start sets Log to the log it keeps.
/// </summary>
public static class Journal
{
    public static IJournalLog Log { get; set; } = null!;

    /// <summary>
    /// Nothing is written before a log is set.
    /// </summary>
    public static void Add(JournalSource source, string message) => Log?.Add(source, message);
}
