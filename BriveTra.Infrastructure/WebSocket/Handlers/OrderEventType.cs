/*
 * Lists three kinds of order event: New, Update and Delete, numbered 0 to 2.
 */
namespace BriveTra.Infrastructure.WebSocket.Handlers;

public enum OrderEventType
{
    New,
    Update,
    Delete
}
