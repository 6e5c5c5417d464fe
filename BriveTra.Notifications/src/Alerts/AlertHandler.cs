/*
 * Turns raw websocket text messages into alert actions. HandleMessage starts the asynchronous work
 * without awaiting it, so the caller returns at once and any failure ends up only in the log. The
 * payload is deserialized into a WebSocketEvent<Alert>, and insert and update events both go to
 * AlertService.OnAlertReceived. A delete event fetches the whole alert list from AlertService and
 * sets Enabled to false on the matching entry instead of removing it.
 */
using System.Text.Json;
using BriveTra.Core.Models.Common.Events;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.Alerts
{
    public sealed class AlertHandler
    {
        private readonly AlertService _alertService;
        private readonly FileLogger _logger;

        public AlertHandler(AlertService alertService)
        {
            _alertService = alertService ?? throw new ArgumentNullException(nameof(alertService));
            _logger = LogManager.Instance.GetLogger("AlertHandler");
        }

        public void HandleMessage(string message)
        {
            // The task is discarded. HandleMessageAsync catches and logs its own exceptions, so
            // the caller never sees a failure and cannot tell when processing has finished.
            _ = HandleMessageAsync(message);
        }

        private async Task HandleMessageAsync(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                _logger.Debug("Handling alert message.");
                var eventData = JsonSerializer.Deserialize<WebSocketEvent<Alert>>(message);
                // A JSON null literal, or an event whose Value is missing, is dropped without any
                // log entry.
                if (eventData?.Value == null)
                    return;

                await ProcessAlertEventAsync(eventData);
            }
            catch (JsonException ex)
            {
                // Malformed or mismatched JSON is logged as a warning. Any other failure,
                // including one thrown by AlertService, falls to the error branch below.
                _logger.Warning("Failed to deserialize alert message.", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Error handling alert message.", ex);
            }
        }

        private async Task ProcessAlertEventAsync(WebSocketEvent<Alert> eventData)
        {
            switch (eventData.EventType)
            {
                case WebSocketConstants.Type.Insert:
                    _logger.Debug("Processing alert event type 1.");
                    _alertService.OnAlertReceived(eventData.Value);
                    break;
                case WebSocketConstants.Type.Update:
                    _logger.Debug("Processing alert event type 2.");
                    _alertService.OnAlertReceived(eventData.Value);
                    break;
                case WebSocketConstants.Type.Delete:
                    _logger.Debug("Processing alert event type 3.");
                    // An id that is not above zero skips the lookup entirely, so nothing is
                    // fetched.
                    if (eventData.Value.Id > 0)
                    {
                        // Every delete event fetches the full list. If the response or its Data is
                        // null, no alert is found and the event has no effect.
                        var alerts = await _alertService.GetAllAlertsAsync();
                        var alert = alerts?.Data?.FirstOrDefault(a => a.Id == eventData.Value.Id);
                        if (alert != null)
                        {
                            // Only the Enabled flag of the found object changes; the alert is not
                            // removed from the list.
                            alert.Enabled = false;
                        }
                    }
                    break;
                default:
                    _logger.Warning($"Unknown alert event type: {eventData.EventType}");
                    break;
            }
        }
    }
}
