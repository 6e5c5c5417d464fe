using System;
using System.Collections.Concurrent;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Profile;

using Client = BriveTra.Core.Models.Account.Profile.Client;

/// <summary>
/// Hedging-compliant profile manager
/// Manages account data WITHOUT instrument selection state
/// THREAD SAFETY: Thread-safe singleton with dictionary-based profile storage
/// </summary>
public sealed class ProfileManager
{
    /// <summary>
    /// Lazy gives one instance created on first access with thread-safe initialisation.
    /// </summary>
    private static readonly Lazy<ProfileManager> _instance =
        new(static () => new ProfileManager());

    private readonly FileLogger _logger;
    /// <summary>
    /// Keyed by client id; holds every profile set or updated, not only the current one.
    /// </summary>
    private readonly ConcurrentDictionary<ClientId, Client> _profiles;
    private readonly object _lockObject = new();

    private AccountId? _currentAccountId;
    private Client _currentProfile;

    private ProfileManager()
    {
        _profiles = new ConcurrentDictionary<ClientId, Client>();
        _logger = LogManager.Instance.GetLogger("ProfileManager");
        _logger.Info("ProfileManager initialized");
    }

    /// <summary>
    /// Get singleton instance (thread-safe, lazy initialization)
    /// </summary>
    public static ProfileManager Instance => _instance.Value;
    // ==================== PROFILE MANAGEMENT ====================

    /// <summary>
    /// Set current profile
    /// </summary>
    public void SetCurrentProfile(Client profile)
    {
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));

        // The lock keeps the current profile, the dictionary and the session context changing
        // together.
        lock (_lockObject)
        {
            _currentProfile = profile;

            // Store in dictionary by UserId
            var userId = profile.Id;
            _profiles[userId] = profile;

            // Inject session context into SessionContextManager (hedging compliant)
            var currentAccountId = _currentAccountId ?? SessionContextManager.Instance.AccountId;
            SessionContextManager.Instance.SetContext(userId, currentAccountId);

            _logger.Info($"Current profile set for UserId: {userId}, Username: {profile.FullName}");
        }
    }

    /// <summary>
    /// Set current account ID
    /// </summary>
    public void SetCurrentAccountId(AccountId accountId)
    {
        lock (_lockObject)
        {
            _currentAccountId = accountId;

            // Update session context with both UserId and AccountId
            if (_currentProfile != null)
            {
                var userId = _currentProfile.Id;

                // Update hedging-compliant session context
                SessionContextManager.Instance.SetContext(userId, accountId);
            }

            _logger.Info($"Current account set: AccountId={accountId}");
        }
    }

    /// <summary>
    /// Get current profile
    /// </summary>
    public Client GetCurrentProfile()
    {
        lock (_lockObject)
        {
            return _currentProfile;
        }
    }

    /// <summary>
    /// Get current account ID
    /// </summary>
    public AccountId? GetCurrentAccountId()
    {
        // Fetch from SessionContextManager (hedging compliant)
        var accountId = SessionContextManager.Instance.AccountId;

        return accountId;
    }

    /// <summary>
    /// Get profile by user ID
    /// </summary>
    public Client GetProfile(ClientId userId)
    {
        // Returns null for an unknown id; read without the lock because the dictionary is
        // concurrent.
        _profiles.TryGetValue(userId, out var profile);
        return profile;
    }

    /// <summary>
    /// Update existing profile
    /// </summary>
    public void UpdateProfile(Client profile)
    {
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));

        lock (_lockObject)
        {
            var userId = profile.Id;
            _profiles[userId] = profile;

            // Update current profile if it matches
            if (_currentProfile?.Id == profile.Id)
            {
                _currentProfile = profile;
            }

            _logger.Info($"Profile updated for UserId: {userId}");
        }
    }

    /// <summary>
    /// Clear current profile (after logout)
    /// </summary>
    public void ClearCurrentProfile()
    {
        lock (_lockObject)
        {
            _currentProfile = null;
            _currentAccountId = null;

            // Clear hedging-compliant session context
            SessionContextManager.Instance.ClearContext();

            _logger.Info("Current profile cleared");
        }
    }

    /// <summary>
    /// Clear all cached profiles
    /// </summary>
    public void ClearAllProfiles()
    {
        lock (_lockObject)
        {
            _currentProfile = null;
            _currentAccountId = null;
            _profiles.Clear();

            // Clear hedging-compliant session context
            SessionContextManager.Instance.ClearContext();

            _logger.Info("All profiles cleared");
        }
    }

    /// <summary>
    /// Check if current profile exists
    /// </summary>
    public bool HasCurrentProfile()
    {
        lock (_lockObject)
        {
            return _currentProfile != null;
        }
    }

    /// <summary>
    /// Get current user ID
    /// Uses SessionContextManager (hedging compliant)
    /// </summary>
    public ClientId GetCurrentUserId()
    {
        return SessionContextManager.Instance.ClientId;
    }

    /// <summary>
    /// Get current username
    /// </summary>
    public string GetCurrentUsername()
    {
        lock (_lockObject)
        {
            return _currentProfile?.UserName;
        }
    }
}
