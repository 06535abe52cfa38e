/*
 * Lists three kinds of position event, where Close rather than Delete takes value 2.
 */
namespace BriveTra.Infrastructure.WebSocket.Handlers;

public enum PositionEventType
{
    New,
    Update,
    Close
}
