/*
 * Keeps a list of saved logins per server in a JSON file under the user's application-data folder,
 * with each password sealed by an ASP.NET Core data protector. One instance, created on first
 * access to Instance, loads the file once; each method that changes the list then rewrites the
 * whole file and raises OnAccountsChanged. Switching and auto-login both reset the shared client
 * service to the account's server URL, log in with the unsealed password and pass the result to
 * AuthenticationService. Only when LoginAsync returns without throwing do they mark that one
 * account active and save. Errors in loading, saving and logging in are swallowed: load falls back
 * to an empty list, save does nothing, and the login methods return false.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using Microsoft.AspNetCore.DataProtection;

namespace GARVARIA.Infrastructure.Services
{
    /// <summary>
    /// Professional account management service supporting multiple accounts
    /// </summary>
    public class AccountsManagerService
    {
        /// <summary>
        /// File name used by both load and save, placed under the user's application-data folder in
        /// the Brand.AppDataFolder subfolder.
        /// </summary>
        private const string ACCOUNTS_FILE = "accounts.dat";
        // Keys are kept in the user's profile (on Windows, sealed to the user by DPAPI).
        private static readonly IDataProtector PasswordProtector =
            DataProtectionProvider.Create(Brand.AppDataFolder).CreateProtector("AccountsManagerService.Password");
        private static AccountsManagerService _instance;
        /// <summary>
        /// The state every method reads and changes; LoadAccounts may replace it with a
        /// deserialized instance or a fresh one.
        /// </summary>
        private AccountsStorage _storage = new AccountsStorage();

        private AccountsManagerService()
        {
            // Runs once, on the first access to Instance, so the file is read before any caller
            // sees the list.
            LoadAccounts();
        }

        /// <summary>
        /// The private constructor makes this property the only way to get an instance; it is built
        /// lazily on first read.
        /// </summary>
        public static AccountsManagerService Instance => _instance ??= new AccountsManagerService();

        /// <summary>
        /// Raised after add or update, switch, auto-login and remove, each time after SaveAccounts;
        /// loading does not raise it.
        /// </summary>
        public event Action OnAccountsChanged;

        /// <summary>
        /// Get all stored accounts
        /// </summary>
        public List<AccountCredential> GetAllAccounts() => _storage.Accounts;

        /// <summary>
        /// Get accounts filtered by server
        /// </summary>
        public List<AccountCredential> GetAccountsByServer(string server)
        {
            // String == is an ordinal, case-sensitive match, so "Demo" and "demo" count as
            // different servers.
            return _storage.Accounts.Where(a => a.Server == server).ToList();
        }

        /// <summary>
        /// Get all available servers
        /// </summary>
        public List<string> GetAllServers()
        {
            return _storage.Accounts.Select(a => a.Server).Distinct().ToList();
        }

        /// <summary>
        /// Get currently active account
        /// </summary>
        public AccountCredential GetActiveAccount()
        {
            // Returns null when no entry is marked active.
            return _storage.Accounts.FirstOrDefault(a => a.IsActive);
        }

        /// <summary>
        /// Add or update an account
        /// </summary>
        public void AddOrUpdateAccount(LoginResponse loginResponse, string server, string login, string password)
        {
            // Check if account already exists
            var existing = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
            
            // An entry is identified by login and server together, so the same login on another
            // server becomes a separate entry.
            if (existing != null)
            {
                // Update existing account
                existing.Password = EncryptPassword(password);
                // When Client is null both parts are null, and the concatenation gives a single
                // space rather than null.
                existing.FullName = loginResponse.Client?.FirstName + " " + loginResponse.Client?.LastName;
                // Falls back to ClientId.Default when the response has no client.
                existing.ClientId = loginResponse.Client?.Id ?? ClientId.Default;
                existing.LastLoginTime = DateTime.Now;
                existing.IsActive = true;
            }
            else
            {
                // Add new account
                _storage.Accounts.Add(new AccountCredential
                {
                    Login = login,
                    Password = EncryptPassword(password),
                    Server = server,
                    FullName = loginResponse.Client?.FirstName + " " + loginResponse.Client?.LastName,
                    ClientId = loginResponse.Client?.Id ?? ClientId.Default,
                    LastLoginTime = DateTime.Now,
                    IsActive = true
                });
            }

            // Deactivate all other accounts
            foreach (var account in _storage.Accounts.Where(a => a != existing && a.Login != login))
            {
                account.IsActive = false;
            }

            // GetLastActiveAccount and AutoLoginAsync read these two fields on the next start.
            _storage.LastActiveLogin = login;
            _storage.LastActiveServer = server;
            
            // The file is written before listeners are notified.
            SaveAccounts();
            OnAccountsChanged?.Invoke();
        }

        /// <summary>
        /// Switch to a different account
        /// </summary>
        public async Task<bool> SwitchToAccount(string login, string server)
        {
            var account = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
            // An unknown login and server pair returns false without touching the client service.
            if (account == null) return false;

            try
            {
                // Disconnect from current server
                var clientService = BriveTraClientService.Instance;
                var serverUrl = GetServerUrl(server);
                // The shared client is disposed and re-initialized with the target URL, so the
                // following login goes to this account's server.
                clientService.Dispose();
                clientService.Initialize(serverUrl);

                // A password that cannot be unsealed comes back as an empty string, and the login
                // is still attempted with it.
                var decryptedPassword = DecryptPassword(account.Password);
                var loginResponse = await clientService.LoginAsync(account.Login, decryptedPassword, serverUrl);
                
                // AuthenticationService receives the server name, not the resolved URL.
                AuthenticationService.Instance.Login(loginResponse, server);
                AuthenticationService.Instance.SetCredentials(account.Login, decryptedPassword);

                // Update active status
                foreach (var acc in _storage.Accounts)
                {
                    // Afterwards only entries matching both login and server stay active.
                    acc.IsActive = acc.Login == login && acc.Server == server;
                }

                _storage.LastActiveLogin = login;
                _storage.LastActiveServer = server;
                account.LastLoginTime = DateTime.Now;

                SaveAccounts();
                OnAccountsChanged?.Invoke();
                return true;
            }
            catch
            {
                // Any exception from the client reset, the login or AuthenticationService ends
                // here; the active flags and the file stay as they were.
                return false;
            }
        }

        /// <summary>
        /// Get last active account
        /// </summary>
        public AccountCredential GetLastActiveAccount()
        {
            // Both fields must be set to use them; if they are set but no entry matches, null is
            // returned without falling back to the active flag.
            if (!string.IsNullOrEmpty(_storage.LastActiveLogin) && !string.IsNullOrEmpty(_storage.LastActiveServer))
            {
                return _storage.Accounts.FirstOrDefault(a => 
                    a.Login == _storage.LastActiveLogin && a.Server == _storage.LastActiveServer);
            }
            return _storage.Accounts.FirstOrDefault(a => a.IsActive);
        }

        /// <summary>
        /// Auto-login to last active account
        /// </summary>
        public async Task<bool> AutoLoginAsync()
        {
            try
            {
                var lastAccount = GetLastActiveAccount();
                // Returns false before touching the client service when there is nothing to log in
                // to.
                if (lastAccount == null) return false;

                BriveTraClientService clientService = BriveTraClientService.Instance;
                string serverUrl = GetServerUrl(lastAccount.Server);
                clientService.Dispose();
                clientService.Initialize(serverUrl);

                var decryptedPassword = DecryptPassword(lastAccount.Password);
                var loginResponse = await clientService.LoginAsync(lastAccount.Login, decryptedPassword, serverUrl);
                
                AuthenticationService.Instance.Login(loginResponse, lastAccount.Server);
                AuthenticationService.Instance.SetCredentials(lastAccount.Login, decryptedPassword);

                foreach (var acc in _storage.Accounts)
                {
                    acc.IsActive = acc.Login == lastAccount.Login && acc.Server == lastAccount.Server;
                }

                // LastActiveLogin and LastActiveServer are not rewritten here; when the account
                // was found through the active flag, they remain empty.
                lastAccount.LastLoginTime = DateTime.Now;
                SaveAccounts();
                OnAccountsChanged?.Invoke();
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remove an account
        /// </summary>
        public void RemoveAccount(string login, string server)
        {
            var account = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
            if (account != null)
            {
                // Removing the last active account leaves LastActiveLogin and LastActiveServer
                // pointing at it, so GetLastActiveAccount then returns null.
                _storage.Accounts.Remove(account);
                SaveAccounts();
                OnAccountsChanged?.Invoke();
            }
        }

        private void LoadAccounts()
        {
            try
            {
                var filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    Brand.AppDataFolder,
                    ACCOUNTS_FILE);

                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    // A file containing the JSON literal null yields a fresh, empty storage.
                    _storage = JsonSerializer.Deserialize<AccountsStorage>(json) ?? new AccountsStorage();
                }
                else
                {
                    // Try to migrate old credentials
                    MigrateOldCredentials();
                }
            }
            catch
            {
                // A file that cannot be read or parsed leaves an empty list, which the next save
                // writes over the file.
                _storage = new AccountsStorage();
            }
        }

        private void MigrateOldCredentials()
        {
            try
            {
                var oldFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    Brand.AppDataFolder,
                    ACCOUNTS_FILE);

                if (!File.Exists(oldFilePath)) return;

                byte[] encrypted = File.ReadAllBytes(oldFilePath);
                byte[] salt = Encoding.UTF8.GetBytes(Brand.DataEntropySalt);
                byte[] plainBytes = new byte[encrypted.Length];
                
                for (int i = 0; i < encrypted.Length; i++)
                {
                    plainBytes[i] = (byte)(encrypted[i] ^ salt[i % salt.Length]);
                }

                var oldCredentials = JsonSerializer.Deserialize<OldStoredCredentials>(Encoding.UTF8.GetString(plainBytes));
                if (oldCredentials != null && !string.IsNullOrEmpty(oldCredentials.Login)
                    && !string.IsNullOrEmpty(oldCredentials.Password) && !string.IsNullOrEmpty(oldCredentials.Server))
                {
                    _storage.Accounts.Add(new AccountCredential
                    {
                        Login = oldCredentials.Login,
                        Password = EncryptPassword(oldCredentials.Password),
                        Server = oldCredentials.Server,
                        FullName = oldCredentials.Login,
                        ClientId = ClientId.Default,
                        LastLoginTime = DateTime.Now,
                        IsActive = true
                    });

                    _storage.LastActiveLogin = oldCredentials.Login;
                    _storage.LastActiveServer = oldCredentials.Server;
                    SaveAccounts();
                    
                    // Delete old file
                    File.Delete(oldFilePath);
                }
            }
            catch
            {
                // Migration failed, ignore
            }
        }

        private void SaveAccounts()
        {
            try
            {
                var folderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    Brand.AppDataFolder);
                
                // The folder is created when missing, since File.WriteAllText needs it to exist.
                Directory.CreateDirectory(folderPath);
                var filePath = Path.Combine(folderPath, ACCOUNTS_FILE);

                // Passwords are already protector strings at this point, so the JSON holds no
                // plain text for them.
                string json = JsonSerializer.Serialize(_storage, new JsonSerializerOptions { WriteIndented = true });
                // The whole file is replaced on each save.
                File.WriteAllText(filePath, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        /// <summary>
        /// The result can be read back only through a protector with the same purpose string and
        /// key ring, which is what DecryptPassword uses.
        /// </summary>
        private string EncryptPassword(string password)
        {
            return PasswordProtector.Protect(password);
        }

        public string DecryptPassword(string encryptedPassword)
        {
            try
            {
                // Unprotect throws for anything not produced by this protector, which sends the
                // value to the Base64 attempt below.
                return PasswordProtector.Unprotect(encryptedPassword);
            }
            catch
            {
                // An accounts file written before holds the password in Base64.
            }

            try
            {
                // Treats the stored value as Base64 of the UTF-8 password bytes.
                byte[] encrypted = Convert.FromBase64String(encryptedPassword);
                return Encoding.UTF8.GetString(encrypted);
            }
            catch
            {
                // When neither form can be read, callers get an empty string instead of an
                // exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// The company's URL from the licence list; otherwise the program's configured server
        /// (Brand.ApiBaseUrl); the fixed address only when neither is set.
        /// </summary>
        public string GetServerUrl(string serverName)
        {
            // A null or empty server name skips the licence-list lookup and goes straight to
            // Brand.ApiBaseUrl.
            var url = string.IsNullOrEmpty(serverName)
                ? null
                : CompaniesRepository.Instance.GetBaseUrlByCompanyName(serverName);
            if (string.IsNullOrEmpty(url))
                url = Brand.ApiBaseUrl;
            if (string.IsNullOrEmpty(url))
            {
                return "http://203.0.113.10:8080";
            }

            return url;
        }


        /// <summary>
        /// Shape of the JSON object that MigrateOldCredentials deserializes.
        /// </summary>
        private class OldStoredCredentials
        {
            public string Login { get; set; }
            public string Password { get; set; }
            public string Server { get; set; }
            public bool SaveAccountInfo { get; set; }
        }
    }
}
