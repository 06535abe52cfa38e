/*
 * Contract for the events socket: raw message bytes arrive through MessageReceived, connection
 * changes through StateChanged and faults through ErrorOccurred, while the methods connect, send,
 * reconnect and disconnect.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// The events WebSocket connection.
/// </summary>
public interface IWebSocketClient : IDisposable
{
    EnConnectionState State { get; }
    event EventHandler<ReadOnlyMemory<byte>>? MessageReceived;
    event EventHandler<EnConnectionState>? StateChanged;
    event EventHandler<Exception>? ErrorOccurred;
    /// <summary>
    /// Accepts null, and unlike the REST client there is no separate clear method.
    /// </summary>
    void SetAuthToken(string? authToken);
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default);
    Task ReconnectAsync(CancellationToken cancellationToken = default);
    void DisableAutoReconnect();
}
