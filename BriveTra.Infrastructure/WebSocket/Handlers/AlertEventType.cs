/*
 * Lists three kinds of alert event, numbered from zero: New, Update, Delete.
 */
namespace BriveTra.Infrastructure.WebSocket.Handlers;

public enum AlertEventType
{
    New,
    Update,
    Delete
}
