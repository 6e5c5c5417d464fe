/*
 * Wraps the password endpoints of the REST client and adds local password checks that make no
 * network call. ChangePasswordAsync and ResetPasswordAsync validate their arguments, post a
 * request and turn the reply's Success flag into a bool. The change request takes the client id
 * from SessionContextManager, so a session context must be set before it is called. Both async
 * methods return false when the reply is missing or not successful, and they log and rethrow any
 * exception, so callers must handle both outcomes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Profile;

/// <summary>
/// Service for password management (Change and Reset)
/// HEDGING COMPLIANT: Direct API calls with SessionContextManager injection
/// THREAD SAFETY: API methods are fully async with cancellation support
/// </summary>
public sealed class PasswordService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;

    public PasswordService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LogManager.Instance.GetLogger("PasswordService");
    }

    /// <summary>
    /// Change password for current user (requires current password)
    /// HEDGING COMPLIANT: User ID is retrieved from SessionContextManager
    /// THREAD SAFETY: Fully async - suitable for UI button handlers
    /// </summary>
    public async Task<bool> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(currentPassword))
        {
            throw new ArgumentException("Current password cannot be empty", nameof(currentPassword));
        }

        if (string.IsNullOrWhiteSpace(newPassword))
        {
            throw new ArgumentException("New password cannot be empty", nameof(newPassword));
        }

        // This uses the same six-character minimum as ValidatePassword, so a password the UI
        // helper accepts also passes here.
        if (newPassword.Length < 6)
        {
            throw new ArgumentException("New password must be at least 6 characters long");
        }

        _logger.Info("Attempting to change password");

        try
        {
            // The id is read when the request is built, so the change applies to whichever client
            // the session holds at that moment.
            var userId = SessionContextManager.Instance.ClientId;

            // ConfirmPassword is filled from newPassword, so the request always carries a matching
            // confirmation. Any comparison of two user entries must happen before this call.
            var request = new Core.Models.Account.Profile.ChangePasswordRequest
            {
                ClientId = userId,
                OldPassword = currentPassword,
                NewPassword = newPassword,
                ConfirmPassword = newPassword
            };

            var response = await _apiClient.PostAsync<object, PasswordChangeResponse>(
                "/api/Clients/ChangePassword", request, cancellationToken);

            // A null response also fails this test, so a missing reply and Success = false both
            // lead to returning false.
            if (response?.Success == true)
            {
                _logger.Info("Password changed successfully");
                return true;
            }

            _logger.Warning("Password change failed: " + response?.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("Password change failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Reset password (sends reset link to email)
    /// THREAD SAFETY: Fully async - suitable for UI button handlers
    /// </summary>
    public async Task<bool> ResetPasswordAsync(
        string username,
        string email,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new ArgumentException("Username cannot be empty", nameof(username));
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("Email cannot be empty", nameof(email));
        }

        _logger.Info($"Attempting to reset password for user: {username}");

        try
        {
            // Unlike the change request, no session id is read here; only the username and email
            // are sent.
            var requestData = new
            {
                Username = username,
                Email = email
            };

            var response = await _apiClient.PostAsync<object, PasswordResetResponse>(
                "/api/Clients/ResetPassword", requestData, cancellationToken);

            if (response?.Success == true)
            {
                _logger.Info($"Password reset initiated for user: {username}");
                return true;
            }

            _logger.Warning("Password reset failed: " + response?.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error($"Password reset failed for user: {username}", ex);
            throw;
        }
    }

    /// <summary>
    /// Validate password strength (synchronous - UI helper)
    /// </summary>
    public bool ValidatePassword(string password)
    {
        // Whitespace-only input counts as empty, so six spaces fail even though they reach the
        // length minimum.
        if (string.IsNullOrWhiteSpace(password))
            return false;

        if (password.Length < 6)
            return false;

        return true;
    }

    /// <summary>
    /// Returns true once the password passes the empty check and the six-character check. After
    /// that, message either holds an advisory warning or stays empty.
    /// </summary>
    public bool ValidatePasswordStrength(string password, out string message)
    {
        message = string.Empty;

        if (string.IsNullOrWhiteSpace(password))
        {
            message = "Password cannot be empty";
            return false;
        }

        if (password.Length < 6)
        {
            message = "Password must be at least 6 characters long";
            return false;
        }

        if (password.Length < 8)
        {
            message = "Password is weak. Consider using at least 8 characters";
        }

        bool hasUpper = password.Any(char.IsUpper);
        bool hasLower = password.Any(char.IsLower);
        bool hasDigit = password.Any(char.IsDigit);

        // This overwrites the length warning, so only the last note that applies survives.
        // "abcdefg" returns true with this warning rather than the eight-character one, and
        // "Abcdefg1" returns true with an empty message.
        if (!hasUpper || !hasLower || !hasDigit)
        {
            message = "Password is weak. Consider using uppercase, lowercase, and numbers";
        }

        return true;
    }
}

/// <summary>
/// Response model for password change
/// </summary>
public sealed class PasswordChangeResponse
{
    /// <summary>
    /// Only Success decides what ChangePasswordAsync returns; Message appears only in the warning
    /// log.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// Response model for password reset
/// </summary>
public sealed class PasswordResetResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string ResetToken { get; set; }
}
