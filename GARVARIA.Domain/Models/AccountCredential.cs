using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Domain.Models;

/// <summary>A saved login of the accounts file; the password is kept Base64-encoded.</summary>
public class AccountCredential
{
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public ClientId ClientId { get; set; } = ClientId.Default;
    public DateTime LastLoginTime { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The accounts file: saved logins, the login history and the last active login.</summary>
public class AccountsStorage
{
    public List<AccountCredential> Accounts { get; set; } = new();
    public List<string> LoginHistory { get; set; } = new();
    public string? LastActiveLogin { get; set; }
    public string? LastActiveServer { get; set; }
}
