using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Notifications.News;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Notifications.Alerts;
using BriveTra.Notifications.Mails;
using BriveTra.Notifications.News;

namespace BriveTra.Client.Facades;

/// <summary>
/// Public facade for notification functionality.
/// Provides a unified interface for alerts, mails and market news.
/// </summary>
public class NotificationFacade
{
    /// <summary>
    /// This class holds no state of its own. Every member forwards to one of these three services,
    /// so caching, unread tracking and error handling live in those services.
    /// </summary>
    private readonly AlertService _alertService;
    private readonly MailService _mailService;
    private readonly NewsService _newsService;

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationFacade"/> class.
    /// </summary>
    /// <param name="alertService">The alert service instance.</param>
    /// <param name="mailService">The mail service instance.</param>
    /// <param name="newsService">The news service instance.</param>
    /// <exception cref="ArgumentNullException">Thrown if any parameter is null.</exception>
    public NotificationFacade(
       AlertService alertService,
       MailService mailService,
       NewsService newsService)
    {
        // Fails fast at construction, so the forwarding members never need their own null checks.
        _alertService = alertService ?? throw new ArgumentNullException(nameof(alertService));
        _mailService =  mailService ?? throw new ArgumentNullException(nameof(mailService));
        _newsService = newsService ?? throw new ArgumentNullException(nameof(newsService));
    }

    #region Events

    /// <summary>
    /// Occurs when an alert is received.
    /// </summary>
    public event EventHandler<Alert>? AlertReceived
    {
        // Handlers attach directly to the service event. Detaching has to go through this facade
        // or the service with the same delegate instance, or the handler stays attached.
        add => _alertService.AlertReceived += value;
        remove => _alertService.AlertReceived -= value;
    }
    
    /// <summary>
    /// Occurs when a mail is received (fetch/check mail api endpoint)
    /// </summary>
    public event EventHandler<Mail>? MailReceived
    {
        // Raised by the mail service when it fetches or checks mail. This facade does not start
        // any polling itself.
        add => _mailService.MailReceived += value;
        remove => _mailService.MailReceived -= value;
    }


    #endregion

    #region Alert Methods

    /// <summary>
    /// Gets all alerts for the current account.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of alerts.</returns>
    public Task<ApiResponse<IEnumerable<Alert>>> GetAllAlertsAsync(
        CancellationToken cancellationToken = default)
    {
        return _alertService.GetAllAlertsAsync(cancellationToken);
    }
    
    /// <summary>
    /// Gets a specific alert by its ID
    /// </summary>
    /// <param name="alertId">The alert ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The alert</returns>
    public Task<ApiResponse<Alert?>> GetAlertsAsync(ulong alertId, 
        CancellationToken cancellationToken = default)
    {
        // Despite the plural name, this fetches one alert by its ID. A missing alert shows up as a
        // null Data value inside the response rather than as an exception.
        return _alertService.GetAlertsAsync(alertId, cancellationToken);
    }
    
    /// <summary>
    /// Updates an alert
    /// </summary>
    /// <param name="updateAlert">The update alert request.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>Returns the updated alert</returns>
    public Task<ApiResponse<Alert?>> UpdateAlertsAsync(
        UpdateAlertRequest updateAlert,
        CancellationToken cancellationToken = default)
    {
        return _alertService.UpdateAlertsAsync(updateAlert, cancellationToken);
    }

    /// <summary>
    /// Creates a new price alert for a symbol.
    /// </summary>
    /// <param name="alert">The new alert request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The created alert.</returns>
    public Task<ApiResponse<Alert?>> CreateAlertAsync(
        NewAlertRequest alert,
        CancellationToken cancellationToken = default)
    {
        return _alertService.CreateAlertAsync(alert, cancellationToken);
    }
    
    /// <summary>
    /// Deletes an alert permanently by its ID.
    /// </summary>
    /// <param name="alertId">The alert ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success status.</returns>
    public Task<ApiResponse<bool>> DeleteAlertAsync(
        ulong alertId,
        CancellationToken cancellationToken = default)
    {
        return _alertService.DeleteAlertAsync(alertId, cancellationToken);
    }

    /// <summary>
    /// Gets cached alerts from the in-memory collection.
    /// </summary>
    /// <returns>Cached alerts.</returns>
    public IEnumerable<Alert> GetCachedAlerts()
    {
        // Reads the service's in-memory copy with no network call, so the result is only as fresh
        // as the last fetch or received event.
        return _alertService.GetCachedAlerts();
    }

    /// <summary>
    /// Gets unread alerts.
    /// </summary>
    /// <returns>Unread alert collection.</returns>
    public IEnumerable<Alert> GetUnreadAlerts()
    {
        // Also served from memory. What counts as unread is decided by the alert service.
        return _alertService.GetUnreadAlerts();
    }
    #endregion

    #region Mail Methods

    /// <summary>
    /// Gets all Mails
    /// </summary>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>List of Mails</returns>
    public Task<ApiResponse<IEnumerable<Mail>>> GetAllMailsAsync(
        CancellationToken cancellationToken = default)
    {
        return _mailService.GetAllMailsAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes a mail by its ID.
    /// </summary>
    /// <param name="mailId">Mail ID.</param>
    /// <param name="cancellationToken">Cancellation Token.</param>
    /// <returns>Success status</returns>
    public Task<ApiResponse<bool>> DeleteMailAsync(
        ulong mailId,
        CancellationToken cancellationToken = default)
    {
        return _mailService.DeleteMailAsync(mailId, cancellationToken); 
    }

    /// <summary>
    /// Gets a mail by its ID and returns the encoded mail body as string.
    /// </summary>
    /// <param name="mailId">Mail ID.</param>
    /// <param name="cancellationToken">Cancellation Token.</param>
    /// <returns>Mail body</returns>
    public Task<ApiResponse<string?>> GetMailAsync(
        ulong mailId,
        CancellationToken cancellationToken = default)
    {
        // Returns the mail body as the service supplies it, still encoded. Decoding is left to the
        // caller.
        return _mailService.GetMailAsync(mailId, cancellationToken);
    }
    
    /// <summary>
    /// Sends an mail to one user
    /// </summary>
    /// <param name="request">NewMail Request as NewMailToUsernameRequest</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>Success status</returns>
    public Task<ApiResponse<bool>> SendNewMailAsync(
        NewMailToUsernameRequest request,
        CancellationToken cancellationToken = default)
    {
        // The two SendNewMailAsync overloads are chosen at compile time by the request type. Both
        // map to a SendMailAsync overload on the service.
        return _mailService.SendMailAsync(request, cancellationToken);
    }

    /// <summary>
    /// Sends an Mail to all users of a department.
    /// </summary>
    /// <param name="request">NewMail Request as NewMailToDepartmentRequest</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>Success status</returns>
    public Task<ApiResponse<bool>> SendNewMailAsync(
        NewMailToDepartmentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Sends to a whole department as one request. The per-user fan-out is not done here.
        return _mailService.SendMailAsync(request, cancellationToken);
    }
    #endregion

    #region News Methods

   /// <summary>
   /// Gets all news.
   /// </summary>
   /// <param name="cancellationToken">Cancellation token.</param>
   /// <returns>All news.</returns>
    public Task<ApiResponse<IEnumerable<News>>> GetAllNewsAsync(
        CancellationToken cancellationToken = default)
    {
        // There is no cached variant of news, so every call goes to the service.
        return _newsService.GetAllNewsAsync(cancellationToken);
    }

    #endregion
}
