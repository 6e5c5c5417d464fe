namespace GARVARIA.Domain.Journal
{
    /// <summary>
    /// One line of the journal.
    /// </summary>
    public class JournalEntry
    {
        public DateTime Time { get; set; }
        public JournalSource Source { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
