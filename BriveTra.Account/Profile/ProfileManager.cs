using System.Collections.Concurrent;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Profile
{
    /// <summary>
    /// Central manager for user profiles and account information
    /// </summary>
    public sealed class ProfileManager
    {
        /// <summary>
        /// Every profile ever set or updated is kept here by client id until ClearAllProfiles runs;
        /// ClearCurrentProfile leaves this store untouched.
        /// </summary>
        private readonly ConcurrentDictionary<ClientId, Client> _profiles;
        private readonly FileLogger _logger;
        private Client? _currentProfile;
        private AccountId? _currentAccountId;
        /// <summary>
        /// Lazy gives a single instance created thread-safely on first access.
        /// </summary>
        private static readonly Lazy<ProfileManager> _instance = new(() => new ProfileManager());
        public static ProfileManager Instance => _instance.Value;

        private readonly object _lockObject = new();

        private ProfileManager()
        {
            _profiles = new ConcurrentDictionary<ClientId, Client>();
            _logger = LogManager.Instance.GetLogger(nameof(ProfileManager));
            _logger.Info("ProfileManager initialized");
        }

        /// <summary>
        /// Sets current user profile
        /// </summary>
        public void SetCurrentProfile(Client profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            lock (_lockObject)
            {
                _currentProfile = profile;

                var clientId = profile.Id;
                _profiles[clientId] = profile;

                // Also update session context with client ID
                // Account ID will be set when needed
                var accountId = _currentAccountId ?? SessionContextManager.Instance.AccountId;
                SessionContextManager.Instance.SetContext(clientId, accountId);
                _logger.Info($"Current profile set for UserId: {clientId}, Username: {profile.FullName}");
            }
        }
        
        public void SetCurrentAccountId(AccountId accountId)
        {
            lock (_lockObject)
            {
                _currentAccountId = accountId;

                // With no profile set, the account id is stored locally but the session context is
                // not updated. GetCurrentAccountId reads the session context, so it will not see
                // this id until a profile is set.
                if (_currentProfile != null)
                {
                    var clientId = _currentProfile.Id;

                    // Also update session context with client and account ID
                    SessionContextManager.Instance.SetContext(clientId, accountId);
                }

                _logger.Info($"Current account set: AccountId={accountId}");
            }
        }

        /// <summary>
        /// Gets current user profile
        /// </summary>
        public Client? GetCurrentProfile()
        {
            lock (_lockObject)
            {
                return _currentProfile;
            }
        }

        /// <summary>
        /// This reads the session context, not _currentAccountId, and it takes no lock.
        /// </summary>
        public AccountId? GetCurrentAccountId()
        {
            return SessionContextManager.Instance.AccountId;
        }

        /// <summary>
        /// Gets profile by UserId
        /// </summary>
        public Client? GetProfile(ClientId userId)
        {
            _profiles.TryGetValue(userId, out var profile);
            return profile;
        }

        /// <summary>
        /// Updates current profile
        /// </summary>
        public void UpdateProfile(Client profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            lock (_lockObject)
            {
                var clientId = profile.Id;
                _profiles[clientId] = profile;

                // The current profile is replaced only when the ids match; updating any other
                // client only refreshes the store.
                if (_currentProfile?.Id == profile.Id)
                {
                    _currentProfile = profile;
                }

                _logger.Info($"Profile updated for UserId: {clientId}");
            }
        }

        /// <summary>
        /// Clears current profile
        /// </summary>
        public void ClearCurrentProfile()
        {
            lock (_lockObject)
            {
                _currentProfile = null;
                _currentAccountId = null;

                // Also clear session context
                SessionContextManager.Instance.ClearContext();

                _logger.Info("Current profile cleared");
            }
        }

        /// <summary>
        /// Clears all profiles
        /// </summary>
        public void ClearAllProfiles()
        {
            lock (_lockObject)
            {
                _currentProfile = null;
                _currentAccountId = null;
                
                _profiles.Clear();

                // Also clear session context
                SessionContextManager.Instance.ClearContext();

                _logger.Info("All profiles cleared");
            }
        }

        /// <summary>
        /// Checks if a profile is loaded
        /// </summary>
        public bool HasCurrentProfile()
        {
            lock (_lockObject)
            {
                return _currentProfile != null;
            }
        }

        /// <summary>
        /// Gets current user ID from session context
        /// </summary>
        public ClientId GetCurrentUserId()
        {
           return SessionContextManager.Instance.ClientId;
        }

        /// <summary>
        /// Gets current username
        /// </summary>
        public string? GetCurrentUsername()
        {
            lock (_lockObject)
            {
                return _currentProfile?.UserName;
            }
        }
    }
}
