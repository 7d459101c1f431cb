/*
 * Keeps this guest connected and registered with a gateway server, and forwards the gateway's
 * replies to callers as events or one-shot callbacks. A connect call picks a primary or fallback
 * host, opens the socket, sends device identity, and waits up to 10 seconds for a UniqueId. On
 * success it starts a one-minute heartbeat and re-sends any cached remote session. On failure, or
 * on a disconnect the manager did not cause, a one-shot timer retries with growing delays, using
 * the same anonymous or login mode as the last connect. An interlocked flag allows only one
 * connect attempt at a time, and the _isReconnecting flag keeps a disconnect during a connect from
 * scheduling a second retry.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Management;
using System.Collections.Concurrent;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// Manages gateway connection, registration, and reconnection.
    /// </summary>
    public sealed partial class GatewayManager : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and owned by this manager, which disposes it in Dispose.
        /// </summary>
        private readonly GatewayClient _gateway;
        /// <summary>
        /// One-shot retry timer. It is replaced on each schedule and is null when no retry is
        /// pending.
        /// </summary>
        private System.Threading.Timer? _reconnectTimer;
        /// <summary>
        /// Host used for the next connect attempt. RefreshGatewayTargets recomputes it from the
        /// primary or fallback host according to _usingFallback.
        /// </summary>
        private string? _gatewayHost;
        private int _gatewayPort;
        private bool _isDisposed;
        /// <summary>
        /// Consecutive failed attempts, used to pick the retry delay. It is reset to 0 after a
        /// successful registration, a fallback connect, or ResetTransientConnectState.
        /// </summary>
        private int _reconnectAttempt;
        private string? _primaryGatewayHost;
        private string? _fallbackGatewayHost;
        /// <summary>
        /// True when the fallback host is the preferred one, so the next connect tries it first.
        /// </summary>
        private bool _usingFallback;
        /// <summary>
        /// Remembers the mode of the last connect call so the retry timer reconnects the same way.
        /// </summary>
        private bool _isAnonymous;
        /// <summary>
        /// Set for the whole body of a connect call. It keeps OnDisconnected from starting a retry
        /// timer while that call already decides on one.
        /// </summary>
        private volatile bool _isReconnecting; // Guard against OnDisconnected races during connect
        private System.Threading.Timer? _heartbeatTimer;
        /// <summary>
        /// Gate changed only by Interlocked so that the heartbeat, retry timer and foreground
        /// callers cannot run two connects at once.
        /// </summary>
        private int _connectAttemptInFlight; // 0 = idle, 1 = busy
        /// <summary>
        /// Snapshot of the PC session to rebind after a reconnect. It is read and replaced only
        /// under _remoteSessionLock.
        /// </summary>
        private RemoteSessionContext? _activeRemoteSession;
        /// <summary>
        /// Keyed by target UniqueId. It holds the last device epoch reported in a ConnectInfo,
        /// which is sent back as a hint on the next connect request to that target.
        /// </summary>
        private readonly ConcurrentDictionary<long, int> _knownDeviceEpochByTarget = new();
        private readonly object _remoteSessionLock = new();
        /// <summary>
        /// Handle returned to callers that runs its cleanup action at most once, however many times
        /// or from however many threads it is disposed.
        /// </summary>
        private sealed class CallbackRegistration : IDisposable
        {
            private readonly Action _dispose;
            private int _disposed;

            public CallbackRegistration(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                // The exchange sets the flag and reads the old value in one step, so only the
                // first caller sees 0 and runs the action.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                _dispose();
            }
        }

        /// <summary>
        /// Immutable snapshot with init-only properties. Readers copy the reference under the lock
        /// and then use its fields without holding the lock.
        /// </summary>
        private sealed class RemoteSessionContext
        {
            public long TargetUniqueId { get; init; }
            public string SessionToken { get; init; } = string.Empty;
            public int PcSessionId { get; init; }
            public string? LeaseId { get; init; }
            public string? LeaseExpiresAt { get; init; }
        }
        /// <summary>
        /// Delay is 5 × 2^min(attempt,4) seconds, capped at 60. Attempts 0 to 3 give 5, 10, 20 and
        /// 40 seconds, and every attempt from 4 up to 19 gives 60.
        /// </summary>
        private const int ReconnectBaseDelaySeconds = 5;    // Base: 5s -> 10s -> 20s -> 40s -> 60s (max)
        private const int ReconnectMaxDelaySeconds = 60;
        /// <summary>
        /// Once _reconnectAttempt reaches 20, every later retry waits the fixed 300-second storm
        /// delay instead.
        /// </summary>
        private const int ReconnectStormThreshold = 20;      // After this many consecutive failures, enter storm mode
        private const int ReconnectStormDelaySeconds = 300;  // Storm mode: wait 5 minutes between retries
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Version string sent to the gateway. It tries the entry assembly, then this assembly,
        /// then falls back to "unknown".
        /// </summary>
        private static readonly string GuestProducerVersion =
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? typeof(GatewayManager).Assembly.GetName().Version?.ToString()
            ?? "unknown";

        public bool IsConnected => _gateway.IsConnected;
        public long UniqueId => _gateway.UniqueId;
        public string? PublicIp => _gateway.PublicIp;
        public GatewayClient Gateway => _gateway;

        public event Action<List<ServerInfo>>? OnServerListReceived;
        public event Action<PeerInfo>? OnPcRoomInfoReceived;
        public event Action<long>? OnIdleClientAssigned;
        public event Action<long>? OnConnectToPC; // Legacy (PC Room flow)
        public event Action<ForceDisconnectData>? OnForceDisconnect; // Forced disconnect requested from gateway
        public event Action<GatewayDecisionError>? OnErrorDetailed;
        public event Action<string>? OnError;

        /// <summary>
        /// Subscribes to every gateway event it re-raises or handles. Pings are answered with a
        /// pong here, with no caller involvement.
        /// </summary>
        public GatewayManager()
        {
            _gateway = new GatewayClient();
            _gateway.OnUniqueIdReceived += OnUniqueIdReceived;
            _gateway.OnPublicIpReceived += OnPublicIpReceived;
            _gateway.OnGetClientInfo += OnGetClientInfoReceived;
            _gateway.OnIdleClientAssigned += (_, pcUniqueId) => OnIdleClientAssigned?.Invoke(pcUniqueId);
            _gateway.OnPingReceived += () => _gateway.SendPong();
            _gateway.OnTimeResponse += OnTimeResponseReceived;
            _gateway.OnServerListReceived += (servers) => OnServerListReceived?.Invoke(servers);
            _gateway.OnConnectCommand += OnConnectCommandReceived;
            _gateway.OnForceDisconnect += (data) => OnForceDisconnect?.Invoke(data);
            _gateway.OnErrorDetailed += (detail) => OnErrorDetailed?.Invoke(detail);
            _gateway.OnError += (error) =>
            {
                Console.WriteLine($"[Gateway] Error: {error}");
                OnError?.Invoke(error);
            };
            // Subscribed as a named method so Dispose can unsubscribe it before the client is
            // disposed.
            _gateway.OnDisconnected += OnDisconnected;
        }

        /// <summary>
        /// Forwards only the target UniqueId. The IP and port in the command are only logged.
        /// </summary>
        private void OnConnectCommandReceived(ConnectCommandData data)
        {
            Console.WriteLine($"[GatewayManager] Connect command received: Connect to PC {data.TargetUniqueId} ({data.TargetIp}:{data.TargetPort})");
            // This is called when Gateway tells us to connect to a specific demo PC
            OnConnectToPC?.Invoke(data.TargetUniqueId);
        }

        #region Connection

        /// <summary>
        /// Returns true when already registered or when a new registration completes. It returns
        /// false when another attempt is in flight, the connect fails, or no UniqueId arrives in 10
        /// seconds. Each false result except the in-flight skip also schedules a retry.
        /// </summary>
        public async Task<bool> ConnectAndRegisterAsync(string gatewayHost, int gatewayPort, string? loginId = null)
        {
            // Prevent concurrent connect attempts (heartbeat, reconnect, foreground can race)
            if (Interlocked.CompareExchange(ref _connectAttemptInFlight, 1, 0) != 0)
            {
                Log.Info("[Gateway] ConnectAndRegister skipped - connect attempt already in progress");
                return false;
            }

            // A port of zero or less falls back to the configured default port.
            _gatewayPort = gatewayPort > 0 ? gatewayPort : AppConstants.GatewayPort;
            _loginId = loginId;
            _isAnonymous = false;
            // Resolves _gatewayHost before the log line and before the connect. A non-blank
            // configured host takes precedence over the gatewayHost argument.
            RefreshGatewayTargets(gatewayHost);

            Console.WriteLine($"[Gateway] Connecting to {_gatewayHost}:{gatewayPort}...");

            // Set before any await and cleared in finally, so any disconnect raised during this
            // call does not schedule a separate retry.
            _isReconnecting = true;
            try
            {
                // Fast path: already connected with valid UniqueId → no-op.
                if (_gateway.IsConnected && _gateway.UniqueId > 0)
                {
                    StopReconnectTimer();
                    Log.Info("[Gateway] ConnectAndRegister skipped - already connected and registered");
                    return true;
                }

                // Connect to gateway (with fallback)
                if (!await TryConnectWithFallbackAsync())
                {
                    Console.WriteLine("[Gateway] Connection failed");
                    // Retry scheduling is done here, because the _isReconnecting guard blocks
                    // OnDisconnected from doing it during this call.
                    StartReconnectTimer();
                    return false;
                }

                // Cancel any pending reconnect timer ONLY after TCP connection succeeds
                // This prevents losing the timer if connection/registration fails
                StopReconnectTimer();

                // Register with device info
                var tcs = new TaskCompletionSource<bool>();
                // Declared as null first so the lambda can refer to itself and unsubscribe on its
                // first call.
                Action<long>? handler = null;
                handler = (uniqueId) =>
                {
                    if (handler != null) _gateway.OnUniqueIdReceived -= handler;  // Unsubscribe self
                    tcs.TrySetResult(true);
                };
                // Subscribed before RegisterDevice so that a fast reply cannot be missed.
                _gateway.OnUniqueIdReceived += handler;

                // Empty or null login IDs are sent as "Guest". The device ID is hardware-derived
                // plus an optional suffix from config.json.
                var deviceInfo = new DeviceInfo
                {
                    DeviceId = GetOrCreateDeviceId(),
                    LoginId = string.IsNullOrEmpty(_loginId) ? "Guest" : _loginId,
                    LoginNum = null,
                    InsideIp = GetLocalIPAddress(),
                    Mac = GetMacAddress(),
                    Version = GetVersion(),
                    ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
                };

                Console.WriteLine($"[Gateway] Registering with LoginId: {deviceInfo.LoginId}");
                _gateway.RegisterDevice(deviceInfo);

                // Wait for UniqueId (timeout 10s)
                if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
                {
                    Log.Warning("[Gateway] UniqueId reception timeout (10s)");
                    if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                    // The socket is dropped so that the next retry starts from a fresh connection
                    // rather than the fast path.
                    _gateway.Disconnect();
                    StartReconnectTimer();
                    return false;
                }

                _reconnectAttempt = 0; // Reset backoff on successful connect
                StartHeartbeatTimer();
                // Runs only after the UniqueId arrives, because the restore is skipped while
                // UniqueId is not positive.
                TryRestoreActiveRemoteSession("register");

                Log.Info("[Gateway] Guest registered successfully");
                Console.WriteLine($"   - UniqueId: {UniqueId}");
                Console.WriteLine($"   - PublicIP: {PublicIp ?? "waiting..."}");
                Console.WriteLine($"   - Gateway Host: {_gatewayHost}:{_gatewayPort}");
                return true;
            }
            finally
            {
                _isReconnecting = false;
                // Released last, after _isReconnecting is cleared, so the next attempt never sees
                // a busy gate from this call.
                Interlocked.Exchange(ref _connectAttemptInFlight, 0);
            }
        }

        /// <summary>
        /// Connect to gateway with anonymous registration (Web-only mode).
        /// Used for external partner web integration via tryConnectLogin endpoint.
        /// </summary>
        public async Task<bool> ConnectAnonymousAsync(string gatewayHost, int gatewayPort)
        {
            // Same single-attempt gate as ConnectAndRegisterAsync, so the two modes also exclude
            // each other.
            if (Interlocked.CompareExchange(ref _connectAttemptInFlight, 1, 0) != 0)
            {
                Log.Info("[Gateway] ConnectAnonymous skipped - connect attempt already in progress");
                return false;
            }

            _gatewayPort = gatewayPort > 0 ? gatewayPort : AppConstants.GatewayPort;
            _loginId = null;
            // Set before connecting, so a retry scheduled by this call also reconnects
            // anonymously.
            _isAnonymous = true;
            RefreshGatewayTargets(gatewayHost);

            Console.WriteLine($"[Gateway] Connecting anonymously to {_gatewayHost}:{gatewayPort}...");

            _isReconnecting = true;
            try
            {
                if (_gateway.IsConnected && _gateway.UniqueId > 0)
                {
                    StopReconnectTimer();
                    Log.Info("[Gateway] ConnectAnonymous skipped - already connected and registered");
                    return true;
                }

                if (!await TryConnectWithFallbackAsync())
                {
                    Console.WriteLine("[Gateway] Anonymous connection failed");
                    StartReconnectTimer();
                    return false;
                }

                StopReconnectTimer();

                var tcs = new TaskCompletionSource<bool>();
                Action<long>? handler = null;
                handler = (uniqueId) =>
                {
                    if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                    tcs.TrySetResult(true);
                };
                _gateway.OnUniqueIdReceived += handler;

                var deviceInfo = new DeviceInfo
                {
                    DeviceId = GetOrCreateDeviceId(),
                    LoginId = "", // Empty login = anonymous
                    LoginNum = null,
                    InsideIp = GetLocalIPAddress(),
                    Mac = GetMacAddress(),
                    Version = GetVersion(),
                    ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
                };

                Console.WriteLine("[Gateway] Registering anonymously (no login)");
                _gateway.RegisterDevice(deviceInfo);

                if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
                {
                    Log.Warning("[Gateway] UniqueId reception timeout");
                    if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                    _gateway.Disconnect();
                    StartReconnectTimer();
                    return false;
                }

                _reconnectAttempt = 0;
                StartHeartbeatTimer();
                // The source label only changes the log line. The rebind sent is the same as after
                // a login registration.
                TryRestoreActiveRemoteSession("anonymous_register");

                Log.Info("[Gateway] Anonymous Guest registered");
                Console.WriteLine($"   - UniqueId: {UniqueId}");
                Console.WriteLine($"   - PublicIP: {PublicIp ?? "waiting..."}");
                Console.WriteLine($"   - Purpose: Web integration (tryConnectLogin)");
                return true;
            }
            finally
            {
                _isReconnecting = false;
                Interlocked.Exchange(ref _connectAttemptInFlight, 0);
            }
        }

        #endregion

        #region New Backend Flow

        /// <summary>
        /// Request server list from Gateway.
        /// Response: OnServerListReceived event.
        /// </summary>
        public void RequestServerList(string userId, string token)
        {
            Console.WriteLine($"[Gateway] Requesting server list for userId: {userId}");
            _gateway.RequestServerList(userId, token);
        }

        /// <summary>
        /// Request connection with authentication.
        /// Response: OnConnectInfo event with PC IP and port.
        /// </summary>
        public IDisposable RequestConnectWithAuth(
            long targetUniqueId,
            string sessionToken,
            Action<ConnectInfo> onConnectInfo,
            Action<string>? onError = null,
            Action<GatewayDecisionError>? onErrorDetailed = null)
        {
            Console.WriteLine($"[Gateway] Requesting connect with auth: {targetUniqueId}");

            // Null when no epoch has been seen for this target. On the first request to a target,
            // no hint is sent.
            var epochHint = TryGetKnownDeviceEpoch(targetUniqueId);
            Action<ConnectInfo>? handler = null;
            Action<string>? errorHandler = null;
            Action<GatewayDecisionError>? errorDetailHandler = null;

            // Created before the handlers so they can dispose it. Each handler null-check matters
            // because the error handlers exist only when their callbacks were given.
            var registration = new CallbackRegistration(() =>
            {
                if (handler != null)
                {
                    _gateway.OnConnectInfo -= handler;
                }

                if (errorHandler != null)
                {
                    _gateway.OnError -= errorHandler;
                }

                if (errorDetailHandler != null)
                {
                    _gateway.OnErrorDetailed -= errorDetailHandler;
                }
            });

            handler = (ConnectInfo info) =>
            {
                // Completes on the first OnConnectInfo the client raises. The epoch is stored
                // under the target named in that reply.
                RememberKnownDeviceEpoch(info.TargetUniqueId, info.DeviceEpoch);
                registration.Dispose();
                onConnectInfo?.Invoke(info);
            };

            if (onError != null)
            {
                errorHandler = (error) =>
                {
                    registration.Dispose();
                    onError(error);
                };
                _gateway.OnError += errorHandler;
            }

            if (onErrorDetailed != null)
            {
                // Detailed errors only forward to the caller. They do not dispose the
                // registration, so the plain-error or connect-info path must still end it.
                errorDetailHandler = (detail) => onErrorDetailed?.Invoke(detail);
                _gateway.OnErrorDetailed += errorDetailHandler;
            }

            // Subscribed last, just before the request is sent, so every cleanup path already
            // knows about it.
            _gateway.OnConnectInfo += handler;
            try
            {
                _gateway.RequestConnectWithAuth(
                    targetUniqueId,
                    sessionToken,
                    GuestProducerVersion,
                    epochHint,
                    BuildGuestCapabilitiesPayload());
                return registration;
            }
            catch
            {
                // If sending throws, the subscriptions are removed before the exception reaches
                // the caller, and no handle is returned.
                registration.Dispose();
                throw;
            }
        }

        private int? TryGetKnownDeviceEpoch(long targetUniqueId)
        {
            if (!_knownDeviceEpochByTarget.TryGetValue(targetUniqueId, out var epoch))
            {
                return null;
            }

            return epoch;
        }

        /// <summary>
        /// Ignores non-positive targets and replies without an epoch, so a reply lacking it does
        /// not erase a known value.
        /// </summary>
        private void RememberKnownDeviceEpoch(long targetUniqueId, int? deviceEpoch)
        {
            if (targetUniqueId <= 0 || !deviceEpoch.HasValue)
            {
                return;
            }

            _knownDeviceEpochByTarget[targetUniqueId] = deviceEpoch.Value;
        }

        /// <summary>
        /// Builds a fresh dictionary on each call. Both flags are always true, so the gateway can
        /// tell this guest understands device epochs and structured decisions.
        /// </summary>
        private static Dictionary<string, object?> BuildGuestCapabilitiesPayload()
        {
            // Keep explicit so Gateway/Backend can branch on guest compatibility.
            return new Dictionary<string, object?>
            {
                ["deviceEpoch"] = true,
                ["structuredDecision"] = true
            };
        }

        /// <summary>
        /// Cancel any pending reconnect attempt and reset backoff.
        /// Called when user explicitly cancels a connect flow before a successful reconnect.
        /// </summary>
        public void ResetTransientConnectState(string? reason = null)
        {
            StopReconnectTimer();
            _reconnectAttempt = 0;
            _isReconnecting = false;

            if (!string.IsNullOrWhiteSpace(reason))
            {
                Log.Info($"[Gateway] Reset transient connect state ({reason})");
            }
        }

        /// <summary>
        /// Cache the current remote session context so reconnect can restore the active PC session on the new socket.
        /// </summary>
        public void SetActiveRemoteSession(long targetUniqueId, string sessionToken, int pcSessionId, string? leaseId = null, string? leaseExpiresAt = null)
        {
            // Invalid input is dropped silently and leaves any previously cached session
            // unchanged.
            if (targetUniqueId <= 0 || string.IsNullOrWhiteSpace(sessionToken) || pcSessionId <= 0)
            {
                return;
            }

            lock (_remoteSessionLock)
            {
                // The whole snapshot is replaced, not edited, so a concurrent reader sees either
                // the old session or the new one. Blank lease values are stored as null.
                _activeRemoteSession = new RemoteSessionContext
                {
                    TargetUniqueId = targetUniqueId,
                    SessionToken = sessionToken.Trim(),
                    PcSessionId = pcSessionId,
                    LeaseId = string.IsNullOrWhiteSpace(leaseId) ? null : leaseId.Trim(),
                    LeaseExpiresAt = string.IsNullOrWhiteSpace(leaseExpiresAt) ? null : leaseExpiresAt.Trim()
                };
            }

            Log.Info($"[Gateway] Active remote session cached: target={targetUniqueId}, pcSessionId={pcSessionId}");
        }

        /// <summary>
        /// Clear cached remote-session context once the user explicitly leaves or disconnect completes.
        /// </summary>
        public void ClearActiveRemoteSession(string? reason = null)
        {
            // Swapped out under the lock and logged after it, so the lock is held only for the
            // reference change. Nothing is logged when no session was cached.
            RemoteSessionContext? cleared = null;
            lock (_remoteSessionLock)
            {
                if (_activeRemoteSession != null)
                {
                    cleared = _activeRemoteSession;
                    _activeRemoteSession = null;
                }
            }

            if (cleared != null)
            {
                Log.Info($"[Gateway] Cleared active remote session cache: target={cleared.TargetUniqueId}, pcSessionId={cleared.PcSessionId}, reason={reason ?? "unspecified"}");
            }
        }

        /// <summary>
        /// Request idle PC assignment for walk-up guests without a ticket password.
        /// </summary>
        public void RequestIdlePC(string loginId)
        {
            Console.WriteLine($"[Gateway] Requesting idle PC for loginId: {loginId}");
            _gateway.RequestIdleClient(loginId);
        }

        #endregion

        #region Legacy PC Room Flow

        public void ConnectToPc(long pcUniqueId, int localPort)
        {
            Console.WriteLine($"[Gateway] Trying to connect to PC {pcUniqueId}");
            // Sends this guest's current UniqueId as the source, which is 0 or less before
            // registration completes.
            _gateway.TryConnect(UniqueId, pcUniqueId, localPort);
        }

        /// <summary>
        /// Completes with the first OnPcRoomInfoReceived whose DestUniqueId matches. It returns
        /// null after 5 seconds with no match.
        /// </summary>
        public async Task<PeerInfo?> RequestPcInfoAsync(long pcUniqueId)
        {
            var tcs = new TaskCompletionSource<PeerInfo?>();
            Action<PeerInfo>? handler = null;

            // Replies for other PCs are ignored, and the handler stays subscribed until a matching
            // reply arrives or the wait times out.
            handler = (peer) =>
            {
                if (peer.DestUniqueId == pcUniqueId)
                {
                    if (handler != null) OnPcRoomInfoReceived -= handler;  // Unsubscribe self
                    tcs.TrySetResult(peer);
                }
            };

            // Subscribed before the request is sent. OnGetClientInfoReceived is what raises this
            // event when the gateway answers.
            OnPcRoomInfoReceived += handler;
            _gateway.GetClientInfo(pcUniqueId);

            if (await Task.WhenAny(tcs.Task, Task.Delay(5000)) != tcs.Task)
            {
                if (handler != null) OnPcRoomInfoReceived -= handler;
                Console.WriteLine($"[Gateway] RequestPcInfoAsync timeout for {pcUniqueId}");
                return null;
            }

            return await tcs.Task;
        }

        #endregion

        #region Event Handlers

        private void OnUniqueIdReceived(long uniqueId)
        {
            Log.Info($"[Gateway] UniqueId assigned: {uniqueId}");
        }

        private void OnPublicIpReceived(string publicIp)
        {
            Log.Info($"[Gateway] PublicIP detected: {publicIp}");
        }

        private void OnGetClientInfoReceived(PeerInfo peer)
        {
            Log.Info($"[Gateway] PC Info received:");
            Console.WriteLine($"   - PC UniqueId: {peer.DestUniqueId}");
            Console.WriteLine($"   - PC Public IP: {peer.PublicIp}");
            Console.WriteLine($"   - PC Port: {peer.Port}");
            // Raised after logging, so RequestPcInfoAsync waiters and outside subscribers both
            // receive every PC info reply.
            OnPcRoomInfoReceived?.Invoke(peer);
        }

        /// <summary>
        /// The gateway time is received but not used.
        /// </summary>
        private void OnTimeResponseReceived(long gateUnixMs)
        {
            // Time sync response from Gateway
        }

        #endregion

        #region Helpers

        private string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        return ip.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Gateway] Failed to get local IP: {ex.Message}");
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// Uses the first interface that is up and not loopback. Its address is formatted as hex
        /// digits without separators, and "000000000000" is returned when none is found or
        /// enumeration throws.
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Gateway] Failed to get MAC: {ex.Message}");
            }
            return "000000000000";
        }

        private string GetVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// Sends a rebind for the cached session so the gateway ties the active PC session to the
        /// new socket. Nothing is sent when no session is cached or this guest is not connected
        /// with a positive UniqueId.
        /// </summary>
        private void TryRestoreActiveRemoteSession(string source)
        {
            RemoteSessionContext? cached;
            lock (_remoteSessionLock)
            {
                cached = _activeRemoteSession;
            }

            if (cached == null || !_gateway.IsConnected || _gateway.UniqueId <= 0)
            {
                return;
            }

            Log.Info($"[Gateway] Restoring active remote session after {source}: target={cached.TargetUniqueId}, pcSessionId={cached.PcSessionId}");
            _gateway.SendGuestSessionRebind(
                cached.TargetUniqueId,
                cached.SessionToken,
                cached.PcSessionId,
                cached.LeaseId,
                cached.LeaseExpiresAt,
                GuestProducerVersion);
        }

        /// <summary>
        /// Always stops the heartbeat. A retry is scheduled only when this manager is not disposed
        /// and no connect call is running.
        /// </summary>
        private void OnDisconnected()
        {
            Log.Info("[Gateway] Disconnected from server");
            
            // Stop heartbeat timer when connection is lost
            StopHeartbeatTimer();
            
            // Only auto-reconnect if not intentionally disconnecting AND not already reconnecting
            // _isReconnecting guard prevents OnDisconnected → StartReconnectTimer race during initial connect
            if (!_isDisposed && !_isReconnecting)
            {
                StartReconnectTimer();
            }
        }

        /// <summary>
        /// Tries to connect to primary host, falls back to secondary if it fails.
        /// Returns true if connected to either host.
        /// </summary>
        private async Task<bool> TryConnectWithFallbackAsync()
        {
            // Re-reads the configured hosts before every attempt, so host changes take effect on
            // the next retry.
            RefreshGatewayTargets(_primaryGatewayHost ?? _gatewayHost);

            if (await _gateway.ConnectAsync(_gatewayHost!, _gatewayPort))
            {
                return true;
            }

            // Try fallback
            var altHost = _usingFallback ? _primaryGatewayHost : _fallbackGatewayHost;
            // Skipped when no alternative host is set or it equals the host just tried, so the
            // same host is never tried twice.
            if (!string.IsNullOrEmpty(altHost) && altHost != _gatewayHost)
            {
                Console.WriteLine($"[Gateway] Trying fallback host: {altHost}:{_gatewayPort}...");
                if (await _gateway.ConnectAsync(altHost!, _gatewayPort))
                {
                    _gatewayHost = altHost;
                    _usingFallback = !_usingFallback;
                    // Backoff is reset here as well, on top of the reset after registration.
                    _reconnectAttempt = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stored hosts are only replaced by non-blank values. The configured primary host
        /// overrides the requested one, which is used only when the configured host is blank.
        /// Example: with configured host blank and requested "h", the primary becomes "h".
        /// </summary>
        private void RefreshGatewayTargets(string? requestedGatewayHost)
        {
            string currentGatewayHost = AppConstants.GatewayHost;
            if (string.IsNullOrWhiteSpace(currentGatewayHost))
            {
                currentGatewayHost = requestedGatewayHost ?? string.Empty;
            }

            string fallbackGatewayHost = AppConstants.GatewayFallbackHost;
            if (string.IsNullOrWhiteSpace(fallbackGatewayHost))
            {
                fallbackGatewayHost = _fallbackGatewayHost ?? string.Empty;
            }

            _primaryGatewayHost = string.IsNullOrWhiteSpace(currentGatewayHost)
                ? _primaryGatewayHost
                : currentGatewayHost;
            _fallbackGatewayHost = string.IsNullOrWhiteSpace(fallbackGatewayHost)
                ? _fallbackGatewayHost
                : fallbackGatewayHost;

            // Makes sure a usable port exists even when no connect call has set one yet.
            if (_gatewayPort <= 0)
            {
                _gatewayPort = AppConstants.GatewayPort;
            }

            _gatewayHost = _usingFallback && !string.IsNullOrWhiteSpace(_fallbackGatewayHost)
                ? _fallbackGatewayHost
                : _primaryGatewayHost;
        }

        /// <summary>
        /// Schedules one retry and increments _reconnectAttempt. A failed retry reschedules through
        /// the connect call, so the delay grows with each failure.
        /// </summary>
        private void StartReconnectTimer()
        {
            StopReconnectTimer();

            int delaySeconds;
            if (_reconnectAttempt >= ReconnectStormThreshold)
            {
                // Storm mode: too many rapid failures, throttle to prevent PC lag
                delaySeconds = ReconnectStormDelaySeconds;
                Log.Warning($"[Gateway] Reconnect storm detected ({_reconnectAttempt} attempts), backing off {delaySeconds}s");
            }
            else
            {
                // Shift is capped at 4, so the largest doubling is ×16. Example: attempt 2 gives
                // 5×4 = 20 seconds, and attempt 6 gives min(80, 60) = 60 seconds.
                delaySeconds = Math.Min(ReconnectBaseDelaySeconds * (1 << Math.Min(_reconnectAttempt, 4)), ReconnectMaxDelaySeconds);
            }
            _reconnectAttempt++;
            Console.WriteLine($"[Gateway] Will retry connection in {delaySeconds} seconds... (attempt #{_reconnectAttempt})");

            // One-shot timer, since the period is infinite. The callback is async void, so
            // exceptions from the connect call are handled inside it.
            _reconnectTimer = new System.Threading.Timer(async (_) =>
            {
                // The retry is abandoned after Dispose, or when no host was ever resolved.
                if (_isDisposed || string.IsNullOrEmpty(_gatewayHost))
                    return;

                try
                {
                    Console.WriteLine($"[Gateway] Attempting to reconnect (attempt #{_reconnectAttempt})...");

                    if (_isAnonymous)
                    {
                        await ConnectAnonymousAsync(_gatewayHost, _gatewayPort);
                        return;
                    }

                    // Reuses the stored login ID, so a retry registers the same identity as the
                    // last explicit connect.
                    await ConnectAndRegisterAsync(_gatewayHost, _gatewayPort, _loginId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Gateway] Reconnect error: {ex.Message}");
                    if (!_isDisposed)
                    {
                        // This reschedule is needed only when the connect call throws. Ordinary
                        // failures already reschedule inside it.
                        StartReconnectTimer();
                    }
                }
            }, null, TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);
        }

        private void StopReconnectTimer()
        {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        /// <summary>
        /// Starts 1-minute heartbeat timer to keep Gateway lastSeen fresh.
        /// </summary>
        private void StartHeartbeatTimer()
        {
            StopHeartbeatTimer();

            // First tick fires one interval after start, then every minute. Ticks are skipped
            // while disconnected or after Dispose, and send errors are only logged.
            _heartbeatTimer = new System.Threading.Timer(_ =>
            {
                if (_isDisposed || !_gateway.IsConnected)
                    return;

                try
                {
                    _gateway.SendHeartbeat();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Gateway] Heartbeat failed: {ex.Message}");
                }
            }, null, HeartbeatInterval, HeartbeatInterval);

            Console.WriteLine($"[Gateway] Heartbeat timer started ({HeartbeatInterval.TotalMinutes:0} minute interval)");
        }

        private void StopHeartbeatTimer()
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        public void Dispose()
        {
            // Set first so timer callbacks already running return early and do not start new
            // connects.
            _isDisposed = true;
            StopHeartbeatTimer();
            StopReconnectTimer();
            // Unsubscribe events before disposing
            if (_gateway != null)
            {
                // Removed before the client is disposed, so no disconnect notification from that
                // point on can reach OnDisconnected and schedule a retry.
                _gateway.OnDisconnected -= OnDisconnected;
            }
            _gateway?.Dispose();
            Console.WriteLine("[Gateway] Manager disposed");
        }

        /// <summary>
        /// Login ID from the last connect call. It is null after an anonymous connect.
        /// </summary>
        private string? _loginId; // Store for reconnection

        /// <summary>
        /// Get hardware-bound device ID with optional file suffix.
        /// Base ID is SHA1-hashed from hostname, MAC, and hardware UUID.
        /// Suffix is read from config.json for recovery scenarios.
        /// </summary>
        private static string GetOrCreateDeviceId()
        {
            try
            {
                // Config location
                string configParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Guest3");
                // Only the folder is created, so a first run without a config file still proceeds.
                Directory.CreateDirectory(configParent);
                string configPath = Path.Combine(configParent, "config.json");

                // Get base device ID (hardware-derived, immutable)
                string baseDeviceId = GenerateBaseDeviceId();

                // Read suffix from config file (for recovery)
                string suffix = "";
                if (File.Exists(configPath))
                {
                    try
                    {
                        var json = File.ReadAllText(configPath);
                        // The file must be a JSON object with only string values. Anything else
                        // throws and is swallowed, leaving the suffix empty.
                        var config = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        if (config != null && config.TryGetValue("suffix", out var existingSuffix))
                        {
                            suffix = existingSuffix ?? "";
                        }
                    }
                    catch { }
                }

                string finalDeviceId = baseDeviceId + suffix;

                Console.WriteLine($"[DeviceId] Base: {baseDeviceId}");
                if (!string.IsNullOrEmpty(suffix))
                    Console.WriteLine($"[DeviceId] Suffix: {suffix}");
                Console.WriteLine($"[DeviceId] Final: {finalDeviceId}");

                return finalDeviceId;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceId] Error: {ex.Message}");
                // Fallback ID used when anything outside the config parse fails, such as creating
                // the folder.
                return "guest3_" + Environment.MachineName;
            }
        }

        /// <summary>
        /// Generate base device ID from hardware (SHA1 hashed).
        /// </summary>
        private static string GenerateBaseDeviceId()
        {
            try
            {
                string hostname = Environment.MachineName;
                string mac = GetMacAddressForDeviceId();
                // An empty UUID still produces a defined hash input, so a WMI failure changes the
                // ID but does not stop it.
                string hardwareUuid = GetSystemUUID();

                using var sha1 = System.Security.Cryptography.SHA1.Create();
                string raw = $"GUEST:{hostname}:{mac}:{hardwareUuid}";
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return Convert.ToBase64String(hash).Replace("+", "").Replace("/", "").Replace("=", "");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceId] Hash error: {ex.Message}");
                return "guest3_" + Environment.MachineName;
            }
        }

        /// <summary>
        /// Get first active network MAC for device ID generation.
        /// </summary>
        private static string GetMacAddressForDeviceId()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch { }
            return "000000000000";
        }

        /// <summary>
        /// Get the system UUID from WMI (Win32_ComputerSystemProduct.UUID).
        /// </summary>
        private static string GetSystemUUID()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var products = searcher.Get();
                foreach (ManagementBaseObject product in products)
                {
                    // Each returned WMI object is disposed even though only the first one is read.
                    using (product)
                    {
                        return product["UUID"]?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceId] System UUID unavailable: {ex.Message}");
            }
            return "";
        }
        #endregion

        #region Broadcasting

        /// <summary>
        /// Send update to all Guests in a franchise via broadcasting.
        /// </summary>
        public void SendUpdateToFranchise(string franchiseId, string base64Data)
        {
            Console.WriteLine($"[Gateway] Sending update to FranchiseId: {franchiseId}");
            _gateway.SendBroadcastUpdate(franchiseId: franchiseId, uniqueId: null, base64Data: base64Data);
        }

        /// <summary>
        /// Send update to a specific Guest by UniqueId via broadcasting.
        /// </summary>
        public void SendUpdateToPC(long uniqueId, string base64Data)
        {
            Console.WriteLine($"[Gateway] Sending update to UniqueId: {uniqueId}");
            _gateway.SendBroadcastUpdate(franchiseId: null, uniqueId: uniqueId, base64Data: base64Data);
        }
        #endregion
    }
}
