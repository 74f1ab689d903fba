/*
 * Runs a Socket.IO client over Engine.IO v4 (EIO=4 in the URL) on a raw ClientWebSocket.
 * ConnectAsync opens the transport and starts three background tasks: ReceiveLoop, SendLoop and
 * ConnectionMonitor. They share one cancellation source, which CleanupConnection cancels.
 * ReceiveLoop joins text frames and hands each message to ProcessMessage, which answers the open
 * packet with a namespace connect, replies to pings, and parses event packets into SocketIOEvent
 * objects that callers drain with GetNextEvent or GetAllEvents. Every outgoing packet, including
 * EmitEvent payloads and protocol replies, goes through one queue that SendLoop alone sends.
 * ConnectionMonitor and the receive loop's exit path schedule AttemptReconnect when the link drops
 * unexpectedly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Verse;

namespace RimChess.Online
{
    /// <summary>
    /// Work runs on thread-pool tasks started with Task.Run, so OnConnected, OnReconnectAttempt and
    /// most OnDisconnected calls fire off the caller's thread. Server data reaches the caller
    /// through the event queue, which is drained on the caller's own schedule.
    /// </summary>
    public class WebSocketClient
    {
        /// <summary>
        /// Replaced on every ConnectAsync and set to null by CleanupConnection. The loops read this
        /// field on each pass, which is why most accesses use ?. and treat null as not open.
        /// </summary>
        private ClientWebSocket webSocket;
        /// <summary>
        /// Shared by the three background loops, which read the field on every iteration instead of
        /// capturing a token. Cancelling it in CleanupConnection stops whichever loops are watching
        /// the current source.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Raw packet strings waiting to be sent. Any thread may enqueue, but only SendLoop
        /// dequeues, so the socket never sees two SendAsync calls at once. CleanupConnection does
        /// not clear it, so anything still queued is sent by the next connection's SendLoop.
        /// </summary>
        private readonly ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Parsed server events, filled from the receive task and drained by GetNextEvent or
        /// GetAllEvents. Nothing clears it on disconnect.
        /// </summary>
        private readonly ConcurrentQueue<SocketIOEvent> eventQueue = new ConcurrentQueue<SocketIOEvent>();
        
        private bool autoReconnect = true;
        /// <summary>
        /// Wait in milliseconds before each reconnect attempt: attempt n waits entry n-1. The index
        /// is clamped, so any attempt past the fifth would reuse 30000.
        /// </summary>
        private readonly int[] reconnectDelays = { 2000, 4000, 8000, 15000, 30000 };
        
        /// <summary>
        /// Time the monitor last emitted a "heartbeat" event, measured on the local clock.
        /// ConnectAsync resets it.
        /// </summary>
        private DateTime lastHeartbeat = DateTime.Now;
        /// <summary>
        /// Last sign of life from the server. It is updated by the "40" connect packet, Engine.IO
        /// ping "2" and pong "3", and the "heartbeat_ack" or "pong" events.
        /// </summary>
        private DateTime lastPingResponse = DateTime.Now;
        private int pingInterval = 15000;
        /// <summary>
        /// Base for the monitor's silence limit, which is twice this value. Before any open packet
        /// the limit is 240 s. An open packet without pingTimeout sets 60000, giving 120 s.
        /// </summary>
        private int pingTimeout = 120000;
        private const string ENGINE_IO_PROTOCOL = "4";
        private const string SOCKET_IO_PROTOCOL = "5";
        /// <summary>
        /// Guards only reads and writes of isReconnecting, so two reconnect tasks cannot both pass
        /// the entry check.
        /// </summary>
        private readonly object connectionLock = new object();
        /// <summary>
        /// Becomes true only when the server's "40" packet arrives, not when the WebSocket opens.
        /// EmitEvent drops events while it is false. ReceiveLoop's finally reads it to tell an
        /// unexpected loss from a deliberate close.
        /// </summary>
        private bool isSocketIOConnected = false;
        private Timer heartbeatTimer;
        private Timer pingTimer;
        private Timer reconnectTimer;
        private int reconnectAttempts = 0;
        /// <summary>
        /// Equals the length of reconnectDelays, so each attempt gets its own delay.
        /// </summary>
        private const int maxReconnectAttempts = 5;
        /// <summary>
        /// Set by DisconnectAsync and cleared at the start of ConnectAsync. The reconnect paths check
        /// it before scheduling or retrying.
        /// </summary>
        private bool isManualDisconnect = false;
        private string sessionId = null;
        private bool isReconnecting = false;

        /// <summary>
        /// Needs both an open transport and a completed Socket.IO handshake. ConnectAsync returning
        /// true only guarantees the first.
        /// </summary>
        public bool IsConnected => webSocket?.State == WebSocketState.Open && isSocketIOConnected;
        public string ServerUrl { get; private set; }

        public event Action OnConnected;
        public event Action<string> OnDisconnected;
        public event Action<int> OnReconnectAttempt;

        /// <summary>
        /// Logs nothing when Settings is null or the flag is off. Failures elsewhere that use
        /// Log.Error are always logged.
        /// </summary>
        private void DebugLog(string message)
        {
            if (RimChessMod.Settings?.logMultiplayerSync == true)
            {
                Log.Message($"RimChess [WebSocket]: {message}");
            }
        }

        /// <summary>
        /// Returns false at once, without touching the socket, while isReconnecting is set, unless
        /// AttemptReconnect itself is the caller (reconnect true). On
        /// success it returns true as soon as the WebSocket is open and the loops have started. The
        /// Socket.IO handshake finishes later on the receive task and is signalled by OnConnected.
        /// </summary>
        public async Task<bool> ConnectAsync(string url, bool reconnect = false)
        {
            lock (connectionLock)
            {
                if (isReconnecting && !reconnect)
                {
                    return false;
                }
            }

            try
            {
                ServerUrl = url;
                isManualDisconnect = false;
                DebugLog($"Attempting to connect to {url}");

                // Clean up any existing connection first; this also clears the old session id,
                // which a server rejects once that session is gone
                await CleanupConnection();

                // Parse the URL and construct Socket.IO endpoint with proper EIO parameter
                var uri = new Uri(url);
                var scheme = "ws";
                
                // Socket.IO always uses ws:// or wss://
                if (uri.Scheme == "https" || uri.Scheme == "wss")
                {
                    scheme = "wss";
                }
                else if (uri.Scheme == "http" || uri.Scheme == "ws")
                {
                    scheme = "ws";
                }
                
                // Build Socket.IO URL with Engine.IO v4 specific parameters
                var socketIOUrl = $"{scheme}://{uri.Host}:{uri.Port}/socket.io/" +
                               $"?EIO={ENGINE_IO_PROTOCOL}&transport=websocket" +
                               $"&t={DateTimeOffset.Now.ToUnixTimeMilliseconds()}";
                
                // Add session ID if we have one (for reconnection)
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // The URL is built after CleanupConnection, which clears sessionId, so a new
                    // connection carries no id of a session that has ended.
                    socketIOUrl += $"&sid={sessionId}";
                }
                
                DebugLog($"Connecting to Socket.IO URL: {socketIOUrl}");

                // A fresh socket and token source each time: the old socket was disposed and its
                // loops cancelled by the cleanup just above.
                webSocket = new ClientWebSocket();
                cancellationTokenSource = new CancellationTokenSource();

                // Set required headers for Socket.IO
                webSocket.Options.AddSubProtocol("websocket");
                // WebSocket-level keep-alive frames, separate from the Engine.IO ping and pong
                // handled in ProcessMessage.
                webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                webSocket.Options.SetRequestHeader("User-Agent", "RimChess-Unity-Client/1.1");
                // Origin uses the URL's original scheme, such as http or https, not the ws or wss
                // scheme chosen for the connection.
                webSocket.Options.SetRequestHeader("Origin", $"{uri.Scheme}://{uri.Host}:{uri.Port}");

                // Add connection timeout
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, timeoutCts.Token))
                {
                    // The linked token cancels after 20 s or when the instance source is
                    // cancelled. Either way the await throws OperationCanceledException, which is
                    // caught below.
                    await webSocket.ConnectAsync(new Uri(socketIOUrl), combinedCts.Token);
                }

                DebugLog($"WebSocket connected, state: {webSocket.State}");
                
                // Start receive loop and wait for Socket.IO handshake
                // Create a new cancellation token for the new connection
                cancellationTokenSource.Dispose();
                // The source linked into the connect timeout is disposed and replaced before the
                // loops start, so their token is unrelated to the 20-second timeout.
                cancellationTokenSource = new CancellationTokenSource();
                
                // Fire-and-forget tasks. ReceiveLoop must be running for the server's "0" open
                // packet to be answered and the handshake to complete.
                _ = Task.Run(ReceiveLoop);
                _ = Task.Run(SendLoop);
                _ = Task.Run(ConnectionMonitor);

                // Reset reconnection attempts on successful connection
                reconnectAttempts = 0;
                // Reset after the loops start, so the monitor measures silence and heartbeat
                // spacing from this connection rather than an older one.
                lastHeartbeat = DateTime.Now;
                lastPingResponse = DateTime.Now;

                return true;
            }
            catch (OperationCanceledException)
            {
                DebugLog("Connection attempt timed out");
                // Disposes the half-open socket and, through DisconnectAsync's finally, raises
                // OnDisconnected with "Manual disconnect". That sets the manual flag, which only
                // a reconnect's own attempt clears again below.
                await DisconnectAsync();
                // A reconnect's failed attempt is no user disconnect, so its chained attempt goes
                // on. A caller's failed connect starts no reconnect: a chain to its URL would turn
                // away the caller's next connect, to whatever URL.
                if (reconnect)
                    isManualDisconnect = false;
                return false;
            }
            catch (Exception ex)
            {
                DebugLog($"Connection failed: {ex.Message}");
                await DisconnectAsync();
                // As above: only a reconnect's failed attempt clears the flag for its chained attempt
                if (reconnect)
                    isManualDisconnect = false;
                return false;
            }
        }

        /// <summary>
        /// Sets isManualDisconnect and clears isSocketIOConnected before tearing down.
        /// ReceiveLoop's finally and the monitor then see a deliberate close and raise no
        /// reconnect. OnDisconnected is raised in every case, including when ConnectAsync calls
        /// this after a failure.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                isManualDisconnect = true;
                isSocketIOConnected = false;
                
                // Stop timers first
                heartbeatTimer?.Dispose();
                // The three timers are disposed and nulled here. Disposing a null reference is
                // skipped by ?.
                heartbeatTimer = null;
                
                pingTimer?.Dispose();
                pingTimer = null;
                
                reconnectTimer?.Dispose();
                reconnectTimer = null;
                
                await CleanupConnection();
            }
            catch (Exception ex)
            {
                DebugLog($"Error during disconnect: {ex.Message}");
            }
            finally
            {
                OnDisconnected?.Invoke("Manual disconnect");
            }
        }

        /// <summary>
        /// Tears down one connection. It is called both by DisconnectAsync and at the start of each
        /// ConnectAsync. Errors are swallowed, and the finally block always cancels the loops and
        /// clears the socket, session id and handshake flag.
        /// </summary>
        private async Task CleanupConnection()
        {
            try
            {
                if (webSocket?.State == WebSocketState.Open)
                {
                    // Send Socket.IO disconnect packet
                    try
                    {
                        // Queues a Socket.IO disconnect packet. SendLoop polls every 10 ms, so the
                        // 100 ms pause normally lets it go out before the close handshake.
                        messageQueue.Enqueue("41"); // Socket.IO disconnect packet
                        await Task.Delay(100); // Give it time to send
                    }
                    catch
                    {
                        // Ignore errors during disconnect packet send
                    }
                    
                    // Passes CancellationToken.None, so this waits for the close handshake itself
                    // and is not cut short by the loops' source.
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnecting", CancellationToken.None);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
            finally
            {
                // Cancelling after the close makes the three loops leave their waits. ReceiveLoop
                // may also have ended already on the Close frame.
                cancellationTokenSource?.Cancel();
                webSocket?.Dispose();
                webSocket = null;
                sessionId = null;
                isSocketIOConnected = false;
                DebugLog("Connection cleanup completed");
            }
        }

        private async Task AttemptReconnect()
        {
            lock (connectionLock)
            {
                // Skips the attempt when one is already running, the user disconnected, or five
                // attempts have been used since the last successful connect.
                if (isReconnecting || isManualDisconnect || reconnectAttempts >= maxReconnectAttempts)
                {
                    return;
                }
                isReconnecting = true;
            }

            bool chainNext = false;
            try
            {
                // The count goes up before the wait, so it is 1-based when read below. Attempt 1
                // uses index 0 and waits 2000 ms. Attempt 3 uses index 2 and waits 8000 ms.
                // Attempt 5 waits 30000 ms.
                reconnectAttempts++;
                var delay = reconnectDelays[Math.Min(reconnectAttempts - 1, reconnectDelays.Length - 1)];
                
                DebugLog($"Reconnection attempt {reconnectAttempts}/{maxReconnectAttempts} in {delay}ms");
                // Fired before the wait, so listeners learn of the attempt number up to 30 s
                // before the connect is tried.
                OnReconnectAttempt?.Invoke(reconnectAttempts);
                
                await Task.Delay(delay);

                // A DisconnectAsync during the wait sets isManualDisconnect and stops this attempt
                // before it connects.
                if (!isManualDisconnect)
                {
                    var success = await ConnectAsync(ServerUrl, reconnect: true);
                    if (success)
                    {
                        DebugLog("Reconnection successful");
                        reconnectAttempts = 0;
                        return;
                    }
                    else if (reconnectAttempts < maxReconnectAttempts)
                    {
                        // Schedule next attempt
                        chainNext = true;
                        // Chains another attempt as a new task instead of looping, started by the
                        // finally once isReconnecting is cleared, so it is not turned away.
                        return;
                    }

                    DebugLog("Max reconnection attempts reached");
                    // Reached only when the failed attempt was number five, so the give-up event
                    // fires once per run of attempts.
                    OnDisconnected?.Invoke("Max reconnection attempts reached");
                }
            }
            finally
            {
                lock (connectionLock)
                {
                    isReconnecting = false;
                }
                if (chainNext)
                    _ = Task.Run(AttemptReconnect);
            }
        }

        /// <summary>
        /// One monitor per connection, started by ConnectAsync. It exits with break after handing
        /// off to AttemptReconnect, and ends on cancellation.
        /// </summary>
        private async Task ConnectionMonitor()
        {
            // Monitor connection health with Engine.IO v4 compliant transport-level monitoring
            // Let Socket.IO handle its own ping/pong at application level (handled in ProcessMessage)
            // This monitor only checks for transport-level issues and detects extended silence
            try
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // Delay with the shared token, so cancellation ends the wait at once through
                    // OperationCanceledException.
                    await Task.Delay(15000, cancellationTokenSource.Token); // Check every 15 seconds

                    var now = DateTime.Now;
                    
                    // Check if WebSocket is still connected
                    if (webSocket?.State != WebSocketState.Open)
                    {
                        // The transport is closed, aborted or missing (null), so the Socket.IO
                        // state is cleared before a reconnect may be scheduled.
                        DebugLog($"WebSocket state changed to: {webSocket?.State}");
                        isSocketIOConnected = false;
                        
                        if (!isManualDisconnect && autoReconnect)
                        {
                            _ = Task.Run(AttemptReconnect);
                        }
                        break;
                    }

                    // Only check for extended silence - Socket.IO handles application-level pings
                    // If we haven't heard from the server in over 2x the ping timeout, connection is likely dead
                    if (isSocketIOConnected)
                    {
                        // Uses the local clock. With pingTimeout at 60000, a connection is
                        // declared dead once more than 120000 ms pass without any update to
                        // lastPingResponse.
                        var timeSinceLastResponse = now - lastPingResponse;
                        if (timeSinceLastResponse.TotalMilliseconds > (pingTimeout * 2))
                        {
                            DebugLog($"Ping timeout detected, last response: {timeSinceLastResponse.TotalSeconds}s ago");
                            isSocketIOConnected = false;
                            
                            if (!isManualDisconnect && autoReconnect)
                            {
                                _ = Task.Run(AttemptReconnect);
                            }
                            break;
                        }
                    }
                    
                    // Send application-level heartbeat
                    if (isSocketIOConnected && (now - lastHeartbeat).TotalMilliseconds > 45000) // 45 seconds
                    {
                        // The 45 s threshold is checked only on 15-second ticks, so heartbeats go
                        // out on the first tick after 45 s have passed, 45 to 60 s apart.
                        // EmitEvent queues it like any other event.
                        EmitEvent("heartbeat", new Dictionary<string, object> { { "timestamp", DateTimeOffset.Now.ToUnixTimeMilliseconds() } });
                        lastHeartbeat = now;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                DebugLog("Connection monitor cancelled");
            }
            catch (Exception ex)
            {
                DebugLog($"Connection monitor error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a Socket.IO event packet: "42" followed by a JSON array of the name and the
        /// optional data. EmitEvent("move", {"a": 1}) queues 42["move",{"a":1}]. Before the
        /// handshake completes the event is dropped with only a debug log, not held for later.
        /// </summary>
        public void EmitEvent(string eventName, Dictionary<string, object> data = null)
        {
            try
            {
                // Check if Socket.IO is properly connected
                if (!isSocketIOConnected)
                {
                    DebugLog($"Cannot emit event {eventName} - Socket.IO not connected");
                    return;
                }

                // Create Socket.IO event message
                var eventData = new List<object> { eventName };
                // With null data the array has just the name, for example 42["move"].
                if (data != null)
                {
                    eventData.Add(data);
                }

                var jsonData = SerializeToJson(eventData);
                var message = $"42{jsonData}"; // 42 is Socket.IO event message

                messageQueue.Enqueue(message);
                DebugLog($"Queued event: {eventName}");
            }
            catch (Exception ex)
            {
                // Uses Log.Error, so this is logged even when sync logging is off.
                Log.Error($"RimChess: Error emitting event {eventName}: {ex}");
            }
        }

        private async Task SendLoop()
        {
            try
            {
                // Polls the queue. When it is empty, or a send fails, the loop sleeps 10 ms before
                // trying again. A dequeued message is not put back on failure.
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    if (messageQueue.TryDequeue(out string message))
                    {
                        try
                        {
                            if (webSocket?.State == WebSocketState.Open)
                            {
                                var buffer = Encoding.UTF8.GetBytes(message);
                                // Each packet is one complete text frame (endOfMessage true).
                                // Packets are always sent as UTF-8 text.
                                await webSocket.SendAsync(
                                    new ArraySegment<byte>(buffer),
                                    WebSocketMessageType.Text,
                                    true,
                                    cancellationTokenSource.Token
                                );
                                // Only the first 100 characters are logged, and "..." is appended
                                // even to shorter messages.
                                DebugLog($"Sent: {message.Substring(0, Math.Min(message.Length, 100))}...");
                                continue;
                            }

                            // The message was already dequeued, so it is dropped when the socket
                            // is not open.
                            DebugLog($"Cannot send message, WebSocket state: {webSocket?.State}");
                        }
                        catch (Exception ex)
                        {
                            DebugLog($"Error sending message: {ex.Message}");
                        }
                    }

                    // Nothing was sent, wait a bit
                    await Task.Delay(10, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                DebugLog("Send loop cancelled");
            }
            catch (Exception ex)
            {
                DebugLog($"Send loop error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads frames into an 8 KB buffer. A text message longer than that arrives in several
        /// ReceiveAsync results, which are appended to messageBuilder until EndOfMessage and then
        /// processed as one string. ProcessMessage runs on this task, so one slow handler delays
        /// all later receives.
        /// </summary>
        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            var messageBuilder = new StringBuilder();
            // Keeps a character split across two frames until its last bytes arrive.
            var utf8 = Encoding.UTF8.GetDecoder();

            try
            {
                while (webSocket.State == WebSocketState.Open && !cancellationTokenSource.Token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token);
                    }
                    catch (WebSocketException wsEx) when (wsEx.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
                    {
                        // A server that drops the TCP link without a close frame lands here. The
                        // finally below still decides whether to reconnect.
                        DebugLog("WebSocket connection closed prematurely by server");
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        DebugLog("Receive operation cancelled");
                        break;
                    }
                    
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var chunk = new char[Encoding.UTF8.GetMaxCharCount(result.Count)];
                        messageBuilder.Append(chunk, 0, utf8.GetChars(buffer, 0, result.Count, chunk, 0, result.EndOfMessage));

                        if (result.EndOfMessage)
                        {
                            var message = messageBuilder.ToString();
                            messageBuilder.Clear();
                            ProcessMessage(message);
                        }
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        DebugLog($"WebSocket closed by server: {result.CloseStatus} - {result.CloseStatusDescription}");
                        break;
                    }
                    else if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        // Engine.IO binary payloads are not supported, so binary frames are
                        // skipped.
                        DebugLog("Received binary message (ignored)");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                DebugLog("Receive loop cancelled");
            }
            catch (WebSocketException ex)
            {
                DebugLog($"WebSocket error: {ex.Message} (Code: {ex.WebSocketErrorCode})");
                
                // Handle specific WebSocket errors that indicate connection issues
                if (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely ||
                    ex.WebSocketErrorCode == WebSocketError.InvalidState)
                {
                    // Only logged. The reconnect decision for every exit path is made in the
                    // finally below.
                    DebugLog("Connection lost due to transport error");
                }
            }
            catch (Exception ex)
            {
                DebugLog($"Receive loop error: {ex.Message}");
            }
            finally
            {
                // Only trigger disconnect event if this wasn't a manual disconnect
                if (isSocketIOConnected)
                {
                    // Cleared first so the loss is reported once. DisconnectAsync and
                    // CleanupConnection clear it earlier, so a deliberate close skips this block.
                    isSocketIOConnected = false;
                    DebugLog("Socket.IO connection lost in receive loop");
                    
                    if (!isManualDisconnect && autoReconnect)
                    {
                        DebugLog("Initiating automatic reconnection due to connection loss");
                        _ = Task.Run(AttemptReconnect);
                    }
                    else
                    {
                        // With auto-reconnect off, listeners learn of the loss only through this
                        // event.
                        OnDisconnected?.Invoke("Connection lost");
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the Engine.IO packet type and, for type 4 messages, the Socket.IO packet
        /// type. "0" is open, "2" and "3" are ping and pong, and "40", "41", "42" and "44" are
        /// connect, disconnect, event and connect error. "2" and "3" are compared exactly, so a
        /// ping carrying extra data falls through to the unknown branch.
        /// </summary>
        private void ProcessMessage(string message)
        {
            try
            {
                DebugLog($"Received: {message.Substring(0, Math.Min(message.Length, 100))}...");

                // Parse Socket.IO/Engine.IO message according to v4 specification
                if (message.StartsWith("0")) // Engine.IO open packet
                {
                    DebugLog("Engine.IO connection established");
                    HandleEngineIOOpen(message);
                }
                else if (message.StartsWith("40")) // Socket.IO connect packet
                {
                    // Check if there's data after the connection confirmation
                    if (message.Length > 2)
                    {
                        // Any payload after "40" is only logged. The session id kept for
                        // reconnects comes from the Engine.IO open packet instead.
                        var connectData = message.Substring(2);
                        DebugLog($"Socket.IO connected with data: {connectData}");
                    }
                    else
                    {
                        DebugLog("Socket.IO connected successfully");
                    }
                    isSocketIOConnected = true;
                    lastPingResponse = DateTime.Now; // Initialize ping response time
                    // Raised on the receive task once the server confirms the namespace connect,
                    // which is the point where EmitEvent starts sending.
                    OnConnected?.Invoke();
                }
                else if (message.StartsWith("41")) // Socket.IO disconnect packet
                {
                    DebugLog("Socket.IO disconnect received");
                    isSocketIOConnected = false;
                    // The transport stays open after a server "41". Only the flag is cleared, and
                    // the receive loop keeps running.
                    OnDisconnected?.Invoke("Server initiated disconnect");
                }
                else if (message.StartsWith("42")) // Socket.IO event packet
                {
                    // Strips the "42" prefix, leaving the JSON array that ParseSocketIOEvent
                    // expects.
                    var eventData = message.Substring(2);
                    ParseSocketIOEvent(eventData);
                }
                else if (message == "2") // Engine.IO ping
                {
                    // Respond to Engine.IO v4 ping with pong
                    messageQueue.Enqueue("3");
                    // In Engine.IO v4 the server sends the pings, and the "3" reply queued above
                    // keeps the server from timing out the session. The ping also counts as proof
                    // the server is alive.
                    lastPingResponse = DateTime.Now; // Track ping response time
                    DebugLog("Engine.IO ping received, sending pong");
                }
                else if (message == "3") // Engine.IO pong
                {
                    // Update last ping response time
                    lastPingResponse = DateTime.Now;
                    DebugLog("Engine.IO pong received");
                }
                else if (message.StartsWith("44")) // Socket.IO connect error
                {
                    // A connect error is only logged. isSocketIOConnected stays false, so emits
                    // remain blocked.
                    var errorData = message.Substring(2);
                    DebugLog($"Socket.IO error: {errorData}");
                    // Don't call OnDisconnected for connection errors during handshake
                }
                else
                {
                    DebugLog($"Unknown message type: {message}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error processing message: {ex}");
            }
        }

        private void HandleEngineIOOpen(string message)
        {
            // Reads the open packet's JSON body after the "0" for sid, pingInterval and
            // pingTimeout. It then queues "40" to join the default namespace, even when the body
            // is missing or fails to parse.
            try
            {
                if (message.Length > 1)
                {
                    var sessionData = message.Substring(1); // Remove "0" prefix
                    DebugLog($"Engine.IO session data: {sessionData}");
                    
                    // Parse session info (ping interval, timeout, etc.)
                    var sessionInfo = ParseJsonObject(sessionData);
                    // ParseJsonObject returns an empty dictionary rather than null on bad input.
                    // In that case both settings fall back to 25000 and 60000.
                    if (sessionInfo != null)
                    {
                        // Update ping settings from server
                        pingInterval = GetIntValue(sessionInfo, "pingInterval", 25000);
                        pingTimeout = GetIntValue(sessionInfo, "pingTimeout", 60000);
                        
                        // Extract session ID for reconnection support
                        if (sessionInfo.TryGetValue("sid", out var sidValue) && sidValue is string sid)
                        {
                            // Kept for the sid query value on the next ConnectAsync. Only a string
                            // value is accepted.
                            sessionId = sid;
                            DebugLog($"Session ID: {sessionId}");
                        }
                        
                        DebugLog($"Ping interval: {pingInterval}ms, Ping timeout: {pingTimeout}ms");
                    }
                }

                // Send Socket.IO connect message to the default namespace
                messageQueue.Enqueue("40");
                DebugLog("Sent Socket.IO connect message");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error handling Engine.IO open: {ex}");
            }
        }

        /// <summary>
        /// Logs a message and does nothing else. The interval argument is ignored.
        /// </summary>
        private void StartHeartbeat(int intervalMs)
        {
            // This method is no longer used as the ConnectionMonitor handles all monitoring
            // We rely on Socket.IO's PingInterval and PingTimeout for heartbeat functionality
            DebugLog("Heartbeat will be handled by server pings and connection monitor");
        }

        /// <summary>
        /// Expects ["name", data]. Only an object in the second position becomes Data; a string,
        /// number or array there gives an empty dictionary. Elements after the second are ignored.
        /// 42["move",{"a":1}] yields Name "move" and Data {a: 1}.
        /// </summary>
        private void ParseSocketIOEvent(string eventData)
        {
            try
            {
                // Parse JSON array format: ["eventName", eventData]
                if (!eventData.StartsWith("["))
                    return;

                // A malformed array comes back empty rather than null, so it is simply skipped by
                // the count check.
                var eventArray = ParseJsonArray(eventData);
                if (eventArray != null && eventArray.Count >= 1)
                {
                    var eventName = eventArray[0] as string;
                    var eventArgs = eventArray.Count > 1 ? eventArray[1] as Dictionary<string, object> : new Dictionary<string, object>();
                    
                    if (!string.IsNullOrEmpty(eventName))
                    {
                        eventQueue.Enqueue(new SocketIOEvent 
                        { 
                            Name = eventName, 
                            Data = eventArgs ?? new Dictionary<string, object>() 
                        });
                        
                        DebugLog($"Parsed event: {eventName}");
                        
                        // Handle ping/pong at application level
                        if (eventName == "heartbeat_ack" || eventName == "pong")
                        {
                            // These acknowledgements refresh the liveness time but are still
                            // queued for the caller like any other event.
                            lastPingResponse = DateTime.Now;
                            DebugLog("Received heartbeat acknowledgment");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error parsing Socket.IO event: {ex}");
            }
        }

        /// <summary>
        /// Returns null when the queue is empty, never blocks.
        /// </summary>
        public SocketIOEvent GetNextEvent()
        {
            return eventQueue.TryDequeue(out var eventData) ? eventData : null;
        }

        /// <summary>
        /// Dequeues until the queue reports empty, so events that arrive during the loop are
        /// included. An empty queue gives an empty list, not null.
        /// </summary>
        public List<SocketIOEvent> GetAllEvents()
        {
            var events = new List<SocketIOEvent>();
            while (eventQueue.TryDequeue(out var eventData))
            {
                events.Add(eventData);
            }
            return events;
        }

        /// <summary>
        /// Read by ConnectionMonitor, ReceiveLoop's finally and ConnectAsync's error handlers when
        /// they decide whether to reconnect. Changing it does not stop an attempt already running.
        /// </summary>
        public void SetAutoReconnect(bool enabled)
        {
            autoReconnect = enabled;
        }

        /// <summary>
        /// A snapshot read without locking. TransportState is "None" when there is no socket.
        /// </summary>
        public ConnectionStatus GetConnectionStatus()
        {
            return new ConnectionStatus
            {
                IsConnected = IsConnected,
                ReconnectAttempts = reconnectAttempts,
                LastHeartbeat = lastHeartbeat,
                LastPingResponse = lastPingResponse,
                SessionId = sessionId,
                TransportState = webSocket?.State.ToString() ?? "None"
            };
        }

        /// <summary>
        /// Accepts a boxed int, a long, which is cast to int, or anything whose text parses as an
        /// int. Missing keys, nulls and other values give the default. A large number such as
        /// 3000000000 is parsed as a double by ParseJsonValue and fails int.TryParse, so the
        /// default is used.
        /// </summary>
        private int GetIntValue(Dictionary<string, object> data, string key, int defaultValue)
        {
            if (data != null && data.TryGetValue(key, out var value))
            {
                if (value is int intValue)
                    return intValue;
                if (value is long longValue)
                    return (int)longValue;
                if (int.TryParse(value?.ToString(), out var parsed))
                    return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// Minimal JSON writer for the payload shapes used here. It handles null, string, bool,
        /// int, long, float and double, Dictionary&lt;string, object&gt; and List&lt;object&gt;.
        /// Any other type becomes its quoted ToString(). Dictionary keys are written without
        /// escaping.
        /// </summary>
        private string SerializeToJson(object obj)
        {
            try
            {
                if (obj == null)
                    return "null";

                if (obj is string str)
                    return $"\"{str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r")}\"";

                if (obj is bool boolVal)
                    return boolVal ? "true" : "false";

                // Numbers are written in the invariant culture, so {"a", 1.5} becomes {"a":1.5}.
                if (obj is int || obj is long || obj is float || obj is double)
                    return Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture);

                if (obj is Dictionary<string, object> dict)
                {
                    var pairs = new List<string>();
                    foreach (var kvp in dict)
                    {
                        pairs.Add($"\"{kvp.Key}\":{SerializeToJson(kvp.Value)}");
                    }
                    return "{" + string.Join(",", pairs) + "}";
                }

                if (obj is List<object> list)
                {
                    var items = new List<string>();
                    foreach (var item in list)
                    {
                        items.Add(SerializeToJson(item));
                    }
                    return "[" + string.Join(",", items) + "]";
                }

                return $"\"{obj}\"";
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: JSON serialization error: {ex}");
                return "null";
            }
        }

        /// <summary>
        /// Strips the outer braces, splits on top-level commas, then splits each pair at its first
        /// colon. Values are parsed recursively. Input that is not wrapped in braces, or any
        /// exception, gives an empty dictionary rather than null. Duplicate keys keep the last
        /// value.
        /// </summary>
        private Dictionary<string, object> ParseJsonObject(string json)
        {
            try
            {
                // Simple JSON object parser for basic use cases
                var result = new Dictionary<string, object>();
                json = json.Trim();
                
                if (!json.StartsWith("{") || !json.EndsWith("}"))
                    return result;

                json = json.Substring(1, json.Length - 2).Trim();
                if (string.IsNullOrEmpty(json))
                    return result;

                var pairs = SplitJsonObject(json);
                foreach (var pair in pairs)
                {
                    var colonIndex = pair.IndexOf(':');
                    // A pair whose colon is missing or comes first is skipped.
                    if (colonIndex > 0)
                    {
                        var key = pair.Substring(0, colonIndex).Trim();
                        var value = pair.Substring(colonIndex + 1).Trim();

                        // Remove quotes from key
                        if (key.StartsWith("\"") && key.EndsWith("\""))
                            key = key.Substring(1, key.Length - 2);

                        result[key] = ParseJsonValue(value);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: JSON object parsing error: {ex}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The same approach for arrays: brackets are stripped and the items are split at top-level
        /// commas. Bad input gives an empty list. "[]" and "[ ]" also give an empty list.
        /// </summary>
        private List<object> ParseJsonArray(string json)
        {
            try
            {
                var result = new List<object>();
                json = json.Trim();
                
                if (!json.StartsWith("[") || !json.EndsWith("]"))
                    return result;

                json = json.Substring(1, json.Length - 2).Trim();
                if (string.IsNullOrEmpty(json))
                    return result;

                var items = SplitJsonArray(json);
                foreach (var item in items)
                {
                    result.Add(ParseJsonValue(item.Trim()));
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: JSON array parsing error: {ex}");
                return new List<object>();
            }
        }

        /// <summary>
        /// The checks run in order: literals, then a quoted string, then int, then double, then
        /// object and array. 42 becomes an int, 1.5 and 3000000000 become doubles, and unrecognised
        /// text is returned as the raw string.
        /// </summary>
        private object ParseJsonValue(string json)
        {
            json = json.Trim();

            if (json == "null")
                return null;

            if (json == "true")
                return true;

            if (json == "false")
                return false;

            if (json.StartsWith("\"") && json.EndsWith("\""))
                return System.Text.RegularExpressions.Regex.Unescape(json.Substring(1, json.Length - 2));

            if (int.TryParse(json, out var intVal))
                return intVal;

            if (double.TryParse(json, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var doubleVal))
                return doubleVal;

            if (json.StartsWith("{"))
                return ParseJsonObject(json);

            if (json.StartsWith("["))
                return ParseJsonArray(json);

            return json; // Return as string if nothing else matches
        }

        /// <summary>
        /// Splits at commas that are outside strings and at nesting depth 0. Braces and brackets
        /// share one depth counter, and escaped characters are copied without changing the string
        /// state. For "a",{"b":1,"c":2},3 the result is three items: "a", the whole object, and 3.
        /// A trailing comma adds no empty item. Items keep their surrounding whitespace, which
        /// callers trim.
        /// </summary>
        private List<string> SplitJsonArray(string json)
        {
            var items = new List<string>();
            var current = new StringBuilder();
            var braceCount = 0;
            var inString = false;
            var escaped = false;

            for (int i = 0; i < json.Length; i++)
            {
                var c = json[i];

                if (escaped)
                {
                    current.Append(c);
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    current.Append(c);
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                }

                if (!inString)
                {
                    if (c == '[' || c == '{')
                        braceCount++;
                    else if (c == ']' || c == '}')
                        braceCount--;
                    else if (c == ',' && braceCount == 0)
                    {
                        items.Add(current.ToString());
                        current.Clear();
                        continue;
                    }
                }

                current.Append(c);
            }

            if (current.Length > 0)
                items.Add(current.ToString());

            return items;
        }

        /// <summary>
        /// For an object body the top-level pieces are the "key":value pairs, so the array splitter
        /// applies unchanged.
        /// </summary>
        private List<string> SplitJsonObject(string json)
        {
            return SplitJsonArray(json); // Same logic for objects
        }
    }

    /// <summary>
    /// One received Socket.IO event. When built by the parser, Data is never null.
    /// </summary>
    public class SocketIOEvent
    {
        public string Name { get; set; }
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Plain snapshot returned by GetConnectionStatus. Its values do not change as the connection
    /// does.
    /// </summary>
    public class ConnectionStatus
    {
        public bool IsConnected { get; set; }
        public int ReconnectAttempts { get; set; }
        public DateTime LastHeartbeat { get; set; }
        public DateTime LastPingResponse { get; set; }
        public string SessionId { get; set; }
        public string TransportState { get; set; }
    }
}
