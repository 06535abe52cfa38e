using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

/// <summary>
/// The logged-in client (user) as the login answer carries it.
/// </summary>
public sealed class Client
{
    public ClientId Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
}
