namespace BriveTra.Core.Models.Notifications.News;

/// <summary>
/// News Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public sealed class News
{
    public ulong Id { get; set; }
    public DateTime DateTime { get; set; }
    /// <summary>
    /// Strings default to empty rather than null when not assigned.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string NewsProviderName { get; set; } = string.Empty;
}
