/*
 * Turns connection events from the shared ConnectionIntegrationService singleton into bindable UI
 * state: a health status with its label, colour brush and tooltip, plus a reconnecting flag and
 * message. The constructor wires four event streams through Rx, and each one is posted onto the
 * Avalonia UI thread. It then seeds the display from the service's current health status. Health
 * changes rebuild every display property, while state-change events only refresh StatusSummary and
 * the tooltip for the last known health status. The tooltip builders format StatusSummary, so it
 * is fetched before they run, and subscriptions stay live until Dispose clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using BriveTra.Core.Interfaces.Connections;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Connection status ViewModel -实时监控连接健康状态
/// Subscribes to IConnectionManager events and provides UI-friendly status
/// </summary>
public class ConnectionStatusViewModel : ReactiveObject
{
    /// <summary>
    /// These defaults match what UpdateHealthStatus sets for Offline, so the view shows a grey
    /// Disconnected state until the first update arrives.
    /// </summary>
    private ConnectionHealthStatus _healthStatus = ConnectionHealthStatus.Offline;
    private string _statusText = "Disconnected";
    private string _tooltipText = "Connection monitoring inactive";
    private IBrush? _statusColor = Brushes.Gray;
    private bool _isReconnecting;
    private string _reconnectingText = string.Empty;

    /// <summary>
    /// Holds every Rx subscription made in InitializeSubscriptions so that Dispose can detach the
    /// handlers from the singleton service.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();

    /// <summary>
    /// Current connection health status
    /// </summary>
    public ConnectionHealthStatus HealthStatus
    {
        get => _healthStatus;
        // RaiseAndSetIfChanged raises PropertyChanged only when the value differs, so repeating
        // the same status does not notify the view.
        private set => this.RaiseAndSetIfChanged(ref _healthStatus, value);
    }

    /// <summary>
    /// Display text for the status
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    /// <summary>
    /// Tooltip showing detailed connection information
    /// </summary>
    public string TooltipText
    {
        get => _tooltipText;
        private set => this.RaiseAndSetIfChanged(ref _tooltipText, value);
    }

    /// <summary>
    /// Color brush for the status indicator
    /// </summary>
    public IBrush? StatusColor
    {
        get => _statusColor;
        private set => this.RaiseAndSetIfChanged(ref _statusColor, value);
    }

    /// <summary>
    /// Whether reconnection is in progress
    /// </summary>
    public bool IsReconnecting
    {
        get => _isReconnecting;
        private set => this.RaiseAndSetIfChanged(ref _isReconnecting, value);
    }

    /// <summary>
    /// Reconnection status text
    /// </summary>
    public string ReconnectingText
    {
        get => _reconnectingText;
        private set => this.RaiseAndSetIfChanged(ref _reconnectingText, value);
    }

    /// <summary>
    /// Full status summary (for detailed info view)
    /// </summary>
    public ConnectionStatusSummary? StatusSummary { get; private set; }

    /// <summary>
    /// Subscriptions are created at construction, so the ViewModel reacts to the singleton's events
    /// from the moment it exists.
    /// </summary>
    public ConnectionStatusViewModel()
    {
        InitializeSubscriptions();
    }

    /// <summary>
    /// Subscribe to connection manager events
    /// </summary>
    private void InitializeSubscriptions()
    {
        // Any exception while wiring is swallowed. The ViewModel then keeps its Offline defaults
        // and whichever subscriptions were added before the failure.
        try
        {
            // Every handler below attaches to this one shared instance. The add/remove lambdas
            // passed to FromEventPattern detach from it when a subscription is disposed.
            var connectionService = ConnectionIntegrationService.Instance;

            // Subscribe to health status changes
            var healthSub = Observable
                .FromEventPattern<ConnectionHealthStatus>(
                    h => connectionService.HealthStatusChanged += h,
                    h => connectionService.HealthStatusChanged -= h)
                .Throttle(TimeSpan.FromMilliseconds(100))
                .Subscribe(args => Dispatcher.UIThread.Post(() => UpdateHealthStatus(args.EventArgs)));

            // Throttle emits a health status only after 100 ms pass with no newer one, so Degraded
            // then Impaired 50 ms apart yields just Impaired. Throttle emits on a timer thread,
            // which is why the update is posted to the UI thread.
            _subscriptions.Add(healthSub);

            // Subscribe to connection state changes
            var stateSub = Observable
                .FromEventPattern<ConnectionStateChangedEventArgs>(
                    h => connectionService.ConnectionStateChanged += h,
                    h => connectionService.ConnectionStateChanged -= h)
                .Subscribe(args => Dispatcher.UIThread.Post(() => UpdateConnectionState(args.EventArgs)));

            // State changes are not throttled, so each one triggers its own summary and tooltip
            // refresh.
            _subscriptions.Add(stateSub);

            // Subscribe to reconnecting events
            var reconnectingSub = Observable
                .FromEventPattern<ConnectionReconnectingEventArgs>(
                    h => connectionService.ConnectionReconnecting += h,
                    h => connectionService.ConnectionReconnecting -= h)
                .Subscribe(args => Dispatcher.UIThread.Post(() => UpdateReconnecting(args.EventArgs)));

            _subscriptions.Add(reconnectingSub);

            // Subscribe to restored events
            var restoredSub = Observable
                .FromEventPattern<ConnectionRestoredEventArgs>(
                    h => connectionService.ConnectionRestored += h,
                    h => connectionService.ConnectionRestored -= h)
                .Subscribe(args => Dispatcher.UIThread.Post(() => UpdateConnectionRestored(args.EventArgs)));

            // The initial UpdateHealthStatus call that follows runs directly on the constructing
            // thread rather than through Post, after all four subscriptions are registered.
            _subscriptions.Add(restoredSub);

            // Initial state
            UpdateHealthStatus(connectionService.HealthStatus);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Update health status display
    /// </summary>
    private void UpdateHealthStatus(ConnectionHealthStatus status)
    {
        HealthStatus = status;
        // The summary is refreshed before the switch because every Generate*Tooltip method formats
        // it.
        StatusSummary = ConnectionIntegrationService.Instance.GetStatusSummary();

        // Only Healthy and Offline clear IsReconnecting. Degraded, Impaired and Critical leave the
        // flag and ReconnectingText as reconnect events last set them, and any unlisted enum value
        // gets the Offline display.
        switch (status)
        {
            case ConnectionHealthStatus.Healthy:
                StatusText = "Connected";
                StatusColor = new SolidColorBrush(Color.Parse("#4CAF50"));
                TooltipText = GenerateHealthyTooltip();
                IsReconnecting = false;
                break;

            case ConnectionHealthStatus.Degraded:
                StatusText = "Degraded";
                StatusColor = new SolidColorBrush(Color.Parse("#FFC107"));  // Amber
                TooltipText = GenerateDegradedTooltip();
                break;

            case ConnectionHealthStatus.Impaired:
                StatusText = "Impaired";
                StatusColor = new SolidColorBrush(Color.Parse("#FF9800"));  // Orange
                TooltipText = GenerateImpairedTooltip();
                break;

            case ConnectionHealthStatus.Critical:
                StatusText = "Critical";
                StatusColor = new SolidColorBrush(Color.Parse("#F44336"));  // Red
                TooltipText = GenerateCriticalTooltip();
                break;

            case ConnectionHealthStatus.Offline:
            default:
                StatusText = "Disconnected";
                StatusColor = Brushes.Gray;
                TooltipText = "Connection monitoring inactive";
                IsReconnecting = false;
                break;
        }
    }

    /// <summary>
    /// Update on connection state change
    /// </summary>
    private void UpdateConnectionState(ConnectionStateChangedEventArgs args)
    {
        // HealthStatus is not changed here; the summary and tooltip are rebuilt for the status
        // last set by UpdateHealthStatus.
        StatusSummary = ConnectionIntegrationService.Instance.GetStatusSummary();

        // Refresh tooltip based on new state
        switch (HealthStatus)
        {
            case ConnectionHealthStatus.Healthy:
                TooltipText = GenerateHealthyTooltip();
                break;
            case ConnectionHealthStatus.Degraded:
                TooltipText = GenerateDegradedTooltip();
                break;
            case ConnectionHealthStatus.Impaired:
                TooltipText = GenerateImpairedTooltip();
                break;
            case ConnectionHealthStatus.Critical:
                TooltipText = GenerateCriticalTooltip();
                break;
        }
    }

    /// <summary>
    /// Update on reconnecting event
    /// </summary>
    private void UpdateReconnecting(ConnectionReconnectingEventArgs args)
    {
        IsReconnecting = true;
        // For attempt 2 of 5 on a connection named Db, this reads "Reconnecting to Db... (2/5)".
        ReconnectingText = $"Reconnecting to {args.ConnectionName}... ({args.CurrentAttempt}/{args.MaxAttempts})";
    }

    /// <summary>
    /// Update on connection restored
    /// </summary>
    private void UpdateConnectionRestored(ConnectionRestoredEventArgs args)
    {
        IsReconnecting = false;
        ReconnectingText = string.Empty;

        // Show brief "restored" message
        ReconnectingText = $"Connection to {args.ConnectionName} restored!";

        // Clear after 3 seconds
        Task.Delay(3000).ContinueWith(_ =>
        {
            // The Task.Delay continuation runs off the UI thread, so the clearing step is posted
            // back to it.
            Dispatcher.UIThread.Post(() =>
            {
                // Text is cleared only if it still contains "restored", so a reconnecting message
                // that arrived during the 3 seconds is kept.
                if (ReconnectingText.Contains("restored"))
                {
                    ReconnectingText = string.Empty;
                }
            });
        });
    }

    /// <summary>
    /// Generate tooltip for healthy state
    /// </summary>
    private string GenerateHealthyTooltip()
    {
        // Each tooltip builder falls back to a fixed one-line message when no summary is
        // available.
        if (StatusSummary == null)
            return "All systems operational";

        var connected = StatusSummary.ConnectedCount;
        var total = StatusSummary.TotalConnections;
        var uptime = StatusSummary.Uptime;

        return $"✅ All systems operational\n" +
               $"Connected: {connected}/{total}\n" +
               $"Uptime: {FormatUptime(uptime)}";
    }

    /// <summary>
    /// Generate tooltip for degraded state
    /// </summary>
    private string GenerateDegradedTooltip()
    {
        if (StatusSummary == null)
            return "Some services degraded";

        // Lists only non-essential connections that are not Connected. Essential ones are left out
        // here, unlike in the impaired tooltip.
        var disconnectedNames = StatusSummary.Connections.Values
            .Where(c => c.State != BriveTra.Core.Enums.EnConnectionState.Connected && !c.IsEssential)
            .Select(c => c.ConnectionName)
            .ToList();

        // If no names match, string.Join returns an empty string and the tooltip ends right after
        // the heading line.
        return $"⚠️ Some services degraded\n" +
               $"Connected: {StatusSummary.ConnectedCount}/{StatusSummary.TotalConnections}\n" +
               $"Non-essential disconnected:\n" +
               string.Join("\n", disconnectedNames.Select(n => $"  • {n}"));
    }

    /// <summary>
    /// Generate tooltip for impaired state
    /// </summary>
    private string GenerateImpairedTooltip()
    {
        if (StatusSummary == null)
            return "Critical services impaired";

        // Includes every connection not in the Connected state, whether essential or not.
        var disconnectedNames = StatusSummary.Connections.Values
            .Where(c => c.State != BriveTra.Core.Enums.EnConnectionState.Connected)
            .Select(c => c.ConnectionName)
            .ToList();

        return $"🔴 Critical services impaired\n" +
               $"Connected: {StatusSummary.ConnectedCount}/{StatusSummary.TotalConnections}\n" +
               $"Essential: {StatusSummary.EssentialConnectedCount}/{StatusSummary.EssentialTotalCount}\n" +
               $"Disconnected:\n" +
               string.Join("\n", disconnectedNames.Select(n => $"  • {n}"));
    }

    /// <summary>
    /// Generate tooltip for critical state
    /// </summary>
    private string GenerateCriticalTooltip()
    {
        if (StatusSummary == null)
            return "Connection critical failure";

        // Reports essential counts before total counts, the reverse of the impaired tooltip.
        return $"🚨 Connection critical failure\n" +
               $"Essential connected: {StatusSummary.EssentialConnectedCount}/{StatusSummary.EssentialTotalCount}\n" +
               $"Total connected: {StatusSummary.ConnectedCount}/{StatusSummary.TotalConnections}\n" +
               $"Automatic reconnection in progress...";
    }

    /// <summary>
    /// Format uptime as d h m or h m s or m s or s
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        // (int) truncates TotalDays and seconds are dropped, so 1 day 2 h 3 m 4 s gives "1d 2h
        // 3m".
        if (uptime.TotalDays >= 1)
            return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
        // Hours is the 0–23 component, which is enough because a day or more returned above; 3725
        // s gives "1h 2m 5s".
        if (uptime.TotalHours >= 1)
            return $"{uptime.Hours}h {uptime.Minutes}m {uptime.Seconds}s";
        // 90 s has TotalMinutes 1.5 and gives "1m 30s", while 45 s falls through and gives "45s".
        if (uptime.TotalMinutes >= 1)
            return $"{uptime.Minutes}m {uptime.Seconds}s";
        return $"{uptime.Seconds}s";
    }

    /// <summary>
    /// Manually refresh status from connection manager
    /// </summary>
    public void Refresh()
    {
        // Re-reads the service's health status and rebuilds all display properties on the caller's
        // thread.
        UpdateHealthStatus(ConnectionIntegrationService.Instance.HealthStatus);
    }

    /// <summary>
    /// Trigger manual reconnection of all connections
    /// </summary>
    public async Task ReconnectAllAsync()
    {
        // The flag and message are set before the awaited call so the view shows progress while it
        // runs.
        IsReconnecting = true;
        ReconnectingText = "Reconnecting all connections...";

        try
        {
            await ConnectionIntegrationService.Instance.ReconnectAllAsync();
        }
        finally
        {
            // The finally block runs even if ReconnectAllAsync throws. The flag is cleared after
            // the 1 second pause, and any exception reaches the caller only after that.
            await Task.Delay(1000); // Brief delay to show status
            IsReconnecting = false;
            ReconnectingText = string.Empty;
        }
    }

    /// <summary>
    /// Dispose subscriptions when ViewModel is disposed
    /// </summary>
    public void Dispose()
    {
        // Disposing each subscription removes its handler from the service, and clearing the list
        // makes a second call do nothing.
        foreach (var sub in _subscriptions)
        {
            sub.Dispose();
        }
        _subscriptions.Clear();
    }
}
