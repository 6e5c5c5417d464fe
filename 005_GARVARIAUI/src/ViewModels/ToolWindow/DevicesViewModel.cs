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
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels.ToolWindow;

public partial class DevicesViewModel : ObservableObject
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasOtherSessions;
    [ObservableProperty] private DeviceSessionDto? _currentDevice;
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

    public ObservableCollection<DeviceSessionDto> Sessions { get; } = new();
    public ObservableCollection<DeviceSessionDto> OtherSessions { get; } = new();

    /// <summary>
    /// Fetches the active sessions and splits them into the current device and the others. Errors
    /// end in ErrorMessage rather than an exception, and IsLoading is always reset in finally.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true; ErrorMessage = "";
        try
        {
            using var http = new HttpClient();
            http.BaseAddress = new Uri(Constants.AccountBaseUri);
            http.Timeout = TimeSpan.FromSeconds(15);
            var response = await http.GetAsync("devices/active");
            // On a non-success status the existing lists are left as they were, since the clear
            // happens only after a successful response.
            if (!response.IsSuccessStatusCode)
            {
                ErrorMessage = $"Failed to load sessions. ({(int)response.StatusCode})";
                return;
            }

            var sessions = await response.Content.ReadFromJsonAsync<DeviceSessionDto[]>();
            // Both lists are rebuilt from scratch on each load; a null JSON body leaves them
            // empty.
            Sessions.Clear(); OtherSessions.Clear();

            if (sessions != null)
                foreach (var session in sessions)
                {
                    Sessions.Add(session);
                    // If several sessions claim to be current, the last one seen wins.
                    // CurrentDevice is never reset here, so a reload without any current session
                    // keeps the previous one.
                    if (session.IsCurrentDevice) CurrentDevice = session; else OtherSessions.Add(session);
                }

            HasOtherSessions = OtherSessions.Count > 0;

            // Calculate session duration
            if (CurrentDevice != null && DateTime.TryParse(CurrentDevice.LastLoginTime, out var loginTime))
            {
                var duration = DateTime.Now - loginTime;
                // Example: 2 days 5 hours 30 minutes gives "2d 5h"; 3 hours 7 minutes gives "3h
                // 7m"; under one minute gives "Just now".
                SessionDuration = duration.TotalMinutes < 1 ? "Just now"
                    : duration.TotalHours < 1 ? $"{(int)duration.TotalMinutes}m"
                    : duration.TotalDays < 1 ? $"{(int)duration.TotalHours}h {(int)(duration.TotalMinutes % 60)}m"
                    : $"{(int)duration.TotalDays}d {(int)(duration.TotalHours % 24)}h";
            }

            // The status strings depend only on the session-wide IsSubmitted value, where 1 means
            // active and anything else is shown as pending.
            if (CurrentDevice != null)
            {
                CurrentDeviceIsSubmitted = UserSession.IsSubmitted;
                CurrentDeviceStatus = UserSession.IsSubmitted == 1 ? "✅ Active" : "⏳ Pending (not logged in)";
                CurrentDeviceStatusColor = UserSession.IsSubmitted == 1 ? "#16A34A" : "#D97706";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Network error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates locally first and returns false with a message without any network call;
    /// NewPassword must be at least 6 characters and equal ConfirmPassword.
    /// </summary>
    public async Task<bool> ChangePasswordAsync()
    {
        ChangePasswordError = "";
        if (string.IsNullOrWhiteSpace(OldPassword)) { ChangePasswordError = "Enter current password"; return false; }
        if (string.IsNullOrWhiteSpace(NewPassword)) { ChangePasswordError = "Enter new password"; return false; }
        if (NewPassword.Length < 6) { ChangePasswordError = "Min 6 characters"; return false; }
        if (NewPassword != ConfirmPassword) { ChangePasswordError = "Passwords don't match"; return false; }

        IsSubmittingPassword = true;
        try
        {
            using var http = new HttpClient();
            http.BaseAddress = new Uri(Constants.AccountBaseUri);
            http.Timeout = TimeSpan.FromSeconds(15);
            var response = await http.PostAsJsonAsync("password/change", new
            {
                userCode = UserSession.UserCode, oldPassword = OldPassword, newPassword = NewPassword
            });
            // The body is read before checking the status so that a failure message from the
            // server can be shown.
            var body = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();

            if (response.IsSuccessStatusCode && body != null)
            {
                UserSession.Password = NewPassword;
                // Tokens absent from the response keep their previous values instead of being
                // cleared.
                UserSession.AccessToken = body.GetValueOrDefault("accessToken") ?? UserSession.AccessToken;
                UserSession.RefreshToken = body.GetValueOrDefault("refreshToken") ?? UserSession.RefreshToken;
                ShowChangePassword = false;
                return true;
            }

            ChangePasswordError = body?.GetValueOrDefault("message") ?? "Failed to change password";
            return false;
        }
        catch (Exception ex) { ChangePasswordError = $"Error: {ex.Message}"; return false; }
        finally { IsSubmittingPassword = false; }
    }

    /// <summary>
    /// Reuses the password change endpoint with the stored password as both old and new value; on
    /// success the session list is reloaded to reflect the result.
    /// </summary>
    public async Task<bool> TerminateOtherSessionsAsync()
    {
        IsSubmittingPassword = true;
        try
        {
            using var http = new HttpClient();
            http.BaseAddress = new Uri(Constants.AccountBaseUri);
            http.Timeout = TimeSpan.FromSeconds(15);
            var response = await http.PostAsJsonAsync("password/change", new
            {
                userCode = UserSession.UserCode,
                oldPassword = UserSession.Password,
                newPassword = UserSession.Password
            });

            if (response.IsSuccessStatusCode)
            {
                await LoadAsync();
                return true;
            }
            // Opens the password form on failure because that is where ChangePasswordError is
            // displayed.
            ChangePasswordError = "Failed to terminate sessions";
            ShowChangePassword = true;
            return false;
        }
        catch (Exception ex) { ChangePasswordError = $"Error: {ex.Message}"; ShowChangePassword = true; return false; }
        finally { IsSubmittingPassword = false; }
    }
}
