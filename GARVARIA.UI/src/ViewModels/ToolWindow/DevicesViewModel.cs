/*
 * Keeps the state of a device-sessions screen for a signed-in client. It pulls the active session
 * list from the device-session service, splits it into the current device and the others, and
 * derives a login age and a status line for the current one. Password change and session
 * termination go through the shared client instance and the same service. Each reports failure
 * through a bound error string instead of throwing. The toolkit generates observable properties
 * from the fields, so a view binds to them by their capitalised names. Both terminate methods call
 * LoadAsync again after success, so the lists match the server.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GARVARIA.Domain.DTOs;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels.ToolWindow;

public partial class DevicesViewModel : ObservableObject
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasOtherSessions;
    [ObservableProperty] private DeviceSessionDto? _currentDevice;
    /// <summary>
    /// LoadAsync keeps this at 1 or 0 and reads it back to pick the status text and colour. The
    /// starting values match the 1 case.
    /// </summary>
    [ObservableProperty] private int _currentDeviceIsSubmitted = 1;
    [ObservableProperty] private string _currentDeviceStatus = "✅ Active";
    [ObservableProperty] private string _currentDeviceStatusColor = "#16A34A";

    // Password change
    [ObservableProperty] private bool _showChangePassword;
    [ObservableProperty] private bool _isSubmittingPassword;
    [ObservableProperty] private string _changePasswordError = "";
    [ObservableProperty] private string _oldPassword = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string _sessionDuration = "";

    /// <summary>
    /// Sessions receives every returned session, the current one included. OtherSessions receives
    /// only those not flagged as the current device.
    /// </summary>
    public ObservableCollection<DeviceSessionDto> Sessions { get; } = new();
    public ObservableCollection<DeviceSessionDto> OtherSessions { get; } = new();

    public async Task LoadAsync()
    {
        // The early return and any exception both pass through the finally block, so IsLoading is
        // cleared on every path.
        IsLoading = true; ErrorMessage = "";
        try
        {
            // The session list of this client from the server, the current device marked.
            if (BriveTraClientService.Instance.Client is not { IsAuthenticated: true })
            {
                ErrorMessage = "Failed to load sessions. (not logged in)";
                return;
            }
            var sessions = await DeviceSessionService.Instance.GetActiveSessionsAsync();
            // Both lists are rebuilt from scratch on each load.
            Sessions.Clear(); OtherSessions.Clear();

            // A null result leaves both lists empty. CurrentDevice is only assigned inside this
            // loop, so it keeps its earlier value when no returned session is flagged current.
            if (sessions != null)
                foreach (var session in sessions)
                {
                    Sessions.Add(session);
                    // If more than one session were flagged current, the last of them would end up
                    // in CurrentDevice and none in OtherSessions.
                    if (session.IsCurrentDevice) CurrentDevice = session; else OtherSessions.Add(session);
                }

            HasOtherSessions = OtherSessions.Count > 0;

            // Calculate session duration
            if (CurrentDevice != null && CurrentDevice.LoginTime != default)
            {
                var duration = DateTime.UtcNow - CurrentDevice.LoginTime.ToUniversalTime();
                // The thresholds pick one format: 40 seconds gives "Just now", 90 minutes gives
                // "1h 30m", and 26 hours gives "1d 2h". The int casts truncate rather than round.
                SessionDuration = duration.TotalMinutes < 1 ? "Just now"
                    : duration.TotalHours < 1 ? $"{(int)duration.TotalMinutes}m"
                    : duration.TotalDays < 1 ? $"{(int)duration.TotalHours}h {(int)(duration.TotalMinutes % 60)}m"
                    : $"{(int)duration.TotalDays}d {(int)(duration.TotalHours % 24)}h";
            }

            // The status strings depend only on whether the session is signed in, where 1 means
            // active and anything else is shown as pending.
            if (CurrentDevice != null)
            {
                CurrentDeviceIsSubmitted = BriveTraClientService.Instance.Client?.IsAuthenticated == true ? 1 : 0;
                CurrentDeviceStatus = CurrentDeviceIsSubmitted == 1 ? "✅ Active" : "⏳ Pending (not logged in)";
                CurrentDeviceStatusColor = CurrentDeviceIsSubmitted == 1 ? "#16A34A" : "#D97706";
            }
        }
        catch (Exception ex)
        {
            // Every exception, not only network failures, is reported with this prefix.
            ErrorMessage = $"Network error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task<bool> ChangePasswordAsync()
    {
        ChangePasswordError = "";
        // The checks run in this order and stop at the first failure, so only one message shows. A
        // whitespace-only entry counts as empty.
        if (string.IsNullOrWhiteSpace(OldPassword)) { ChangePasswordError = "Enter current password"; return false; }
        if (string.IsNullOrWhiteSpace(NewPassword)) { ChangePasswordError = "Enter new password"; return false; }
        // "abcde" fails here and "abcdef" passes. The current password has no length rule.
        if (NewPassword.Length < 6) { ChangePasswordError = "Min 6 characters"; return false; }
        if (NewPassword != ConfirmPassword) { ChangePasswordError = "Passwords don't match"; return false; }

        IsSubmittingPassword = true;
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) { ChangePasswordError = "Not logged in"; return false; }

            // A refusal comes back as an exception carrying the server's message.
            if (await client.Account.ChangePasswordAsync(OldPassword, NewPassword))
            {
                ShowChangePassword = false;
                // The chained assignment empties all three fields only on success. On failure they
                // keep what was typed.
                OldPassword = NewPassword = ConfirmPassword = "";
                return true;
            }

            ChangePasswordError = "Failed to change password";
            return false;
        }
        catch (Exception ex) { ChangePasswordError = $"Error: {ex.Message}"; return false; }
        finally { IsSubmittingPassword = false; }
    }

    /// <summary>
    /// Disconnects every session of this client but the current one; on success the session list
    /// is reloaded to reflect the result.
    /// </summary>
    public async Task<bool> TerminateOtherSessionsAsync()
    {
        // This shares the password busy flag, which the view uses to disable the terminate and
        // save buttons during the call.
        IsSubmittingPassword = true;
        try
        {
            if (await DeviceSessionService.Instance.TerminateAllOtherSessionsAsync())
            {
                await LoadAsync();
                return true;
            }
            // Failures go to ChangePasswordError, and the password form is opened because that
            // form is where this error is displayed.
            ChangePasswordError = "Failed to terminate sessions";
            ShowChangePassword = true;
            return false;
        }
        catch (Exception ex) { ChangePasswordError = $"Error: {ex.Message}"; ShowChangePassword = true; return false; }
        finally { IsSubmittingPassword = false; }
    }

    /// <summary>
    /// Disconnects one session of this client (a terminate button of the other sessions' list).
    /// </summary>
    public async Task<bool> TerminateSessionAsync(string sessionId)
    {
        try
        {
            // Sets no busy flag and reports through ErrorMessage rather than the password error.
            // The list is reloaded only on success.
            if (!await DeviceSessionService.Instance.TerminateSessionAsync(sessionId))
            {
                ErrorMessage = "Failed to terminate the session.";
                return false;
            }
            await LoadAsync();
            return true;
        }
        catch (Exception ex) { ErrorMessage = $"Error: {ex.Message}"; return false; }
    }
}
