/*
 * Wraps a ClientWebSocket. ConnectAsync opens the socket and starts a background receive loop that
 * joins the fragments of each message into one byte array and raises MessageReceived. Every state
 * change goes through the State setter, which raises StateChanged and logs only when the value
 * actually changes. A failed connect, a send IO error, a receive-loop failure other than
 * cancellation, or a server-initiated close can start AutoReconnectAsync. That loop retries
 * ConnectAsync with exponentially growing delays until it connects or reaches the attempt limit. A
 * per-connection token source stops the receive loop, while the lifetime token source, cancelled
 * in Dispose, stops reconnect loops; sends are serialized by a one-slot semaphore.
 */
using System.Buffers;
using System.Net.WebSockets;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.WebSocket.Configuration;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;

namespace BriveTra.Infrastructure.WebSocket
{
    /// <summary>
	/// WebSocket client with auto-reconnect and message queuing
	/// </summary>
	public sealed class WebSocketClient : IWebSocketClient
    {
        private readonly WebSocketConfig _config;
        private readonly FileLogger _logger;
        /// <summary>
        /// Assigned only after a handshake succeeds and cleared by CleanupWebSocket. The receive
        /// loop and SendAsync read it.
        /// </summary>
        private ClientWebSocket? _webSocket;
        /// <summary>
        /// Token source owned by the current connection. It is cancelled on disconnect or dispose,
        /// which ends that connection's receive loop.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _receiveTask;
        private EnConnectionState _state;
        /// <summary>
        /// Counts reconnect attempts since the last successful connect. It drives both the backoff
        /// exponent and the attempt limit, and ConnectAsync resets it to 0.
        /// </summary>
        private int _reconnectAttempts;
        /// <summary>
        /// Set by the reconnect loop and read by ConnectAsync's failure path on another thread,
        /// hence volatile. While it is true, a failed connect does not start another reconnect
        /// loop.
        /// </summary>
        private volatile bool _reconnectInProgress;
        private bool _disposed;
        private readonly SemaphoreSlim _sendSemaphore;
        private readonly CancellationTokenSource _lifetimeTokenSource;

        /// <summary>
        /// The setter raises StateChanged synchronously on whichever thread changed the state,
        /// which may be the receive loop or a reconnect task.
        /// </summary>
        public EnConnectionState State
        {
            get => _state;
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    StateChanged?.Invoke(this, value);

                    if (_config.EnableLogging)
                    {
                        _logger.Info($"WebSocket state changed to: {value}");
                    }
                }
            }
        }

        public event EventHandler<ReadOnlyMemory<byte>>? MessageReceived;
        public event EventHandler<EnConnectionState>? StateChanged;
        public event EventHandler<Exception>? ErrorOccurred;

        /// <summary>
        /// Takes effect on the next ConnectAsync, where it is sent unchanged as the Authorization
        /// header. An open connection keeps the headers of its original handshake.
        /// </summary>
        public void SetAuthToken(string? authToken)
        {
            _config.AuthToken = authToken;
        }

        public WebSocketClient(WebSocketConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // An invalid configuration throws from the constructor, before the logger or the
            // semaphore are created.
            _config.Validate();

            _logger = LogManager.Instance.GetLogger(nameof(WebSocketClient));
            _state = EnConnectionState.Disconnected;
            _sendSemaphore = new SemaphoreSlim(1, 1);
            _lifetimeTokenSource = new CancellationTokenSource();

            if (_config.EnableLogging)
            {
                _logger.Info($"WebSocketClient initialized for: {_config.Url}");
            }
        }

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WebSocketClient));

            // Returns at once while another connect is in progress, so a concurrent caller can
            // return before the socket is open.
            if (State == EnConnectionState.Connected || State == EnConnectionState.Connecting)
                return;

            State = EnConnectionState.Connecting;

            // Locals hold the new socket and token source until the handshake succeeds, so a
            // failed attempt disposes them without touching the current fields.
            ClientWebSocket? webSocket = null;
            CancellationTokenSource? connectTokenSource = null;

            try
            {
                webSocket = new ClientWebSocket();
                webSocket.Options.KeepAliveInterval = _config.KeepAliveInterval;
                if (!string.IsNullOrWhiteSpace(_config.AuthToken))
                {
                    webSocket.Options.SetRequestHeader("Authorization", _config.AuthToken);
                }

                connectTokenSource = new CancellationTokenSource();

                // The handshake is abandoned when the caller's token fires or once ConnectTimeout
                // elapses.
                using var timeoutCts = new CancellationTokenSource(_config.ConnectTimeout);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, timeoutCts.Token, connectTokenSource.Token);

                await webSocket.ConnectAsync(new Uri(_config.Url), linkedCts.Token);

                // Fields are published only after the handshake. The counter is reset so that a
                // later drop starts its backoff from the base delay again.
                _webSocket = webSocket;
                _cancellationTokenSource = connectTokenSource;
                State = EnConnectionState.Connected;
                _reconnectAttempts = 0;

                // The loop receives this connection's token, so cancelling it on disconnect ends
                // only this loop.
                _receiveTask = Task.Run(() => ReceiveMessagesAsync(connectTokenSource.Token), connectTokenSource.Token);

                if (_config.EnableLogging)
                {
                    _logger.Info($"WebSocket connected to: {_config.Url}");
                }
            }
            catch (Exception ex)
            {
                connectTokenSource?.Dispose();
                webSocket?.Dispose();
                State = EnConnectionState.Disconnected;

                _logger.Error($"Failed to connect WebSocket: {_config.Url}", ex);
                ErrorOccurred?.Invoke(this, ex);

                // Starts a background reconnect unless this call came from the reconnect loop
                // itself. The exception is still rethrown to the caller.
                if (_config.AutoReconnect && !_reconnectInProgress)
                {
                    _ = Task.Run(() => AutoReconnectAsync(_lifetimeTokenSource.Token));
                }

                throw;
            }
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed || State == EnConnectionState.Disconnected)
                return;

            // The Disconnecting state lets HandleCloseAsync recognize the close as requested and
            // skip reconnecting.
            State = EnConnectionState.Disconnecting;

            try
            {
                if (_webSocket?.State == WebSocketState.Open)
                {
                    await _webSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Closing",
                        cancellationToken);
                }

                // Cancelling after the close handshake ends a pending ReceiveAsync in the loop
                // without aborting the socket before the close frame is sent.
                _cancellationTokenSource?.Cancel();

                // Waiting for the loop makes sure it has stopped using _webSocket before
                // CleanupWebSocket disposes the socket.
                if (_receiveTask != null)
                {
                    await _receiveTask;
                }

                State = EnConnectionState.Disconnected;

                if (_config.EnableLogging)
                {
                    _logger.Info($"WebSocket disconnected from: {_config.Url}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error during WebSocket disconnect: {_config.Url}", ex);
                State = EnConnectionState.Disconnected;
            }
            finally
            {
                // Runs whether or not the close succeeded, so the socket and token source are
                // disposed and their fields nulled.
                CleanupWebSocket();
            }
        }

        public async Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WebSocketClient));

            // Both states must agree, which rejects sends while connecting or after a dropped
            // connection.
            if (State != EnConnectionState.Connected || _webSocket?.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket is not connected");

            // ClientWebSocket allows only one outstanding send at a time, so callers queue here.
            // The finally block releases the slot even when the send throws.
            await _sendSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Each message goes out as a single, complete binary frame.
                await _webSocket.SendAsync(
                    message,
                    WebSocketMessageType.Binary,
                    endOfMessage: true,
                    cancellationToken);

                if (_config.EnableLogging)
                {
                    _logger.Debug($"WebSocket sent {message.Length} bytes.");
                }
            }
            catch (IOException ioEx)
            {
                // Only IOException starts a reconnect from a send; other exceptions propagate
                // without one.
                _logger.Error($"WebSocket IO error while sending message: {_config.Url}", ioEx);
                ErrorOccurred?.Invoke(this, ioEx);

                if (_config.AutoReconnect)
                {
                    _ = Task.Run(() => AutoReconnectAsync(_lifetimeTokenSource.Token));
                }

                throw;
            }
            finally
            {
                _sendSemaphore.Release();
            }
        }

        public async Task ReconnectAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WebSocketClient));

            await DisconnectAsync(cancellationToken);
            // A fixed 500 ms pause between disconnect and connect. If the caller cancels during
            // the pause, it throws and the connect is skipped.
            await Task.Delay(500, cancellationToken);
            await ConnectAsync(cancellationToken);
        }

        private async Task ReceiveMessagesAsync(CancellationToken cancellationToken)
        {
            // buffer receives each chunk and messageBuffer accumulates the chunks. EnsureCapacity
            // may replace messageBuffer with a larger rented array, and the finally block returns
            // whichever array is current.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(_config.ReceiveBufferSize);
            byte[] messageBuffer = ArrayPool<byte>.Shared.Rent(_config.ReceiveBufferSize);

            try
            {
                while (!cancellationToken.IsCancellationRequested &&
                       _webSocket?.State == WebSocketState.Open)
                {
                    int messageLength = 0;
                    WebSocketMessageType? messageType = null;
                    WebSocketReceiveResult result;

                    do
                    {
                        // Each ReceiveAsync fills at most buffer.Length bytes, so a larger message
                        // takes several iterations until EndOfMessage.
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // HandleCloseAsync may run the entire reconnect loop inline here,
                            // before this loop returns its pooled buffers.
                            await HandleCloseAsync(result);
                            return;
                        }

                        // The type of the first fragment is kept and used only in the log line.
                        messageType ??= result.MessageType;

                        // For example, with a 4096-byte messageBuffer, a 10000-byte message
                        // arriving as 4096 + 4096 + 1808 bytes grows the buffer to 8192 on the
                        // second chunk and to 16384 on the third.
                        EnsureCapacity(ref messageBuffer, messageLength + result.Count, messageLength);
                        Buffer.BlockCopy(buffer, 0, messageBuffer, messageLength, result.Count);
                        messageLength += result.Count;
                    } while (!result.EndOfMessage);

                    // Empty messages are not raised.
                    if (messageLength > 0)
                    {
                        // The message is copied into an array of exact size, so subscribers get
                        // data that is neither returned to the pool nor overwritten by the next
                        // message.
                        var payload = new byte[messageLength];
                        Buffer.BlockCopy(messageBuffer, 0, payload, 0, messageLength);

                        MessageReceived?.Invoke(this, payload);

                        if (_config.EnableLogging)
                        {
                            _logger.Debug($"WebSocket received {messageLength} bytes ({messageType}).");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from disconnect or dispose. It is only logged here: no
                // reconnect is started and the state is left to the caller.
                if (_config.EnableLogging)
                {
                    _logger.Debug("WebSocket receive loop cancelled.");
                }
            }
            catch (IOException ioEx)
            {
                _logger.Error($"WebSocket IO error in receive loop: {_config.Url}", ioEx);
                ErrorOccurred?.Invoke(this, ioEx);
                // IO, socket and other errors drop the connection and may start a reconnect.
                CleanupWebSocket();
                State = EnConnectionState.Disconnected;

                if (_config.AutoReconnect)
                {
                    _ = Task.Run(() => AutoReconnectAsync(_lifetimeTokenSource.Token));
                }
            }
            catch (WebSocketException wsEx)
            {
                _logger.Error($"WebSocket error: {_config.Url}", wsEx);
                ErrorOccurred?.Invoke(this, wsEx);
                CleanupWebSocket();
                State = EnConnectionState.Disconnected;

                if (_config.AutoReconnect)
                {
                    _ = Task.Run(() => AutoReconnectAsync(_lifetimeTokenSource.Token));
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected error in WebSocket receive loop: {_config.Url}", ex);
                ErrorOccurred?.Invoke(this, ex);
                CleanupWebSocket();
                State = EnConnectionState.Disconnected;

                if (_config.AutoReconnect)
                {
                    _ = Task.Run(() => AutoReconnectAsync(_lifetimeTokenSource.Token));
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                ArrayPool<byte>.Shared.Return(messageBuffer);
            }
        }

        private async Task HandleCloseAsync(WebSocketReceiveResult result)
        {
            _logger.Info($"WebSocket close received. Status: {result.CloseStatus}, Description: {result.CloseStatusDescription}");

            // The flag is captured before the state is overwritten. A close that follows a local
            // DisconnectAsync does not reconnect, while a server-initiated close does.
            bool disconnecting = State == EnConnectionState.Disconnecting;
            State = EnConnectionState.Disconnected;

            if (_config.AutoReconnect && !disconnecting)
            {
                await AutoReconnectAsync(_lifetimeTokenSource.Token);
            }
        }

        /// <summary>
        /// Each iteration increments the counter, waits the backoff delay, then calls ConnectAsync;
        /// success returns and failure continues. The counter is not reset when the loop starts, so
        /// separate loops share the limit until a successful connect resets it. Cancelling the
        /// lifetime token during the wait ends the loop silently.
        /// </summary>
        private async Task AutoReconnectAsync(CancellationToken cancellationToken)
        {
            if (_disposed || !_config.AutoReconnect || cancellationToken.IsCancellationRequested)
                return;

            while (_reconnectAttempts < _config.MaxReconnectAttempts &&
                   State != EnConnectionState.Connected)
            {
                _reconnectAttempts++;
                var delay = CalculateReconnectDelay();

                _logger.Info($"Attempting to reconnect WebSocket (attempt {_reconnectAttempts}). Waiting {delay.TotalSeconds}s...");

                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    // A failed ConnectAsync made from this loop does not schedule another
                    // AutoReconnectAsync; this loop makes the next attempt itself.
                    _reconnectInProgress = true;
                    await ConnectAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Reconnect attempt {_reconnectAttempts} failed", ex);
                    continue;
                }
                finally
                {
                    _reconnectInProgress = false;
                }

                return;
            }

            if (State != EnConnectionState.Connected)
            {
                _logger.Error($"Failed to reconnect WebSocket after {_reconnectAttempts} attempts");
            }
        }

        /// <summary>
        /// The delay is ReconnectDelay multiplied by 2 to the power of attempts minus 1, capped at
        /// MaxReconnectDelay. It is called after the counter has been incremented, so the first
        /// attempt waits the base delay; for example, a 1 s base and a 30 s cap give 1, 2, 4, 8,
        /// 16, 30, 30 s.
        /// </summary>
        private TimeSpan CalculateReconnectDelay()
        {
            var delayMs = Math.Min(
                _config.ReconnectDelay.TotalMilliseconds * Math.Pow(2, _reconnectAttempts - 1),
                _config.MaxReconnectDelay.TotalMilliseconds);

            return TimeSpan.FromMilliseconds(delayMs);
        }

        /// <summary>
        /// Disposes and nulls the fields, so repeated calls do nothing further. The receive task is
        /// not awaited here; only its reference is dropped.
        /// </summary>
        private void CleanupWebSocket()
        {
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            _webSocket?.Dispose();
            _webSocket = null;

            _receiveTask = null;
        }

        /// <summary>
        /// Doubles from the current length until requiredLength fits, copies the first
        /// currentLength bytes across and returns the old array to the pool. For example, a length
        /// of 4096 and a required 10000 give 8192, then 16384.
        /// </summary>
        private static void EnsureCapacity(ref byte[] buffer, int requiredLength, int currentLength)
        {
            if (buffer.Length >= requiredLength)
                return;

            int newSize = buffer.Length * 2;
            while (newSize < requiredLength)
            {
                newSize *= 2;
            }

            var newBuffer = ArrayPool<byte>.Shared.Rent(newSize);

            if (currentLength > 0)
            {
                Buffer.BlockCopy(buffer, 0, newBuffer, 0, currentLength);
            }

            ArrayPool<byte>.Shared.Return(buffer);
            buffer = newBuffer;
        }

        /// <summary>
        /// Runs synchronously. It cancels the lifetime and connection tokens, starts a close
        /// without awaiting it, and attaches a fault-only logger to a running receive task before
        /// cleanup disposes the socket. State is not changed here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _lifetimeTokenSource.Cancel();
                _cancellationTokenSource?.Cancel();

                if (_webSocket?.State == WebSocketState.Open)
                {
                    try
                    {
                        // The close task is discarded, so the catch below sees only exceptions
                        // thrown synchronously while starting the close.
                        _ = _webSocket.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Disposing",
                            CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        if (_config.EnableLogging)
                        {
                            _logger.Warning("Error closing WebSocket during dispose", ex);
                        }
                    }
                }

                if (_receiveTask != null && !_receiveTask.IsCompleted)
                {
                    _receiveTask.ContinueWith(task =>
                    {
                        if (task.Exception != null && _config.EnableLogging)
                        {
                            _logger.Warning("Receive task ended with error during disposal", task.Exception);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception ex)
            {
                if (_config.EnableLogging)
                {
                    _logger.Warning("Error during WebSocket disposal", ex);
                }
            }
            finally
            {
                CleanupWebSocket();
                _sendSemaphore.Dispose();
                _lifetimeTokenSource.Dispose();

                if (_config.EnableLogging)
                {
                    _logger.Info("WebSocketClient disposed");
                }
            }
        }

        /// <summary>
        /// Changes the shared config. The reconnect loop reads AutoReconnect only on entry, and the
        /// connect, send and receive failure paths read it before starting new loops.
        /// </summary>
        public void DisableAutoReconnect()
        {
            _config.AutoReconnect = false;
        }
    }
}
