/*
 * Keeps a list of saved account credentials and uses it to sign in again. The list is persisted as
 * indented JSON under the application-data folder. A single lazily created instance loads that
 * file in its constructor, or runs a migration step when the file is absent. Each public method
 * that changes the data rewrites the whole file and raises OnAccountsChanged. Switching and
 * auto-login rebuild the shared client service for the account's server URL and log in with the
 * Base64-decoded stored password. They pass the result to the authentication service and only then
 * mark that one account active. A separate list, capped at fifty entries, records recently used
 * logins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using BriveTra.Core.Models.Account.Authentication;

namespace GARVARIA.Infrastructure.Services;

public class AccountsManagerService
{
    /// <summary>
    /// Created on first access to Instance; the constructor loads storage, so the file is read once
    /// per process.
    /// </summary>
    private static AccountsManagerService? _instance;
    private const string ACCOUNTS_FILE = "accounts.dat";

    /// <summary>
    /// Cap for LoginHistory; RecordLogin trims anything past this index.
    /// </summary>
    private const int MaxLoginHistoryEntries = 50;
    
    /// <summary>
    /// Replaced wholesale by LoadAccounts, so the initial value only survives when loading fails or
    /// no file exists.
    /// </summary>
    private AccountsStorage _storage = new();
    
    private AccountsManagerService()
    {
        LoadAccounts();
    }

    public static AccountsManagerService Instance => _instance ??= new AccountsManagerService();

    public event Action? OnAccountsChanged;

    /// <summary>
    /// Returns the stored list itself rather than a copy, so caller edits change what SaveAccounts
    /// later writes.
    /// </summary>
    public List<AccountCredential> GetAllAccounts()
    {
        return _storage.Accounts;
    }

    /// <summary>
    /// Matches the trimmed login case-insensitively, unlike the exact comparisons elsewhere, and
    /// picks the newest LastLoginTime among accounts on different servers.
    /// </summary>
    public AccountCredential? GetMostRecentAccountByLogin(string login)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            return null;
        }

        return _storage.Accounts
            .Where(account => string.Equals(account.Login, login.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(account => account.LastLoginTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Recorded logins come first, then account logins; Distinct keeps the first spelling met. For
    /// example, history ["Bob"] plus an account "bob" yields ["Bob"].
    /// </summary>
    public List<string> GetLoginHistory()
    {
        return _storage.LoginHistory
            .Concat(_storage.Accounts.Select(account => account.Login))
            .Where(login => !string.IsNullOrWhiteSpace(login))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Moves the login to the front of the history. A null, empty or whitespace login is ignored
    /// without saving or raising the event.
    /// </summary>
    public void RecordLogin(string login)
    {
        var normalizedLogin = login?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedLogin))
        {
            return;
        }

        // Removing existing case-insensitive matches first keeps each login at most once before it
        // is reinserted at the front.
        _storage.LoginHistory.RemoveAll(value => string.Equals(value, normalizedLogin, StringComparison.OrdinalIgnoreCase));
        _storage.LoginHistory.Insert(0, normalizedLogin);

        // With 50 entries, inserting a new login gives 51, and RemoveRange(50, 1) drops the oldest
        // one at the end.
        if (_storage.LoginHistory.Count > MaxLoginHistoryEntries)
        {
            _storage.LoginHistory.RemoveRange(
                MaxLoginHistoryEntries,
                _storage.LoginHistory.Count - MaxLoginHistoryEntries);
        }

        SaveAccounts();
        OnAccountsChanged?.Invoke();
    }

    /// <summary>
    /// Uses exact, case-sensitive equality, so a server name that differs only in case is not
    /// matched.
    /// </summary>
    public List<AccountCredential> GetAccountsByServer(string server)
    {
        return _storage.Accounts.Where(a => a.Server == server).ToList();
    }

    public List<string> GetAllServers()
    {
        return _storage.Accounts.Select(a => a.Server).Distinct().ToList();
    }

    public AccountCredential? GetActiveAccount()
    {
        return _storage.Accounts.FirstOrDefault(a => a.IsActive);
    }

    /// <summary>
    /// Accounts are keyed by the exact login and server pair. The password is stored
    /// Base64-encoded, and FullName is built from the client's first and last name, so a missing
    /// Client yields a single space.
    /// </summary>
    public void AddOrUpdateAccount(LoginResponse loginResponse, string server, string login, string password)
    {
        var existing = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
        
        if (existing != null)
        {
            existing.Password = EncryptPassword(password);
            existing.FullName = $"{loginResponse.Client?.FirstName} {loginResponse.Client?.LastName}";
            existing.ClientId = loginResponse.Client?.Id ?? BriveTra.Core.Models.ValueObject.ClientId.Default;
            existing.LastLoginTime = DateTime.Now;
            existing.IsActive = true;
        }
        else
        {
            _storage.Accounts.Add(new AccountCredential
            {
                Login = login,
                Password = EncryptPassword(password),
                Server = server,
                FullName = $"{loginResponse.Client?.FirstName} {loginResponse.Client?.LastName}",
                ClientId = loginResponse.Client?.Id ?? BriveTra.Core.Models.ValueObject.ClientId.Default,
                LastLoginTime = DateTime.Now,
                IsActive = true
            });
        }

        // Deactivates every other account. When existing is null, the second condition excludes
        // the account just added, so exactly one matching account stays active.
        foreach (var kv in _storage.Accounts.Where(a => a != existing && !(a.Login == login && a.Server == server)))
        {
            kv.IsActive = false;
        }

        _storage.LastActiveLogin = login;
        _storage.LastActiveServer = server;

        SaveAccounts();
        OnAccountsChanged?.Invoke();
    }

    /// <summary>
    /// Returns false if no account matches the pair or if any step throws. Active flags,
    /// last-active fields and the file change only after login succeeds.
    /// </summary>
    public async Task<bool> SwitchToAccount(string login, string server)
    {
        var account = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
        if (account == null) return false;

        try
        {
            var clientService = BriveTraClientService.Instance;
            var serverUrl = GetServerUrl(server);
            // The shared client is disposed and re-initialized with the target URL before logging
            // in, so it talks to the selected server.
            clientService.Dispose();
            clientService.Initialize(serverUrl);

            // An undecodable stored password becomes an empty string here and is still sent to
            // LoginAsync.
            var decryptedPassword = DecryptPassword(account.Password);
            var loginResponse = await clientService.LoginAsync(account.Login, decryptedPassword, serverUrl);
            AuthenticationService.Instance.Login(loginResponse, server);
            AuthenticationService.Instance.SetCredentials(account.Login, decryptedPassword);

            foreach (var a in _storage.Accounts)
            {
                a.IsActive = (a.Login == login && a.Server == server);
            }

            _storage.LastActiveLogin = login;
            _storage.LastActiveServer = server;
            account.LastLoginTime = DateTime.Now;

            SaveAccounts();
            OnAccountsChanged?.Invoke();

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// When both last-active fields are set but no account matches them, this returns null and does
    /// not fall back to the IsActive flag.
    /// </summary>
    public AccountCredential? GetLastActiveAccount()
    {
        if (!string.IsNullOrEmpty(_storage.LastActiveLogin) && !string.IsNullOrEmpty(_storage.LastActiveServer))
        {
            return _storage.Accounts.FirstOrDefault(a => 
                a.Login == _storage.LastActiveLogin && a.Server == _storage.LastActiveServer);
        }
        
        return _storage.Accounts.FirstOrDefault(a => a.IsActive);
    }

    /// <summary>
    /// Same sequence as SwitchToAccount but for the last active account. It does not rewrite
    /// LastActiveLogin or LastActiveServer, which already point to it.
    /// </summary>
    public async Task<bool> AutoLoginAsync()
    {
        try
        {
            var lastAccount = GetLastActiveAccount();
            if (lastAccount == null) return false;

            var clientService = BriveTraClientService.Instance;
            var serverUrl = GetServerUrl(lastAccount.Server);
            clientService.Dispose();
            clientService.Initialize(serverUrl);

            var decryptedPassword = DecryptPassword(lastAccount.Password);
            var loginResponse = await clientService.LoginAsync(lastAccount.Login, decryptedPassword, serverUrl);
            AuthenticationService.Instance.Login(loginResponse, lastAccount.Server);
            AuthenticationService.Instance.SetCredentials(lastAccount.Login, decryptedPassword);

            foreach (var a in _storage.Accounts)
            {
                a.IsActive = (a.Login == lastAccount.Login && a.Server == lastAccount.Server);
            }
            lastAccount.LastLoginTime = DateTime.Now;

            SaveAccounts();
            OnAccountsChanged?.Invoke();

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Removing an unknown pair does nothing, with no save and no event. Removing the active
    /// account leaves no account flagged active.
    /// </summary>
    public void RemoveAccount(string login, string server)
    {
        var account = _storage.Accounts.FirstOrDefault(a => a.Login == login && a.Server == server);
        if (account != null)
        {
            _storage.Accounts.Remove(account);
            SaveAccounts();
            OnAccountsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Runs only from the constructor. Any read or parse failure leaves empty storage.
    /// </summary>
    private void LoadAccounts()
    {
        try
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, ACCOUNTS_FILE);
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                _storage = JsonSerializer.Deserialize<AccountsStorage>(json) ?? new AccountsStorage();
                // Guards against a null history after deserialization, since RecordLogin and
                // GetLoginHistory use the list directly.
                _storage.LoginHistory ??= new List<string>();
            }
            else
            {
                // Reached only when the accounts file does not exist.
                MigrateOldCredentials();
            }
        }
        catch (Exception ex)
        {
            _storage = new AccountsStorage();
        }
    }

    /// <summary>
    /// Shape of the single-credential JSON that MigrateOldCredentials reads.
    /// </summary>
    private class OldStoredCredentials
    {
        public string? Login { get; set; }
        public string? Password { get; set; }
        public string? Server { get; set; }
        public bool SaveAccountInfo { get; set; }
    }

    /// <summary>
    /// Reads the file bytes, XORs each byte with the UTF-8 brand salt repeated cyclically, and
    /// parses the result as JSON. If login, password and server are all present, it adds one active
    /// account, saves, and deletes the source file.
    /// </summary>
    private void MigrateOldCredentials()
    {
        try
        {
            var oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, ACCOUNTS_FILE);
            if (!File.Exists(oldPath)) return;
            
            var protectedBytes = File.ReadAllBytes(oldPath);
            var salt = Encoding.UTF8.GetBytes(Brand.DataEntropySalt);
            var entropy = new byte[protectedBytes.Length];
            for (int i = 0; i < protectedBytes.Length; i++)
            {
                entropy[i] = (byte)(protectedBytes[i] ^ salt[i % salt.Length]);
            }
            
            var json = Encoding.UTF8.GetString(entropy);
            var oldCreds = JsonSerializer.Deserialize<OldStoredCredentials>(json);
            
            if (oldCreds != null && !string.IsNullOrEmpty(oldCreds.Login) && 
                !string.IsNullOrEmpty(oldCreds.Password) && !string.IsNullOrEmpty(oldCreds.Server))
            {
                var account = new AccountCredential
                {
                    Login = oldCreds.Login,
                    Password = EncryptPassword(oldCreds.Password), // Re-encrypt with new method
                    Server = oldCreds.Server,
                    FullName = oldCreds.Login,
                    ClientId = BriveTra.Core.Models.ValueObject.ClientId.Default,
                    LastLoginTime = DateTime.Now,
                    IsActive = true
                };
                
                _storage.Accounts.Add(account);
                _storage.LastActiveLogin = oldCreds.Login;
                _storage.LastActiveServer = oldCreds.Server;
                
                SaveAccounts();
                // Deleted only after SaveAccounts is called. SaveAccounts swallows its own errors,
                // so the delete runs even if writing failed.
                File.Delete(oldPath);
            }
        }
        catch (Exception ex)
        {
            // Silently fail, old credentials not critical
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file with the current storage. Errors
    /// are swallowed, so callers still raise OnAccountsChanged even when nothing was written.
    /// </summary>
    private void SaveAccounts()
    {
        try
        {
            var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder);
            Directory.CreateDirectory(folderPath);
            var filePath = Path.Combine(folderPath, ACCOUNTS_FILE);
            
            var json = JsonSerializer.Serialize(_storage, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// A reversible Base64 encoding of the UTF-8 bytes, paired with DecryptPassword.
    /// </summary>
    private string EncryptPassword(string password)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// Input that is not valid Base64 returns an empty string instead of throwing.
    /// </summary>
    public string DecryptPassword(string encryptedPassword)
    {
        try
        {
            var bytes = Convert.FromBase64String(encryptedPassword);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolves the server name through CompaniesRepository. A null or empty name, or a name the
    /// repository does not resolve, falls back to the fixed default URL.
    /// </summary>
    private string GetServerUrl(string serverName)
    {
        if (string.IsNullOrEmpty(serverName))
        {
            return "http://203.0.113.10:8080"; // Default
        }

        var url = CompaniesRepository.Instance.GetBaseUrlByCompanyName(serverName);
        if (string.IsNullOrEmpty(url))
        {
            return "http://203.0.113.10:8080"; // Default
        }

        return url;
    }
}
