/*
 * Runs a WebSocket bridge on localhost that a browser page uses to send JSON requests to this
 * process and receive events from it. Start runs AcceptLoop on a background task. Each upgraded
 * socket gets its own HandleWebSocketAsync loop, which reads text frames, routes them by their
 * "event" name through ProcessMessageAsync to the request handler or host, and writes back one
 * reply per message. Open sockets live in a shared list guarded by _clientsLock, and
 * BroadcastAsync copies that list to push events to every client. Sockets opened with role=status
 * also mark the start of a web session, and the session ends one second after the last such socket
 * drops unless another one connects first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// Plain mutable holder with defaults: empty session and lease ids, a next version of 1, and an
/// expiry at DateTimeOffset.MinValue, which is earlier than any real time.
/// </summary>
internal sealed class HttpApiTransitionCursor
{
    public string SessionId { get; set; } = string.Empty;
    public long NextStateVersion { get; set; } = 1;
    public string LeaseId { get; set; } = string.Empty;
    public DateTimeOffset LeaseExpiresAtUtc { get; set; } = DateTimeOffset.MinValue;
}

/// <summary>
/// Local WebSocket server for browser communication
/// </summary>
public class LocalWebSocketServer : IDisposable
{
    /// <summary>
    /// Read from AppConstants on every access; the constructor copies it once into _port, so the
    /// listener prefix and the log lines use that copied value.
    /// </summary>
    public static int PORT => AppConstants.LocalBridgePort;
    
    /// <summary>
    /// Reads the environment on every call, so verbose logging turns on only when the variable is
    /// exactly "1" (ordinal compare). Values such as "true" or " 1" leave it off.
    /// </summary>
    private static bool IsVerboseMessageLoggingEnabled()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable("ZALMETRO_WS_VERBOSE"),
            "1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Connect and disconnect lines are always printed for status clients; for other clients they
    /// print only in verbose mode.
    /// </summary>
    private static bool ShouldLogClientLifecycle(bool isStatusClient)
    {
        return isStatusClient || IsVerboseMessageLoggingEnabled();
    }

    /// <summary>
    /// Recognises a browser that dropped the socket without a close frame by matching text in the
    /// exception message, so that case gets a quiet lifecycle log instead of a client error line.
    /// </summary>
    private static bool IsBrowserCloseHandshakeNoise(Exception ex)
    {
        return ex is WebSocketException
            && ex.Message.Contains("without completing the close handshake", StringComparison.OrdinalIgnoreCase);
    }
    
    private readonly HttpListener _listener;
    /// <summary>
    /// Every socket currently being served; _clientsLock guards both this list and _statusClients.
    /// </summary>
    private readonly List<WebSocket> _connectedClients = new();
    private readonly object _clientsLock = new();
    private readonly IWebBridgeRequestHandler _requestHandler;
    private readonly IWebBridgeHost _host;
    private readonly int _port;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;

    // Tracks WebSocket clients identified as status monitors via ?role=status query parameter
    private readonly HashSet<WebSocket> _statusClients = new();
    /// <summary>
    /// Timer for a delayed session-end; it is cancelled when a status client connects or when a
    /// newer timer replaces it.
    /// </summary>
    private CancellationTokenSource? _statusEndDebounceCts;

    public LocalWebSocketServer(IWebBridgeRequestHandler requestHandler, IWebBridgeHost host)
    {
        _requestHandler = requestHandler;
        _host = host;
        _port = PORT;
        // The listener is not started here; if the prefix cannot be registered (for example the
        // port is taken), Start catches the exception and returns false.
        _listener = new HttpListener();
        // Use localhost only - not accessible from network
        _listener.Prefixes.Add($"http://localhost:{_port}/");
    }
    
    /// <summary>
    /// Start the WebSocket server
    /// </summary>
    public bool Start()
    {
        try
        {
            _listener.Start();
            _cts = new CancellationTokenSource();
            // The accept loop runs on the thread pool and observes the token created just above.
            _listenTask = Task.Run(() => AcceptLoop(_cts.Token));
            
            Log.Info($"[WebSocket] Started on ws://localhost:{_port}");
            Console.WriteLine("[WebSocket] Browser bridge is ready");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"[WebSocket] Failed to start: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Stop the WebSocket server
    /// </summary>
    public void Stop()
    {
        // Cancelling alone cannot wake GetContextAsync, because it takes no token. Stopping the
        // listener makes the pending call throw, and the loop treats that as its exit. It then
        // waits up to two seconds for the loop to finish. Open client loops are not ended by this.
        _cts?.Cancel();
        _listener?.Stop();
        _listenTask?.Wait(TimeSpan.FromSeconds(2));
    }
    
    /// <summary>
    /// Accept incoming WebSocket connections
    /// </summary>
    private async Task AcceptLoop(CancellationToken token)
    {
        Console.WriteLine("[WebSocket] Listening for connections...");
        
        // The token is checked only between requests; a wait for the next request is ended by the
        // listener stopping, not by the token.
        while (!token.IsCancellationRequested)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                
                // Each socket is served on its own task that is not awaited, so one long-lived
                // client never blocks the acceptance of the next request.
                if (context.Request.IsWebSocketRequest)
                {
                    // Handle WebSocket upgrade
                    _ = Task.Run(() => HandleWebSocketAsync(context), token);
                }
                else
                {
                    // Reject non-WebSocket requests
                    context.Response.StatusCode = 400;
                    // Plain HTTP requests get a 400 with a short text body and are closed at once.
                    var errorBytes = Encoding.UTF8.GetBytes("WebSocket connection required");
                    await context.Response.OutputStream.WriteAsync(errorBytes, 0, errorBytes.Length);
                    context.Response.Close();
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed or stopped listener ends the loop; any other error is logged and the
                // loop keeps accepting.
                break;
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WebSocket] Error accepting connection: {ex.Message}");
            }
        }
        
        Console.WriteLine("[WebSocket] Accept loop stopped");
    }
    
    /// <summary>
    /// Handle a WebSocket connection
    /// </summary>
    private async Task HandleWebSocketAsync(HttpListenerContext context)
    {
        WebSocket? ws = null;
        var isStatusClient = false;
        try
        {
            // Log client's address
            var clientAddress = context.Request.RemoteEndPoint?.ToString() ?? "unknown";

            // Browsers name the page's origin: only the product web site's pages may use the bridge
            var origin = context.Request.Headers["Origin"];
            // A request without an Origin header is let through; only a present origin that is
            // missing from the allowed list (compared case-insensitively) gets a 403 before any
            // upgrade.
            if (!string.IsNullOrEmpty(origin) && !AppConstants.BrowserAutoLaunchOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }
            
            // No subprotocol is negotiated, so whatever subprotocol the client asks for is not
            // echoed back.
            var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
            ws = wsContext.WebSocket;
            
            // Detect status clients via ?role=status query parameter
            // Status clients get instant session-end detection when close handshake fires
            try
            {
                var queryString = context.Request.Url?.Query ?? "";
                // This is a plain substring test on the raw query text, ignoring case, so
                // "?role=Status&tab=2" also counts as a status client.
                isStatusClient = queryString.Contains("role=status", StringComparison.OrdinalIgnoreCase);
            }
            catch { /* Malformed query string - treat as non-status client */ }
            
            if (ShouldLogClientLifecycle(isStatusClient))
            {
                Console.WriteLine($"[WebSocket] Client connected: {clientAddress}");
            }

            // Both sets are updated under one lock so that broadcasts and disconnects see them
            // consistently. Cancelling the timer here lets a status client that reconnects within
            // the one-second window stop a pending session-end.
            lock (_clientsLock)
            {
                _connectedClients.Add(ws);
                
                // Track status clients for lifecycle-based session-end detection
                if (isStatusClient)
                {
                    _statusClients.Add(ws);
                    // Cancel any pending debounced session-end: status client is (re)connecting
                    _statusEndDebounceCts?.Cancel();
                }
            }
            
            // Broadcast session-start immediately when status client connects via ?role=status
            if (isStatusClient)
            {
                // Called outside the lock and on every status connect, so a second status tab
                // notifies the host again even when one is already open.
                _host.NotifyWebSessionStarted(null, 0, null);
            }
            
            // Receive buffer
            var buffer = new byte[8192];
            
            // Each pass reads one frame into the fixed 8192-byte buffer. The receive uses no
            // cancellation, so the loop ends only on a close frame, a socket error, or a state
            // change.
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the client's close frame with a close frame of its own, which
                    // completes the handshake before the loop exits.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                    if (ShouldLogClientLifecycle(isStatusClient))
                    {
                        Console.WriteLine($"[WebSocket] Client disconnected: {clientAddress}");
                    }
                    break;
                }
                
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Only the bytes actually received are decoded, not the whole buffer.
                    var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    // Frequent status polls are kept out of the verbose log by a text match. The
                    // match expects no spaces, so "\"event\": \"status\"" would still be logged.
                    var isStatusEvent = message.Contains("\"event\":\"status\"", StringComparison.OrdinalIgnoreCase);

                    if (IsVerboseMessageLoggingEnabled() && !isStatusEvent)
                    {
                        Console.WriteLine($"[WebSocket] Received: {message.Substring(0, Math.Min(100, message.Length))}");
                    }
                    
                    // The reply is sent before the next receive, so replies on one socket come
                    // back in the order the requests arrived.
                    var response = await ProcessMessageAsync(message);
                    var responseBytes = Encoding.UTF8.GetBytes(response);
                    
                    await ws.SendAsync(
                        new ArraySegment<byte>(responseBytes), 
                        WebSocketMessageType.Text, 
                        true, 
                        CancellationToken.None);
                    
                    if (IsVerboseMessageLoggingEnabled() && !isStatusEvent)
                    {
                        Console.WriteLine($"[WebSocket] Sent: {response.Substring(0, Math.Min(100, response.Length))}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Handshake-less closes follow the lifecycle logging rule, while every other error is
            // always printed.
            if (IsBrowserCloseHandshakeNoise(ex))
            {
                if (ShouldLogClientLifecycle(isStatusClient))
                {
                    Console.WriteLine($"[WebSocket] Client closed without handshake: {context.Request.RemoteEndPoint?.ToString() ?? "unknown"}");
                }
            }
            else
            {
                Console.WriteLine($"[WebSocket] Client error: {ex.Message}");
            }

            try
            {
                // Tries to tell the client why the socket is closing; errors here are swallowed
                // because the socket may already be broken.
                if (ws?.State == WebSocketState.Open)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.InternalServerError, ex.Message, CancellationToken.None);
                }
            }
            catch { }
        }
        finally
        {
            // The 403 path returns before ws is set, so only upgraded sockets get this cleanup.
            if (ws != null)
            {
                var isStatusClientDisconnecting = false;
                lock (_clientsLock)
                {
                    _connectedClients.Remove(ws);
                    
                    // Lifecycle-based session-end detection:
                    // When a status client disconnects, check if any other status clients remain.
                    // If none remain, the session has ended.
                    if (isStatusClient)
                    {
                        _statusClients.Remove(ws);
                        // Only detect session-end from status client disconnects
                        isStatusClientDisconnecting = true;
                    }
                }
                
                // Example: the last status tab reloads, so its disconnect at t=0 schedules an end
                // for t=1s. If the tab reconnects at t=0.4s, the connect path cancels the timer
                // and the host never sees an end. If no status client is back by t=1s, the count
                // is checked again under the lock and the host is told the session ended.
                if (isStatusClientDisconnecting)
                {
                    int remainingCount;
                    lock (_clientsLock)
                    {
                        remainingCount = _statusClients.Count;
                    }
                    
                    if (remainingCount == 0)
                    {
                        // Cancels any earlier timer so that at most one delayed end is pending.
                        _statusEndDebounceCts?.Cancel();
                        _statusEndDebounceCts = new CancellationTokenSource();
                        var debounceToken = _statusEndDebounceCts.Token;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // On cancellation the delay throws; the empty catch below absorbs
                                // that, so a cancelled timer simply does nothing.
                                await Task.Delay(TimeSpan.FromMilliseconds(1000), debounceToken);
                                if (debounceToken.IsCancellationRequested)
                                {
                                    return;
                                }

                                var stillNoStatusClients = false;
                                lock (_clientsLock)
                                {
                                    stillNoStatusClients = _statusClients.Count == 0;
                                }
                                if (stillNoStatusClients)
                                {
                                    _host.NotifyWebSessionEnded();
                                }
                            }
                            catch
                            {
                            }
                        });
                    }
                }
                
                // The socket is disposed after it leaves the list. A broadcast that copied the
                // list earlier may still hold it, and that send error is caught per client.
                ws.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Broadcast an event to all connected browsers
    /// </summary>
    public async Task BroadcastAsync(string eventName, object? data)
    {
        // Serialised once so that every client receives identical bytes.
        var message = WebBridgeJson.Serialize(new WebBridgeEventEnvelope(eventName, data));
        var messageBytes = Encoding.UTF8.GetBytes(message);
        
        List<WebSocket> clients;
        lock (_clientsLock)
        {
            // The list is copied under the lock and sends happen outside it, so a slow client
            // never blocks connects or disconnects.
            clients = new List<WebSocket>(_connectedClients);
        }
        
        Console.WriteLine($"[WebSocket] Broadcasting '{eventName}' to {clients.Count} client(s)");
        
        // Sends run in parallel; sockets that are not open are skipped, and one failing send is
        // logged without stopping the others.
        await Task.WhenAll(clients.Select(async ws =>
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    await ws.SendAsync(
                        new ArraySegment<byte>(messageBytes),
                        WebSocketMessageType.Text,
                        true,
                        CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WebSocket] Broadcast error: {ex.Message}");
            }
        }));
    }
    
    /// <summary>
    /// Process an incoming message and return a response
    /// </summary>
    private async Task<string> ProcessMessageAsync(string message)
    {
        // Any failure turns into a PROCESSING_ERROR reply that carries the exception message. This
        // covers invalid JSON, a missing "event" property (GetProperty throws), and a non-string
        // event.
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            
            // Parse event type
            var eventType = root.GetProperty("event").GetString();
            // "data" is optional here; each event that needs it checks hasData and answers
            // INVALID_REQUEST when it is absent.
            var hasData = root.TryGetProperty("data", out var dataElement);
            
            switch (eventType)
            {
                case "webHello":
                    // A webHello without data still returns success, but the host is not notified.
                    if (hasData)
                    {
                        string? loginId = null;
                        var timeBalanceMinutes = 0;
                        string? webSessionId = null;

                        if (dataElement.TryGetProperty("loginId", out var loginIdElement))
                        {
                            loginId = loginIdElement.GetString();
                        }

                        // Compatibility fallback for older callers that still send userName/userId.
                        if (string.IsNullOrWhiteSpace(loginId) &&
                            dataElement.TryGetProperty("userName", out var userNameElement))
                        {
                            loginId = userNameElement.GetString();
                        }

                        if (string.IsNullOrWhiteSpace(loginId) &&
                            dataElement.TryGetProperty("userId", out var userIdElement))
                        {
                            // ToString is used so that numeric ids work: {"userId":42} gives "42",
                            // and a string id gives its text.
                            loginId = userIdElement.ToString();
                        }

                        // A non-number balance is ignored and stays 0. A number that is not a
                        // valid Int32, such as 1.5, makes GetInt32 throw, which produces a
                        // PROCESSING_ERROR reply.
                        if (dataElement.TryGetProperty("timeBalanceMinutes", out var timeBalanceElement)
                            && timeBalanceElement.ValueKind == JsonValueKind.Number)
                        {
                            timeBalanceMinutes = timeBalanceElement.GetInt32();
                        }

                        if (dataElement.TryGetProperty("sessionId", out var sessionIdElement))
                        {
                            webSessionId = sessionIdElement.GetString();
                        }

                        // Any field that was absent arrives here as null, or 0 for the balance.
                        _host.NotifyWebSessionStarted(loginId, timeBalanceMinutes, webSessionId);
                    }
                    return WebBridgeJson.Serialize(new WebBridgeSuccessResponse());
                
                case "webBye":
                    _host.NotifyWebSessionEnded();
                    return WebBridgeJson.Serialize(new WebBridgeSuccessResponse());
                
                case "connectWithAuth":
                case "connect":
                    if (hasData)
                    {
                        // The handler receives the data object as raw JSON text, and its reply is
                        // returned unchanged.
                        var connectResponse = await _requestHandler.HandleConnectAsync(dataElement.GetRawText());
                        
                        // After successful connection, bring the window up
                        try
                        {
                            // The reply is parsed only to decide whether to show the window. A
                            // parse failure, or a "success" value that is not a boolean, is
                            // logged, and the reply is still returned.
                            using var connectDoc = JsonDocument.Parse(connectResponse);
                            if (connectDoc.RootElement.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                            {
                                Console.WriteLine("[WebSocket] Connection successful, queueing window show on main thread");
                                _host.ShowWindowFromTray();
                            }
                        }
                        catch (Exception parseEx)
                        {
                            Console.WriteLine($"[WebSocket] Failed to parse connect response: {parseEx.Message}");
                        }
                        
                        return connectResponse;
                    }
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_REQUEST", "Missing data"));
                
                case "health":
                    // Health, status and disconnect take no data and return the handler's JSON as
                    // is.
                    return await _requestHandler.HandleHealthAsync();
                
                case "status":
                    return await _requestHandler.HandleStatusAsync();
                
                case "disconnect":
                    return await _requestHandler.HandleDisconnectAsync();
                
                case "getPcList":
                    if (hasData)
                    {
                        return await _requestHandler.HandleGetPcListAsync(dataElement.GetRawText());
                    }
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_REQUEST", "Missing data (franchiseId required)"));
                
                case "focus_request":
                    // Browser is requesting the native app window be brought to front
                    Console.WriteLine("[WebSocket] Focus request received, bringing window to front");
                    {
                        _host.ShowWindowFromTray();
                    }
                    // Reports success without checking whether the window actually came to the
                    // front.
                    return WebBridgeJson.Serialize(new WebBridgeMessageResponse(true, "Window brought to front"));
                
                case "getClientInfo":
                    var clientInfo = _host.GetClientInfo();
                    // Copies four fields from the host's client info into a success reply.
                    return WebBridgeJson.Serialize(new WebBridgeClientInfoResponse
                    {
                        Success = true,
                        Version = clientInfo.Version,
                        UniqueId = clientInfo.UniqueId,
                        GatewayConnected = clientInfo.GatewayConnected,
                        PublicIp = clientInfo.PublicIp
                    });
                
                default:
                    // A null event name yields "Unknown event: " with nothing after it.
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("UNKNOWN_EVENT", $"Unknown event: {eventType}"));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WebSocket] Error processing message: {ex.Message}");
            return WebBridgeJson.Serialize(new WebBridgeErrorResponse("PROCESSING_ERROR", ex.Message));
        }
    }
    
    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Stop already stops the listener, and Close then releases it. After that, Start would
        // fail and return false.
        Stop();
        _listener?.Stop();
        _listener?.Close();
    }
}
