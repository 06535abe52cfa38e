/*
 * Lists two kinds of mail event: New is zero, Delete is one.
 */
namespace BriveTra.Infrastructure.WebSocket.Handlers;

public enum MailEventType
{
    New,
    Delete
}
