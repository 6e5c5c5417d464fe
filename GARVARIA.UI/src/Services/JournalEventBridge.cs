/*
 * Subscribes to login, logout and token events from the authentication service, to the connection
 * service's state, health and reconnect events, and to process-wide unhandled and unobserved task
 * exceptions, turning each into a Journal entry. Init does the wiring once per process. Every
 * handler catches its own exceptions, so a failure while journaling cannot reach the code that
 * raised the event.
 */
using System;
using System.Threading.Tasks;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

/// <summary>
/// Bridges core system events into the global <see cref="Journal"/> so the
/// shell's Journal panel can mirror users and technicians alike.
/// </summary>
public static class JournalEventBridge
{
    /// <summary>
    /// Lock object guarding the check-and-set of _initialized, so concurrent Init calls cannot both
    /// pass the check.
    /// </summary>
    private static readonly object _gate = new();
    private static bool _initialized;

    public static void Init()
    {
        // Only the check-and-set is locked. A concurrent second caller returns at once and may do
        // so before the first caller has finished wiring.
        lock (_gate)
        {
            if (_initialized) return;
            _initialized = true;
        }

        // The flag is already set here, so if a Wire method throws, later Init calls will not
        // retry. The startup entry below is written only if all three Wire methods complete.
        try
        {
            WireAuthentication();
            WireConnection();
            WireUnhandledExceptions();

            Journal.Add(JournalSource.UI, "Journal event bridge initialised");
        }
        catch (Exception)
        {
            // The bridge must never break the app at startup.
        }
    }

    // ==================== Authentication ====================

    private static void WireAuthentication()
    {
        var auth = AuthenticationService.Instance;

        auth.OnLoginSucceeded += response =>
        {
            try
            {
                // Falls back from UserName to FullName to the literal "user", covering a null
                // response, a null Client or null names.
                var user = response?.Client?.UserName
                           ?? response?.Client?.FullName
                           ?? "user";
                var server = AuthenticationService.Instance.SelectedServer ?? "default";
                Journal.Add(JournalSource.UI, $"Login successful: {user} (server: {server})");
            }
            catch (Exception) { }
        };

        auth.OnLoginFailed += reason =>
        {
            try
            {
                // Reduces the raw reason to a short category before logging, for example "Account
                // LOCKED" becomes "account is locked".
                var classified = ClassifyLoginFailure(reason);
                Journal.Add(JournalSource.Error, $"Login failed: {classified}");
            }
            catch (Exception) { }
        };

        auth.OnLogout += () =>
        {
            try
            {
                var user = AuthenticationService.Instance.UserName ?? "user";
                Journal.Add(JournalSource.UI, $"Logout: {user}");
            }
            catch (Exception) { }
        };

        auth.OnTokenRefreshed += _ =>
        {
            try { Journal.Add(JournalSource.Core, "Authentication token refreshed"); }
            catch (Exception) { }
        };
    }

    /// <summary>
    /// Runs case-insensitive substring checks in a fixed order, and the first match wins. "Invalid
    /// password" contains "invalid" and "password", so it maps to "incorrect username or password".
    /// "Connection refused" falls through to the network rule and returns "network error –
    /// Connection refused", keeping the original casing.
    /// </summary>
    private static string ClassifyLoginFailure(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return "unknown error";

        var lower = reason.ToLowerInvariant();
        if (lower.Contains("invalid") && (lower.Contains("user") || lower.Contains("password")))
            return "incorrect username or password";
        if (lower.Contains("unauthorized") || lower.Contains("401"))
            return "incorrect username or password";
        if (lower.Contains("locked")) return "account is locked";
        if (lower.Contains("disabled") || lower.Contains("inactive")) return "account is disabled";
        if (lower.Contains("timeout") || lower.Contains("timed out")) return "server timeout";
        if (lower.Contains("network") || lower.Contains("unreachable") || lower.Contains("refused"))
            return "network error – " + reason;

        // Null and whitespace were rejected at the top, so the suppression holds. Unmatched
        // reasons are returned unchanged.
        return reason!;
    }

    // ==================== Connection ====================

    private static void WireConnection()
    {
        var conn = ConnectionIntegrationService.Instance;

        conn.ConnectionStateChanged += (_, args) =>
        {
            try
            {
                // For example, this produces "Main: Connected → Disconnected", and a non-blank
                // reason adds " (timeout)".
                var message = $"{args.ConnectionName}: {args.PreviousState} → {args.NewState}";
                if (!string.IsNullOrWhiteSpace(args.Reason))
                    message += " (" + args.Reason + ")";
                Journal.Add(JournalSource.Core, message);
            }
            catch (Exception) { }
        };

        conn.HealthStatusChanged += (_, status) =>
        {
            try
            {
                Journal.Add(JournalSource.Core, $"Connection health: {status}");
            }
            catch (Exception) { }
        };

        conn.ConnectionReconnecting += (_, args) =>
        {
            try
            {
                Journal.Add(JournalSource.Core,
                    $"Reconnecting to {args.ConnectionName} (attempt {args.CurrentAttempt}/{args.MaxAttempts})");
            }
            catch (Exception) { }
        };

        conn.ConnectionRestored += (_, args) =>
        {
            try
            {
                Journal.Add(JournalSource.Core,
                    $"Connection restored: {args.ConnectionName} (after {args.ReconnectAttemptsNeeded} attempt(s))");
            }
            catch (Exception) { }
        };

        conn.ConnectionFailed += (_, args) =>
        {
            try
            {
                var msg = $"Connection failed: {args.ConnectionName} after {args.AttemptsMade} attempt(s)";
                // LastError is optional, so the message ends after the attempt count when it is
                // null.
                if (args.LastError != null)
                    msg += " – " + args.LastError.Message;
                Journal.Add(JournalSource.Error, msg);
            }
            catch (Exception) { }
        };
    }

    // ==================== Unhandled Exceptions ====================

    private static void WireUnhandledExceptions()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                // ExceptionObject is typed object. Values that are not an Exception are ignored
                // and produce no entry.
                if (e.ExceptionObject is Exception ex)
                    Journal.Add(JournalSource.Error,
                        "Unhandled exception: " + ex.GetType().Name + " – " + ex.Message);
            }
            catch { }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try
            {
                Journal.Add(JournalSource.Error,
                    "Unobserved task exception: " + e.Exception.GetBaseException().Message);
                // Marks the exception as observed so the runtime treats it as handled. This call
                // is only reached if Journal.Add did not throw.
                e.SetObserved();
            }
            catch { }
        };
    }
}
