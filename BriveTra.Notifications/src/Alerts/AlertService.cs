using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Notifications;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Notifications.Alerts;

/// <summary>
/// Provides functionality for managing alerts, including creating, retrieving, updating, and deleting alerts.
/// </summary>
/// <param name="apiClient">The REST API client used for communication with the server. Cannot be null.</param>
/// <param name="repository">The alert repository instance used for data storage and retrieval. Cannot be null.</param>
public sealed class AlertService(IRestApiClient apiClient, IAlertRepository repository) : IAlertService
{
    /// <summary>
    /// Both dependencies are checked at construction, so every method can use them without null
    /// checks.
    /// </summary>
    private readonly IRestApiClient _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    private readonly FileLogger _logger = LogManager.Instance.GetLogger(nameof(AlertService));
    private readonly IAlertRepository _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    private volatile bool _allAlertsLoaded;

    /// <summary>
    /// Occurs when a new alert is received from the server.
    /// </summary>
    /// <remarks>Subscribe to this event to be notified whenever an alert is delivered to the client. The event
    /// handler receives the alert as an argument.</remarks>
    public event EventHandler<Alert>? AlertReceived;

    /// <summary>
    /// Retrieves a collection of alerts asynchronously, returning cached results when available.
    /// </summary>
    /// <remarks>The result may contain data from the cache or fresh data from the API,
    /// depending on cache availability.</remarks>
    /// <param name="cancellationToken">
    /// An optional token to monitor for cancellation requests. If cancellation is requested, the operation will be
    /// terminated as soon as possible.
    /// </param>
    /// <returns>
    /// An ApiResponse containing an IEnumerable of Alert objects if the operation is successful; otherwise, an
    /// ApiResponse indicating failure and an appropriate error message.
    /// </returns>
    public async Task<ApiResponse<IEnumerable<Alert>>> GetAllAlertsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug("Fetching all alerts.");
            var accountId = SessionContextManager.Instance.AccountId;
            // This cache read is inside the try, so a repository exception becomes a failure
            // response just like a network error.
            var alerts = _repository.GetAll();

            // Once the full list has been fetched, a non-empty cache short-circuits the server, so
            // alerts created elsewhere stay unseen until the cache is emptied.
            if (_allAlertsLoaded && alerts.Any())
            {
                _logger.Debug("Returned cached alerts.");
                return new ApiResponse<IEnumerable<Alert>> { Success = true, Data = alerts };
            }

            // The list request is a POST carrying the account id in the body, not a GET.
            var response =
                await _apiClient.PostAsync<object, IEnumerable<Alert>>("/api/Alerts/All", new { AccountId = accountId }, cancellationToken);
            // A null body is the only failure signal here; an empty list counts as success and
            // caches nothing, so the next call hits the server again.
            if (response != null)
            {
                // Cache the fetched alerts
                foreach (var alert in response) _repository.AddOrUpdate(alert);
                _allAlertsLoaded = true;

                _logger.Debug("Fetched alerts from API.");
                return new ApiResponse<IEnumerable<Alert>> { Success = true, Data = response };
            }

            _logger.Warning("Failed to fetch alerts: empty response.");
            return new ApiResponse<IEnumerable<Alert>> { Success = false, Message = "Failed to fetch alerts" };
        }
        catch (Exception ex)
        {
            _logger.Error("Error fetching alerts.", ex);
            // Exception messages are passed through to the caller's message text, so callers
            // should not rely on fixed message strings.
            return new ApiResponse<IEnumerable<Alert>> { Success = false, Message = "Error fetching alerts: " + ex.Message };
        }
    }


    /// <summary>
    /// Sends a request to create a new alert asynchronously and returns the newly created alert or an error response.
    /// </summary>
    /// <remarks>The method automatically associates the new alert with the current account from the active
    /// session context. The returned alert is cached locally upon successful creation.</remarks>
    /// <param name="alert">The alert request containing the details for the alert to be created. Cannot be null.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An ApiResponse containing the created alert if the operation succeeds; otherwise, an ApiResponse indicating
    /// failure and an error message.</returns>
    public async Task<ApiResponse<Alert?>> CreateAlertAsync(NewAlertRequest? alert, CancellationToken cancellationToken = default)
    {
        try
        {
            // The throw is caught below and turned into a failure response, so callers never see
            // an ArgumentNullException from this method.
            if (alert == null) throw new ArgumentNullException(nameof(alert));
            _logger.Debug($"Creating alert for symbol: {alert.SymbolId}.");
                // The account id is always overwritten from the session, so any value the caller
                // put on the request is ignored. This mutates the caller's object.
                alert.AccountId = SessionContextManager.Instance.AccountId;

            var response = await _apiClient.PostAsync<NewAlertRequest, Alert>("/api/Alerts/New", alert, cancellationToken);
            if (response != null)
            {
                // Cache the created alert
                _repository.AddOrUpdate(response);

                _logger.Debug($"Created alert {response.Id} successfully.");
                return new ApiResponse<Alert?> { Success = true, Data = response };
            }

            _logger.Warning("Failed to create alert: empty response.");
            return new ApiResponse<Alert?> { Success = false, Message = "Failed to create alert" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error creating alert for symbol: {alert?.SymbolId}.", ex);
            return new ApiResponse<Alert?> { Success = false, Message = "Error creating alert: " + ex.Message };
        }
    }

    /// <summary>
    /// Deletes the specified alert from the system asynchronously.
    /// </summary>
    /// <param name="alertId">The unique identifier of the alert to delete.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>
    /// An ApiResponse containing a boolean value that is true if the alert was successfully deleted; otherwise, an
    /// ApiResponse indicating failure and an error message.
    /// </returns>
    public async Task<ApiResponse<bool>> DeleteAlertAsync(ulong alertId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Deleting alert: {alertId}.");
            var accountId = SessionContextManager.Instance.AccountId;

            var affectedRows = await _apiClient.DeleteAsync<long>("/api/Alerts/Delete", new { AccountId = accountId, Id = alertId }, cancellationToken);
            // Only a positive affected-row count counts as a delete. Zero, for example an id not
            // owned by the account or already gone, returns failure and leaves the cache entry in
            // place.
            if (affectedRows > 0)
            {
                // Remove from cache
                _repository.Remove(alertId);

                _logger.Debug($"Deleted alert {alertId}.");
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            _logger.Warning($"Failed to delete alert {alertId}: no rows affected.");
            return new ApiResponse<bool> { Success = false, Message = "Failed to delete alert" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error deleting alert {alertId}.", ex);
            return new ApiResponse<bool> { Success = false, Message = "Error deleting alert: " + ex.Message };
        }
    }

    /// <summary>
    /// Retrieves the alert with the specified identifier, returning cached data if available, otherwise fetching from
    /// the server.
    /// </summary>
    /// <remarks>If the alert is found in the local cache, the method returns immediately without making a
    /// network request. Otherwise, it fetches the alert from the server and updates the cache. The method may be
    /// canceled via the <paramref name="cancellationToken"/> parameter.</remarks>
    /// <param name="alertId">The unique identifier of the alert to retrieve.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An ApiResponse containing the requested Alert if found; otherwise, an ApiResponse indicating failure and an
    /// appropriate error message.</returns>
    public async Task<ApiResponse<Alert?>> GetAlertsAsync(ulong alertId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching alert by id: {alertId}.");
            var accountId = SessionContextManager.Instance.AccountId;

            // The cache lookup uses only the id and does not check the account, so a cached alert
            // is returned whatever the session's current account is.
            var alert = _repository.Get(alertId);
            if (alert != null)
            {
                _logger.Debug($"Returned cached alert: {alertId}.");
                return new ApiResponse<Alert?> { Success = true, Data = alert };
            }

            // A single alert is also fetched by POST, with the account and id in the body.
            var response = await _apiClient.PostAsync<object, Alert>("/api/Alerts/Alert", new { AccountId = accountId, Id = alertId }, cancellationToken);
            if (response != null)
            {
                // Cache the fetched alert
                _repository.AddOrUpdate(response);

                _logger.Debug($"Fetched alert from API: {alertId}.");
                return new ApiResponse<Alert?> { Success = true, Data = response };
            }

            _logger.Warning($"Failed to fetch alert {alertId}: empty response.");
            return new ApiResponse<Alert?> { Success = false, Message = "Failed to fetch alerts" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching alert {alertId}.", ex);
            return new ApiResponse<Alert?> { Success = false, Message = "Error fetching alerts: " + ex.Message };
        }
    }

    /// <summary>
    /// Updates an existing alert with new information asynchronously.
    /// </summary>
    /// <param name="updateAlert">The alert data containing the updated values. Cannot be null.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An ApiResponse containing the updated alert if the operation succeeds; otherwise, an ApiResponse with failure
    /// information and an error message.</returns>
    public async Task<ApiResponse<Alert?>> UpdateAlertsAsync(UpdateAlertRequest? updateAlert, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Updating alert {updateAlert?.Id}.");
            var accountId = SessionContextManager.Instance.AccountId;
            // The account id is read before this check, so a session lookup that throws is
            // reported as an update error rather than a null argument.
            if (updateAlert == null) throw new ArgumentNullException(nameof(updateAlert));
            // As in creation, the session's account id replaces whatever the caller set, and the
            // caller's request object is changed.
            updateAlert.AccountId = accountId;

            var response = await _apiClient.PutAsync<UpdateAlertRequest, Alert>("/api/Alerts/Update", updateAlert, cancellationToken);
            if (response != null)
            {
                // Update cache
                _repository.AddOrUpdate(response);
                _logger.Debug($"Updated alert {updateAlert?.Id} successfully.");
                return new ApiResponse<Alert?> { Success = true, Data = response };
            }

            _logger.Warning($"Failed to update alert {updateAlert?.Id}: empty response.");
            return new ApiResponse<Alert?> { Success = false, Message = "Failed to fetch alerts" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error updating alert {updateAlert?.Id}.", ex);
            return new ApiResponse<Alert?> { Success = false, Message = "Error fetching alerts: " + ex.Message };
        }
    }

    /// <summary>
    /// Handles the receipt of a new alert and notifies subscribers if the alert is not null.
    /// </summary>
    /// <remarks>Call this method to process and broadcast new alerts to all registered event handlers. The alert
    /// is cached before notifications are sent.</remarks>
    /// <param name="alert">The alert that has been received. If null, no event is raised and the method returns without
    /// action.</param>
    public void OnAlertReceived(Alert? alert)
    {
        // A null push is dropped silently; nothing is cached and subscribers are not called.
        if (alert == null) return;
        // The cache is updated before subscribers run, so a handler that reads the cache already
        // sees this alert.
        _repository.AddOrUpdate(alert);
        _logger.Debug($"Alert received: {alert.Id}.");
        // Handlers run synchronously on the caller's thread; an exception from a handler
        // propagates out of this method and is not caught.
        AlertReceived?.Invoke(this, alert);
    }

    /// <summary>
    /// Retrieves a collection of cached alerts.
    /// </summary>
    /// <remarks>This method only returns alerts that are currently stored in the local cache. No network request
    /// is made to fetch new or updated alerts from the server.</remarks>
    /// <returns>An enumerable collection of Alert objects representing all alerts currently stored in the cache. The
    /// collection may be empty if no alerts are cached.</returns>
    public IEnumerable<Alert> GetCachedAlerts()
    {
        _logger.Debug("Fetching cached alerts.");
        return _repository.GetAll();
    }

    /// <summary>
    /// Retrieves a collection of unread alerts from the repository.
    /// </summary>
    /// <returns>An <see cref="IEnumerable{Alert}"/> containing all enabled alerts. The collection will be empty if there are
    /// no unread alerts.</returns>
    public IEnumerable<Alert> GetUnreadAlerts()
    {
        _logger.Debug("Fetching unread alerts.");
        // The filter selects alerts with Enabled set; no read flag is consulted. The query is
        // deferred, so it runs each time the result is enumerated.
        return _repository.GetAll().Where(a => a.Enabled);
    }
}
