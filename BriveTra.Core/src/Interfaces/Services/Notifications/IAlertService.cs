using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Common.Responses;
using System;

namespace BriveTra.Core.Interfaces.Services.Notifications;

/// <summary>
/// Represents a service for managing user alerts through the API.
/// </summary>
public interface IAlertService
{
    /// <summary>
    /// Occurs when a new alert is received from the server.
    /// </summary>
    event EventHandler<Alert> AlertReceived;

    /// <summary>
    /// Retrieves all alerts from the server.
    /// </summary>
    Task<ApiResponse<IEnumerable<Alert>>> GetAllAlertsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new alert.
    /// </summary>
    Task<ApiResponse<Alert>> CreateAlertAsync(NewAlertRequest alert, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an alert by alert id.
    /// </summary>
    Task<ApiResponse<bool>> DeleteAlertAsync(ulong alertId, CancellationToken cancellationToken = default);
}
