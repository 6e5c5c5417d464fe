/*
 * Wraps the mail REST endpoints behind IRestApiClient and relays pushed mail events as .NET
 * events. Each API method logs, makes one client call, and folds the outcome into an ApiResponse.
 * A usable result gives Success true with Data, an empty or non-positive result gives Success
 * false with a fixed message, and a thrown exception gives Success false with its message. Callers
 * therefore check Success instead of catching. MailHandler calls OnMailReceived and OnMailDeleted,
 * which raise MailReceived and MailDeleted synchronously; the service keeps no mail state of its
 * own.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Services.Notifications;
using BriveTra.Core.Models.Common.Events;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.Mails
{
    public sealed class MailService : IMailService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public MailService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger("MailService");
        }

        /// <summary>
        /// Raised on the thread that calls OnMailReceived, and only for non-null mails.
        /// </summary>
        public event EventHandler<Mail>? MailReceived;

        /// <summary>
        /// Raised with the id of a mail the server deleted, on the thread that calls OnMailDeleted.
        /// </summary>
        public event EventHandler<ulong>? MailDeleted;

        public async Task<ApiResponse<IEnumerable<Mail>>> GetAllMailsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug("Fetching all mails.");
                // Only a null result counts as failure; an empty list is non-null and is returned
                // as success with no items.
                var mails = await _apiClient.GetAsync<IEnumerable<Mail>>("/api/Mails/All", cancellationToken);
                if (mails != null)
                {
                    _logger.Debug("Fetched mails successfully.");
                    return new ApiResponse<IEnumerable<Mail>>
                    {
                        Success = true,
                        Data = mails
                    };
                }

                _logger.Warning("Failed to fetch mails: empty response.");
                return new ApiResponse<IEnumerable<Mail>>
                {
                    Success = false,
                    Message = "Failed to fetch mails"
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error fetching mails.", ex);
                // The catch also covers OperationCanceledException, so cancelling yields Success
                // false with a message rather than an exception.
                return new ApiResponse<IEnumerable<Mail>>
                {
                    Success = false,
                    Message = $"Error fetching mails: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<string>> GetMailAsync(ulong mailId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Fetching mail by id: {mailId}.");
                // The id travels in a request body as an anonymous object with a MailId property;
                // the same shape is used for deletion.
                var request = new { MailId = mailId };
                // The mail is fetched with a POST and its content comes back as a string. A null
                // string is reported as failure.
                var mail = await _apiClient.PostAsync<object, string>("/api/Mails/Mail", request, cancellationToken);

                if (mail != null)
                {
                    _logger.Debug($"Fetched mail successfully: {mailId}.");
                    return new ApiResponse<string>
                    {
                        Success = true,
                        Data = mail
                    };
                }

                _logger.Warning($"Failed to fetch mail {mailId}: empty response.");
                return new ApiResponse<string>
                {
                    Success = false,
                    Message = "Failed to fetch mail"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching mail {mailId}.", ex);
                return new ApiResponse<string>
                {
                    Success = false,
                    Message = $"Error fetching mail: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<bool>> DeleteMailAsync(ulong mailId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Deleting mail: {mailId}.");
                var request = new { MailId = mailId };
                var result = await _apiClient.DeleteAsync<long>("/api/Mails/Delete", request, cancellationToken);

                // The client returns a long, and only a value above zero counts as deleted. For
                // example, 1 gives Success true with Data true, while 0 gives "Failed to delete
                // mail".
                if (result > 0)
                {
                    _logger.Debug($"Mail deleted successfully: {mailId}.");
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to delete mail {mailId}: no rows affected.");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to delete mail"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error deleting mail {mailId}.", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error deleting mail: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<bool>> SendMailAsync(NewMailToUsernameRequest mail, CancellationToken cancellationToken = default)
        {
            try
            {
                // The null-conditional keeps logging from throwing when mail is null; the request
                // is still sent with whatever mail holds.
                _logger.Debug("Sending mail to username: " + mail?.ToUsername + ".");
                var result = await _apiClient.PostAsync<NewMailToUsernameRequest, long>("/api/Mails/SendToUsername",
                    mail, cancellationToken);

                // Any positive result counts as sent, and the value itself is discarded, so
                // callers get only true, not the number.
                if (result > 0)
                {
                    _logger.Debug("Mail sent to username successfully: " + mail?.ToUsername + ".");
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning("Failed to send mail to username: " + mail?.ToUsername + ".");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to send mail"
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending mail to username: " + mail?.ToUsername + ".", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error sending mail: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Follows the same flow as the username overload but posts to the department endpoint and
        /// logs DepartmentId.
        /// </summary>
        public async Task<ApiResponse<bool>> SendMailAsync(NewMailToDepartmentRequest mail, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Sending mail to department: {mail?.DepartmentId}.");
                var result = await _apiClient.PostAsync<NewMailToDepartmentRequest, long>("/api/Mails/SendToDepartment",
                    mail, cancellationToken);

                if (result > 0)
                {
                    _logger.Debug($"Mail sent to department successfully: {mail?.DepartmentId}.");
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to send mail to department: {mail?.DepartmentId}.");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to send mail"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error sending mail to department: {mail?.DepartmentId}.", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error sending mail: {ex.Message}"
                };
            }
        }

        public void OnMailReceived(Mail mail)
        {
            // A null mail is dropped silently and raises no event.
            if (mail == null)
                return;

            _logger.Debug($"Mail received: {mail.Id}.");
            // With no subscribers nothing happens. A subscriber that throws stops the invocation
            // and passes the exception to the caller of OnMailReceived.
            MailReceived?.Invoke(this, mail);
        }

        public void OnMailDeleted(ulong mailId)
        {
            _logger.Debug($"Mail deleted: {mailId}.");
            // No id check is made here; MailHandler filters out id 0 before calling.
            MailDeleted?.Invoke(this, mailId);
        }
    }
}
