namespace BriveTra.Core.Models.Notifications.Mails;

/// <summary>
/// New Mail To Username Request Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public sealed class NewMailToUsernameRequest
{
    /// <summary>
    /// Carries no validation attribute, so any int is accepted here.
    /// </summary>
    public int ToUserType { get; set; }

    /// <summary>
    /// Required rejects null, empty or whitespace-only usernames.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    public string ToUsername { get; set; } = null!;

    [System.ComponentModel.DataAnnotations.Required]
    public string Subject { get; set; } = null!;

    [System.ComponentModel.DataAnnotations.Required]
    public string Content { get; set; } = null!;
}
