namespace BriveTra.Core.Models.Notifications.Mails;

/// <summary>
/// A mail message of the client's mailbox.
/// </summary>
public sealed class Mail
{
    public ulong Id { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public DateTime DateTime { get; set; }
    public bool IsRead { get; set; }
}
