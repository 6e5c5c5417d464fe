using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Notifications.Mails;

/// <summary>
/// Mail Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public sealed class Mail
{
    public ulong Id { get; set; }
    /// <summary>
    /// May be null, while SenderName defaults to an empty string, so check it before use.
    /// </summary>
    public string? SenderUsername { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public DateTime DateTime { get; set; }
    public bool Unread { get; set; }
    public EnSenderType SenderType { get; set; }
}
