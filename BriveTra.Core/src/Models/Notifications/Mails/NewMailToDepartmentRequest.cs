namespace BriveTra.Core.Models.Notifications.Mails;

/// <summary>
/// New Mail To Department Request Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public sealed class NewMailToDepartmentRequest
{
    [System.ComponentModel.DataAnnotations.Required]
    public ulong DepartmentId { get; set; }

    /// <summary>
    /// Required rejects null, empty and whitespace-only strings; null! only quiets nullability
    /// warnings until binding.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    public string Subject { get; set; } = null!;

    [System.ComponentModel.DataAnnotations.Required]
    public string Content { get; set; } = null!;
}
