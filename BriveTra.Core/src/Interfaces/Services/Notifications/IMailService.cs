using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Services.Notifications;

/// <summary>
/// Represents a service that manages the retrieval, deletion, and reception of mail messages.
/// </summary>
public interface IMailService
{
    /// <summary>
    /// Occurs when a new mail message is received from the server.
    /// </summary>
    event EventHandler<Mail> MailReceived;

    /// <summary>
    /// Retrieves all mail messages from the server.
    /// </summary>
    Task<ApiResponse<IEnumerable<Mail>>> GetAllMailsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves details for a mail message by its unique identifier.
    /// </summary>
    Task<ApiResponse<string>> GetMailAsync(ulong mailId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a mail message by its unique identifier.
    /// </summary>
    Task<ApiResponse<bool>> DeleteMailAsync(ulong mailId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a new mail message to a specific username.
    /// </summary>
    Task<ApiResponse<bool>> SendMailAsync(NewMailToUsernameRequest mail, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a new mail message to all users within a specific department.
    /// </summary>
    Task<ApiResponse<bool>> SendMailAsync(NewMailToDepartmentRequest mail, CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes the reception of a new mail message and updates relevant state or notifies subscribers.
    /// </summary>
    void OnMailReceived(Mail mail);
}
