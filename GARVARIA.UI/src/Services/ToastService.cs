/*
 * Keeps a single WindowNotificationManager bound to the current host window and routes every Show*
 * call through Show. Show records the message in Last and then posts the display to the UI thread.
 * If no host has been registered by the time a toast is posted, the main window of the desktop
 * lifetime is registered on the fly. Any failure there leaves the toast unshown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;

namespace GARVARIA.UI.Services;

/// <summary>
/// Short pop-up messages in the corner of the window that last registered itself as host (the
/// trade panel registers its window before each menu action), else of the main window.
/// </summary>
public sealed class ToastService
{
    public static ToastService Instance { get; } = new();

    private WindowNotificationManager? _manager;
    private TopLevel? _host;

    private ToastService()
    {
    }

    /// <summary>The last message shown, with its title and kind.</summary>
    public (string Title, string Message, NotificationType Type)? Last { get; private set; }

    public void RegisterHost(TopLevel? host)
    {
        // Re-registering the same host returns early, so its manager and the toasts it is showing
        // are kept. A new host gets a fresh manager at the bottom right, showing at most four
        // toasts at a time.
        if (host == null || ReferenceEquals(host, _host))
            return;
        _host = host;
        _manager = new WindowNotificationManager(host)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 4
        };
    }

    public void ShowInfo(string message, string title, TimeSpan? duration = null) => Show(title, message, NotificationType.Information, duration);

    public void ShowSuccess(string message, string title, TimeSpan? duration = null) => Show(title, message, NotificationType.Success, duration);

    public void ShowWarning(string message, string title, TimeSpan? duration = null) => Show(title, message, NotificationType.Warning, duration);

    public void ShowError(string message, string title, TimeSpan? duration = null) => Show(title, message, NotificationType.Error, duration);

    public void ShowBulkSuccess(string operation, string message) => Show(operation, message, NotificationType.Success, null);

    public void ShowBulkWarning(string operation, string message) => Show(operation, message, NotificationType.Warning, null);

    public void ShowBulkError(string operation, string message) => Show(operation, message, NotificationType.Error, null);

    private void Show(string title, string message, NotificationType type, TimeSpan? duration)
    {
        // Last is set before the Application.Current check, so it holds the message even when
        // nothing can be shown, as when no application is running.
        Last = (title, message, type);
        if (Avalonia.Application.Current == null)
            return;

        // Posting lets any thread call the Show methods; the window and manager work runs later on
        // the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_manager == null)
                {
                    var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                    RegisterHost(main);
                }
                // A toast without a duration stays four seconds. The null check covers the case
                // where no main window was found to register.
                _manager?.Show(new Notification(title, message, type, duration ?? TimeSpan.FromSeconds(4)));
            }
            catch
            {
                // No window to show it in.
            }
        });
    }
}
