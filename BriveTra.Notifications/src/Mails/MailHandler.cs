/*
 * Turns raw websocket text messages about mail into calls on MailService. HandleMessage starts the
 * work without awaiting it, and the JSON is deserialized into a WebSocketEvent<Mail>. Insert and
 * update both go to OnMailReceived, and delete passes only the mail id to OnMailDeleted. Every
 * exception is caught and logged, so the caller learns nothing about the outcome.
 */
using System.Text.Json;
using BriveTra.Core.Models.Common.Events;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.Mails
{
    public sealed class MailHandler
    {
        private readonly FileLogger _logger;
        private readonly MailService _mailService;

        public MailHandler(MailService mailService)
        {
            _mailService = mailService ?? throw new ArgumentNullException(nameof(mailService));
            _logger = LogManager.Instance.GetLogger("MailHandler");
        }

        public void HandleMessage(string message)
        {
            // The task is discarded. Exceptions are handled inside HandleMessageAsync, so
            // processing order and completion are invisible to the caller.
            _ = HandleMessageAsync(message);
        }

        private async Task HandleMessageAsync(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                _logger.Debug("Handling mail message.");
                var eventData = JsonSerializer.Deserialize<WebSocketEvent<Mail>>(message);
                // A null event, or one without a Value, is ignored without logging.
                if (eventData?.Value == null)
                    return;

                await ProcessMailEventAsync(eventData);
            }
            catch (JsonException ex)
            {
                // Payloads that fail JSON parsing are logged at warning level.
                _logger.Warning("Failed to deserialize mail message.", ex);
            }
            catch (Exception ex)
            {
                // This also catches exceptions that MailReceived or MailDeleted subscribers throw,
                // because those events are raised synchronously from here.
                _logger.Error("Error handling mail message.", ex);
            }
        }

        private async Task ProcessMailEventAsync(WebSocketEvent<Mail> eventData)
        {
            switch (eventData.EventType)
            {
                case WebSocketConstants.Type.Insert:
                    _logger.Debug("Processing mail event type 1.");
                    _mailService.OnMailReceived(eventData.Value);
                    break;
                case WebSocketConstants.Type.Update:
                    _logger.Debug("Processing mail event type 2.");
                    // Updates reuse OnMailReceived, so subscribers cannot tell an updated mail
                    // from a new one.
                    _mailService.OnMailReceived(eventData.Value);
                    break;
                case WebSocketConstants.Type.Delete:
                    _logger.Debug("Processing mail event type 3.");
                    // Id 0 is treated as no mail and raises no deletion.
                    if (eventData.Value.Id > 0)
                    {
                        // Only the id is passed on; the rest of the deleted mail's payload is
                        // unused.
                        _mailService.OnMailDeleted(eventData.Value.Id);
                    }
                    break;
                default:
                    // Any other event type is logged and dropped.
                    _logger.Warning($"Unknown mail event type: {eventData.EventType}");
                    break;
            }
        }
    }
}
