namespace BriveTra.Core.Models.Notifications.Mails;

/// <summary>
/// Body of Mails/SendToUsername (Username) and Mails/SendToDepartment (DepartmentId).
/// </summary>
public sealed class SendMailRequest
{
    public string? Username { get; set; }
    public ulong? DepartmentId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
}
