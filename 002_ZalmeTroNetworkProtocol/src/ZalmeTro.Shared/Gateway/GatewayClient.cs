/*
 * Keeps one TCP connection to a gateway and exchanges newline-terminated JSON objects of the form
 * {event, data, meta} over it. ConnectAsync opens the socket and starts a background receive
 * thread tagged with a connection epoch. That thread decodes UTF-8 bytes, splits them on newlines
 * and hands each line to ProcessMessage, which dispatches on the event name and raises the
 * matching C# event. The public send methods build dictionary payloads and all go through
 * SendEvent, which serializes and writes under one lock so concurrent callers cannot interleave
 * lines. Status-changing messages are stamped with shared transition metadata (session, attempt
 * and lease ids plus a rising state version), and that metadata is cleared whenever a connection
 * ends, with OnDisconnected raised at most once per epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Instances are meant to be reused across reconnects: each successful ConnectAsync replaces
    /// the socket, stream and receive thread, and the epoch counters keep notifications from
    /// different connections apart.
    /// </summary>
    public sealed class GatewayClient : IDisposable
    {
        /// <summary>
        /// Replaced with a fresh TcpClient on every connect attempt; closed by Disconnect or by the
        /// reconnect path in ConnectAsync.
        /// </summary>
        private TcpClient? _client;
        /// <summary>
        /// Shared stream used by SendEvent for writes; the receive thread reads from its own
        /// captured copy instead of this field.
        /// </summary>
        private NetworkStream? _stream;
        /// <summary>
        /// Background reader for the current connection; Disconnect waits briefly on it unless
        /// Disconnect is running on that very thread.
        /// </summary>
        private Thread? _receiveThread;
        /// <summary>
        /// Cleared before sockets are closed so the receive loop treats the resulting read
        /// exception as a local shutdown instead of reporting it as an error.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Kept as an int so Interlocked.CompareExchange can use it as a gate: 1 while a
        /// ConnectAsync call is in progress, 0 otherwise.
        /// </summary>
        private int _isConnecting;
        /// <summary>
        /// Held across serialize, write and flush so that two threads sending at once each produce
        /// one whole JSON line on the wire.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Incremented once per successful connect; each receive loop captures its own value and
        /// stops as soon as this field moves past it.
        /// </summary>
        private int _connectionEpoch;
        /// <summary>
        /// Highest epoch for which OnDisconnected has fired; RaiseDisconnectedOnce only fires for
        /// epochs greater than this.
        /// </summary>
        private int _lastDisconnectedEpoch;
        /// <summary>
        /// Guards the five transition fields below, which are read and written from both caller
        /// threads and the receive thread.
        /// </summary>
        private readonly object _transitionMetaLock = new object();
        /// <summary>
        /// Zero after a reset; BuildTransitionMeta raises it to 1 on its first call and by one on
        /// each later call.
        /// </summary>
        private long _transitionStateVersion;
        /// <summary>
        /// An empty value here means no session has been started; BuildTransitionMeta fills it on
        /// demand, and the in-use status update checks it to decide whether to start one.
        /// </summary>
        private string _transitionSessionId = string.Empty;
        private string _transitionAttemptId = string.Empty;
        private string _transitionLeaseId = string.Empty;
        /// <summary>
        /// MinValue after a reset; pushed to now plus the lease duration on every
        /// BuildTransitionMeta call, whether or not the lease id changed.
        /// </summary>
        private DateTimeOffset _transitionLeaseExpiresAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Lease window in seconds added to the current UTC time each time transition metadata is
        /// built.
        /// </summary>
        private const int TransitionLeaseDurationSeconds = 90;
        
        /// <summary>
        /// Both conditions must hold: the local flag drops as soon as teardown begins, while
        /// TcpClient.Connected only reflects the socket state as of its last operation.
        /// </summary>
        public bool IsConnected => _isConnected && _client?.Connected == true;
        /// <summary>
        /// Zero until the gateway sends a usable uniqueId event; it is not cleared on disconnect,
        /// so it keeps the last assigned id across reconnects.
        /// </summary>
        public long UniqueId { get; private set; }
        /// <summary>
        /// Null until a string-valued publicip event arrives; like UniqueId, it survives
        /// disconnects.
        /// </summary>
        public string? PublicIp { get; private set; }
        
        /// <summary>
        /// Events raised from ProcessMessage run on the background receive thread, so handlers must
        /// marshal to any UI thread themselves, and no further input is read until they return.
        /// </summary>
        public event Action<long>? OnUniqueIdReceived;
        public event Action<string>? OnPublicIpReceived;
        public event Action<PeerInfo>? OnTryConnect;
        public event Action<PeerInfo>? OnGetClientInfo;
        /// <summary>
        /// ProcessMessage passes an empty string as the first argument; only the numeric idle
        /// client id carries information.
        /// </summary>
        public event Action<string, long>? OnIdleClientAssigned;
        public event Action? OnPingReceived;
        public event Action<long>? OnTimeResponse;
        public event Action<List<ServerInfo>>? OnServerListReceived;
        public event Action<string, List<PcInfo>>? OnPcsByFranchiseReceived;
        public event Action<string, string>? OnUpdateCommand;                // (updateUrl, version)
        public event Action<string>? OnUpdateFileTransfer;                   // (base64 data)
        public event Action<ConnectCommandData>? OnConnectCommand;           // 연결 명령 수신
        public event Action<ConnectInfo>? OnConnectInfo;                    // ConnectInfo 수신 (IP:Port)
        public event Action<ForceDisconnectData>? OnForceDisconnect;         // 강제 연결 종료
        public event Action<ZalmetroCommandData>? OnZalmetroCommand;           // ZALMETRO 운영 명령 수신
        /// <summary>
        /// Raised only for error events whose data is a JSON object; OnError is raised right after
        /// it with a single message chosen from the same fields.
        /// </summary>
        public event Action<GatewayDecisionError>? OnErrorDetailed;
        /// <summary>
        /// Also raised for connection, receive and send failures, and for a negative idle-client
        /// response, so it is not limited to gateway error events.
        /// </summary>
        public event Action<string>? OnError;
        /// <summary>
        /// Raised at most once per connection epoch, whichever of Disconnect or the ending receive
        /// loop reaches RaiseDisconnectedOnce first.
        /// </summary>
        public event Action? OnDisconnected;
        
        /// <summary>
        /// Returns true immediately when a connection already exists, without comparing host or
        /// port; returns false when another attempt holds the gate or when the connect throws, in
        /// which case OnError carries the reason.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port)
        {
            if (IsConnected)
            {
                Console.WriteLine($"[Gateway] Connect skipped - already connected to {host}:{port}");
                return true;
            }

            // Only the caller that swaps 0 to 1 proceeds; a concurrent caller sees 1 and returns
            // false at once instead of waiting for the other attempt to finish.
            if (Interlocked.CompareExchange(ref _isConnecting, 1, 0) != 0)
            {
                Console.WriteLine($"[Gateway] Connect skipped - connection attempt already in progress for {host}:{port}");
                return false;
            }

            try
            {
                // Re-checked after winning the gate because a connection may have become live
                // since the first check; the old socket is then torn down and its transition
                // metadata cleared before a new one is opened.
                if (IsConnected)
                {
                    // Set before closing so the old receive loop, which is unblocked by the close,
                    // does not report the resulting exception through OnError.
                    _isConnected = false;
                    try { _stream?.Close(); } catch { }
                    try { _client?.Close(); } catch { }
                    ResetTransitionMeta();
                }

                // A fresh client per attempt, since a closed TcpClient cannot be reconnected.
                _client = new TcpClient();
                await _client.ConnectAsync(host, port);
                _stream = _client.GetStream();
                // Captured in a local so the new thread keeps reading this connection's stream
                // even if a later connect replaces the field.
                var stream = _stream;

                // Set before the epoch is bumped and the thread started, because ReceiveLoop
                // checks this flag on its very first pass and would exit at once if it were still
                // false.
                _isConnected = true;
                // For example, the first connect yields epoch 1 and a later reconnect yields 2,
                // after which any loop still holding 1 leaves its while condition.
                var connectionEpoch = Interlocked.Increment(ref _connectionEpoch);
                // Marked as a background thread so an open connection does not keep the process
                // alive on exit.
                _receiveThread = new Thread(() => ReceiveLoop(connectionEpoch, stream))
                {
                    IsBackground = true,
                    Name = "GatewayClient-Receive"
                };
                _receiveThread.Start();

                Console.WriteLine($"[Gateway] Connected to {host}:{port}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Gateway] Connection failed: {ex.Message}");
                OnError?.Invoke($"Connection failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Released in finally so a failed attempt does not leave the gate closed and block
                // every later ConnectAsync call.
                Interlocked.Exchange(ref _isConnecting, 0);
            }
        }
        
        /// <summary>
        /// Safe to call repeatedly: closing an already closed stream or client is tolerated, and
        /// the epoch check below keeps OnDisconnected from firing twice for the same connection.
        /// </summary>
        public void Disconnect()
        {
            // Read before closing so the notification below names the connection that is being
            // shut down.
            var connectionEpoch = Volatile.Read(ref _connectionEpoch);
            _isConnected = false;
            // Closing the stream and client unblocks the receive thread's blocking Read with an
            // exception, which it ignores because the flag was just cleared.
            _stream?.Close();
            _client?.Close();
            
            // Skipped when Disconnect runs on the receive thread itself, for example after a send
            // failure inside an event handler, since that thread would otherwise wait out the
            // timeout on itself.
            if (_receiveThread != null && _receiveThread != Thread.CurrentThread)
            {
                // Waits at most one second; if the thread is still running afterwards, Disconnect
                // continues anyway.
                _receiveThread.Join(1000);
            }

            // An epoch of 0 means no connection was ever established, so there is nothing to
            // announce.
            if (connectionEpoch > 0)
            {
                RaiseDisconnectedOnce(connectionEpoch);
            }

            // Cleared again even when RaiseDisconnectedOnce already did it, which covers the path
            // where the notification for this epoch had already been sent.
            ResetTransitionMeta();
        }
        
        /// <summary>
        /// Disposal is just a disconnect; the instance can still be connected again afterwards
        /// because nothing here marks it as disposed.
        /// </summary>
        public void Dispose() => Disconnect();
        
        #region Send Commands
        
        /// <summary>
        /// Sent under the same event name the gateway uses for its id reply, so registration and
        /// the uniqueId response share one name; five base fields are always present and the rest
        /// are added only when they carry a value.
        /// </summary>
        public void RegisterDevice(DeviceInfo info)
        {
            var data = new Dictionary<string, object>
            {
                ["deviceId"] = info.DeviceId,
                ["loginId"] = info.LoginId,
                ["insideip"] = info.InsideIp,
                ["mac"] = info.Mac,
                ["version"] = info.Version
            };
            
            // Optional fields
            if (info.LoginNum.HasValue) data["loginNum"] = info.LoginNum.Value;
            // A port of zero or less is treated as absent and left out of the payload.
            if (info.Port > 0) data["port"] = info.Port;
            if (!string.IsNullOrEmpty(info.GpuName)) data["gpuName"] = info.GpuName;
            if (!string.IsNullOrEmpty(info.StoreName)) data["storeName"] = info.StoreName;
            if (!string.IsNullOrEmpty(info.Region)) data["region"] = info.Region;
            if (info.Latitude.HasValue) data["latitude"] = info.Latitude.Value;
            if (info.Longitude.HasValue) data["longitude"] = info.Longitude.Value;
            // Always included, so the gateway sees an explicit false rather than a missing key.
            data["isInUse"] = info.IsInUse;
            if (info.ConnectedGuestUniqueId > 0) data["connectedGuestUniqueId"] = info.ConnectedGuestUniqueId;
            if (!string.IsNullOrWhiteSpace(info.TransportProtocol)) data["transportProtocol"] = info.TransportProtocol;
            if (!string.IsNullOrWhiteSpace(info.AllocationState)) data["allocationState"] = info.AllocationState;
            if (!string.IsNullOrEmpty(info.ClientVersion)) data["client_version"] = info.ClientVersion;
            
            // SendEvent drops the message silently when not connected, so the log line below is
            // printed even if nothing was sent.
            SendEvent("uniqueId", data);
            Console.WriteLine($"[Gateway] RegisterDevice: {info.DeviceId}, IsInUse={info.IsInUse}, GuestId={info.ConnectedGuestUniqueId}, Transport={info.TransportProtocol ?? "-"}, AllocationState={info.AllocationState ?? "-"}");
        }
        
        /// <summary>
        /// The answer arrives as getIdleClientIdResponse and surfaces as OnIdleClientAssigned on
        /// success or OnError otherwise.
        /// </summary>
        public void RequestIdleClient(string loginId)
        {
            SendEvent("getIdleClientId", new Dictionary<string, object> { ["loginId"] = loginId });
            Console.WriteLine($"[Gateway] RequestIdleClient: {loginId}");
        }
        
        /// <summary>
        /// The gateway's tryConnect messages travel the other way with the same field names and are
        /// parsed by ParsePeerInfo.
        /// </summary>
        public void TryConnect(long srcUniqueId, long destUniqueId, int port)
        {
            SendEvent("tryConnect", new Dictionary<string, object>
            {
                ["srcUniqueId"] = srcUniqueId,
                ["destUniqueId"] = destUniqueId,
                ["port"] = port
            });
            Console.WriteLine($"[Gateway] TryConnect: {srcUniqueId} -> {destUniqueId}");
        }
        
        /// <summary>
        /// The reply uses the same event name and is parsed by ParsePeerInfo before OnGetClientInfo
        /// is raised.
        /// </summary>
        public void GetClientInfo(long uniqueId)
        {
            SendEvent("GetClientInfo", new Dictionary<string, object>
            {
                ["uniqueId"] = uniqueId
            });
            Console.WriteLine($"[Gateway] GetClientInfo: {uniqueId}");
        }
        
        /// <summary>
        /// Passes false for a new attempt, so existing session, attempt and lease ids are reused
        /// and only missing ones are generated; the state version still rises and the lease expiry
        /// moves forward.
        /// </summary>
        public void UpdateConnectionStatus()
        {
            // For example, right after a tryConnectLogin at state version 1, this call reuses its
            // ids and sends state version 2.
            var meta = BuildTransitionMeta("tryConnectionUpdate", false);
            SendEvent("tryConnectionUpdate", new Dictionary<string, object>(), meta.ToPayload());
        }
        
        /// <summary>
        /// Called automatically by ProcessMessage whenever a ping arrives, so callers rarely need
        /// to use it directly.
        /// </summary>
        public void SendPong()
        {
            SendEvent("pong", null);
        }

        /// <summary>
        /// The reply is a timeResponse whose gateUtcTicks value is passed to OnTimeResponse.
        /// </summary>
        public void RequestTime()
        {
            SendEvent("timeRequest", null);
        }
        
        /// <summary>
        /// 하트비트 전송 (연결 유지 및 서버에 클라이언트 존재 알림)
        /// </summary>
        public void SendHeartbeat()
        {
            // Checked here, unlike most senders, only so the skip can be logged; SendEvent would
            // otherwise drop the heartbeat silently.
            if (!IsConnected)
            {
                Console.WriteLine("[Gateway] Cannot send heartbeat - not connected");
                return;
            }
            
            // The timestamp is Unix time in milliseconds, unlike the activity and snapshot events,
            // which send DateTime values that System.Text.Json writes as ISO 8601 strings.
            SendEvent("heartbeat", new Dictionary<string, object>
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            Console.WriteLine("[Gateway] Heartbeat sent");
        }

        public void SendActivity(string processName, DateTime timestamp)
        {
            // Returns without logging when offline, so activity reports made during a disconnect
            // are lost rather than queued.
            if (!IsConnected)
            {
                return;
            }

            SendEvent("activity", new Dictionary<string, object>
            {
                ["processName"] = processName,
                ["timestamp"] = timestamp
            });
        }

        /// <summary>
        /// 실행 중인 프로세스 이름 목록을 Gateway에 보고한다.
        /// </summary>
        public void SendProcessScan(List<string> processNames)
        {
            if (!IsConnected)
            {
                return;
            }

            // The list is serialized as a JSON array of strings; a null list would be sent as JSON
            // null.
            SendEvent("process_scan", new Dictionary<string, object>
            {
                ["processNames"] = processNames
            });
        }

        /// <summary>
        /// 추적 대상 프로세스별 개수 스냅샷을 Gateway에 보고한다.
        /// </summary>
        public void SendTrackedProcessSnapshot(List<GatewayTrackedProcessCount> processCounts)
        {
            if (!IsConnected)
            {
                return;
            }

            // A null list counts as empty, and null entries, blank names and counts of zero or
            // less are dropped; for example [("a",3), ("b",0), null] becomes a single entry for
            // "a".
            var normalized = (processCounts ?? new List<GatewayTrackedProcessCount>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ProcessName) && item.Count > 0)
                .Select(item => new Dictionary<string, object>
                {
                    ["processName"] = item.ProcessName,
                    ["count"] = item.Count
                })
                .ToList();

            // Sent even when nothing survives the filter, in which case processCounts is an empty
            // array.
            SendEvent("tracked_process_snapshot", new Dictionary<string, object>
            {
                ["processCounts"] = normalized,
                ["timestamp"] = DateTime.UtcNow
            });
        }
        
        /// <summary>
        /// The answer is a serverListResponse, parsed in ProcessMessage into ServerInfo objects for
        /// OnServerListReceived.
        /// </summary>
        public void RequestServerList(string userId, string token)
        {
            SendEvent("requestServerList", new Dictionary<string, object>
            {
                ["userId"] = userId,
                ["token"] = token
            });
        }
        
        /// <summary>
        /// 접속 요청 (세션 인증 포함)
        /// </summary>
        public void RequestConnectWithAuth(
            long targetUniqueId,
            string sessionToken,
            string? producerVersion = null,
            int? deviceEpoch = null,
            Dictionary<string, object?>? capabilities = null)
        {
            // A blank token gives no hint, so BuildTransitionMeta falls back to a random session
            // id; otherwise the meta session id is derived from the token's hash rather than from
            // the token text.
            var sessionHint = string.IsNullOrWhiteSpace(sessionToken)
                ? null
                : $"session-{Math.Abs(sessionToken.GetHashCode())}";
            // Starting a new attempt replaces the session, attempt and lease ids on every call, so
            // each login request opens a fresh transition context.
            var meta = BuildTransitionMeta("tryConnectLogin", true, sessionHint);
            
            var data = new Dictionary<string, object>
            {
                ["targetUniqueId"] = targetUniqueId,
                ["sessionToken"] = sessionToken
            };
            if (!string.IsNullOrWhiteSpace(producerVersion))
            {
                data["producerVersion"] = producerVersion;
            }
            if (deviceEpoch.HasValue)
            {
                data["deviceEpoch"] = deviceEpoch.Value;
            }
            // An empty capabilities dictionary is left out rather than sent as an empty object.
            if (capabilities != null && capabilities.Count > 0)
            {
                data["capabilities"] = capabilities;
            }

            // Unlike the rebind below, this request carries transition meta alongside its data.
            SendEvent("tryConnectLogin", data, meta.ToPayload());
        }

        /// <summary>
        /// 기존 게스트 세션의 재바인딩(pc_session_id, lease)을 Gateway에 요청한다.
        /// </summary>
        public void SendGuestSessionRebind(
            long targetUniqueId,
            string sessionToken,
            int pcSessionId,
            string? leaseId = null,
            string? leaseExpiresAt = null,
            string? producerVersion = null)
        {
            // Invalid input returns silently: nothing is sent and nothing is logged, so callers
            // get no signal that the rebind was skipped.
            if (targetUniqueId <= 0 || string.IsNullOrWhiteSpace(sessionToken) || pcSessionId <= 0)
            {
                return;
            }

            // Blank lease values are sent as explicit JSON nulls rather than omitted, which the
            // nullable value type of this dictionary allows.
            var data = new Dictionary<string, object?>
            {
                ["targetUniqueId"] = targetUniqueId,
                ["sessionToken"] = sessionToken,
                ["pcSessionId"] = pcSessionId,
                ["leaseId"] = string.IsNullOrWhiteSpace(leaseId) ? null : leaseId,
                ["leaseExpiresAt"] = string.IsNullOrWhiteSpace(leaseExpiresAt) ? null : leaseExpiresAt
            };
            if (!string.IsNullOrWhiteSpace(producerVersion))
            {
                data["producerVersion"] = producerVersion;
            }

            // Sent without meta, so the transition state is neither read nor advanced by a rebind.
            SendEvent("guestSessionRebind", data);
            Console.WriteLine($"[Gateway] GuestSessionRebind: targetUniqueId={targetUniqueId}, pcSessionId={pcSessionId}, leaseId={(string.IsNullOrWhiteSpace(leaseId) ? "-" : leaseId)}");
        }
        
        /// <summary>
        /// The reply is pcsByFranchiseResponse, which surfaces as OnPcsByFranchiseReceived with the
        /// echoed franchise id.
        /// </summary>
        public void RequestPcsByFranchiseId(string franchiseId)
        {
            SendEvent("requestPcsByFranchise", new Dictionary<string, object>
            {
                ["franchiseId"] = franchiseId
            });
        }
        
        /// <summary>
        /// Both targets are optional; for example (null, 0, data) sends only updateFileBase64,
        /// while ("f1", 7, data) sends all three fields.
        /// </summary>
        public void SendBroadcastUpdate(string? franchiseId, long? uniqueId, string base64Data)
        {
            var data = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(franchiseId)) data["franchiseId"] = franchiseId;
            // A unique id of zero or less is treated as no target and omitted.
            if (uniqueId.HasValue && uniqueId.Value > 0) data["uniqueId"] = uniqueId.Value;
            data["updateFileBase64"] = base64Data;
            
            SendEvent("broadcastUpdate", data);
        }

        /// <summary>
        /// Status comparison is case-insensitive, so "IN-USE" counts as in use; any other status
        /// ends the transition context after the message is sent.
        /// </summary>
        public void UpdateConnectionStatus(string status, long guestUniqueId = 0, string? transportProtocol = null, string? allocationState = null)
        {
            var isInUse = string.Equals(status, "in-use", StringComparison.OrdinalIgnoreCase);
            bool needsSessionStart;
            lock (_transitionMetaLock)
            {
                // A new session is started only when going in use with no session yet; after a
                // tryConnectLogin has set one, the in-use update reuses its ids.
                needsSessionStart = isInUse && string.IsNullOrWhiteSpace(_transitionSessionId);
            }

            var meta = BuildTransitionMeta("connectionStatusUpdate", needsSessionStart);
            // Missing transport or allocation values are sent as explicit JSON nulls, and
            // guestUniqueId is sent even when it is 0.
            var data = new Dictionary<string, object?>
            {
                ["status"] = status,
                ["guestUniqueId"] = guestUniqueId,
                ["transportProtocol"] = transportProtocol,
                ["allocationState"] = allocationState
            };

            SendEvent("connectionStatusUpdate", data, meta.ToPayload());
            Console.WriteLine($"[Gateway] ConnectionStatusUpdate: status={status}, guestUniqueId={guestUniqueId}, transportProtocol={transportProtocol ?? "-"}, allocationState={allocationState ?? "-"}, event_id={meta.EventId}, attempt_id={meta.AttemptId}, state_version={meta.StateVersion}");
            
            // The reset happens after the send, so this final message still carries the old ids
            // while the next in-use update starts from a clean state.
            if (!isInUse)
            {
                ResetTransitionMeta();
            }
        }

        public void UpdateAllocationState(string allocationState)
        {
            // A blank state is ignored without logging; valid updates are sent without transition
            // meta.
            if (string.IsNullOrWhiteSpace(allocationState))
            {
                return;
            }

            SendEvent("allocationStateUpdate", new Dictionary<string, object?>
            {
                ["allocationState"] = allocationState
            });
            Console.WriteLine($"[Gateway] AllocationStateUpdate: {allocationState}");
        }
        
        #endregion
        
        #region Receive Handling
        
        /// <summary>
        /// Messages without an event property and unknown event names are ignored. Required
        /// properties are read with GetProperty, so a missing field or wrong JSON type throws and
        /// is caught at the bottom, dropping only that one message while the receive loop keeps
        /// running.
        /// </summary>
        private void ProcessMessage(string json)
        {
            try
            {
                // The document is disposed when this method returns, which is why every handler
                // receives values already copied into plain objects rather than JsonElements.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                
                if (!root.TryGetProperty("event", out var eventProp))
                    return;
                
                var eventName = eventProp.GetString();
                // Data stays null when the property is absent; a JSON null still yields a value
                // whose kind is Null, which the kind checks below reject.
                var data = root.TryGetProperty("data", out var d) ? d : (JsonElement?)null;
                
                switch (eventName)
                {
                    case "uniqueId":
                        // Accepts a number or a numeric string, so 42 and "42" both give 42; any
                        // other form leaves the previous UniqueId in place, which is still raised
                        // if it was already positive.
                        if (data?.ValueKind == JsonValueKind.Number)
                        {
                            UniqueId = data.Value.GetInt64();
                        }
                        else if (data?.ValueKind == JsonValueKind.String && long.TryParse(data.Value.GetString(), out var parsedUniqueId))
                        {
                            UniqueId = parsedUniqueId;
                        }
                        // Ids of zero or less are never announced to subscribers.
                        if (UniqueId > 0)
                        {
                            OnUniqueIdReceived?.Invoke(UniqueId);
                        }
                        break;
                        
                    case "publicip":
                        // Non-string payloads are ignored, leaving PublicIp at its previous value.
                        if (data?.ValueKind == JsonValueKind.String)
                        {
                            PublicIp = data.Value.GetString();
                            OnPublicIpReceived?.Invoke(PublicIp!);
                        }
                        break;
                        
                    case "getIdleClientIdResponse":
                        if (data.HasValue)
                        {
                            // Both msg and, on success, idleClientId must be present; a missing
                            // one throws and the whole response is dropped by the outer catch.
                            var msg = data.Value.GetProperty("msg").GetString();
                            
                            // The comparison is exact and case-sensitive, so only "ok" counts as
                            // success.
                            if (msg == "ok")
                            {
                                var idleIdStr = data.Value.GetProperty("idleClientId").GetString();
                                // The id arrives as a string; a value that does not parse as a
                                // long is dropped without any event.
                                if (long.TryParse(idleIdStr, out var idleId))
                                {
                                    Console.WriteLine($"[Gateway] Idle client assigned: {idleId}");
                                    OnIdleClientAssigned?.Invoke("", idleId);
                                }
                            }
                            else
                            {
                                Console.WriteLine($"[Gateway] No idle client: {msg}");
                                OnError?.Invoke($"No idle client: {msg}");
                            }
                        }
                        break;
                        
                    case "tryConnect":
                        if (data.HasValue)
                        {
                            var peerInfo = ParsePeerInfo(data.Value);
                            Console.WriteLine($"[Gateway] TryConnect received: {peerInfo.SrcUniqueId} -> {peerInfo.DestUniqueId}");
                            OnTryConnect?.Invoke(peerInfo);
                        }
                        break;
                        
                    case "GetClientInfo":
                        if (data.HasValue)
                        {
                            var peerInfo = ParsePeerInfo(data.Value);
                            Console.WriteLine($"[Gateway] GetClientInfo received: PC {peerInfo.DestUniqueId}");
                            OnGetClientInfo?.Invoke(peerInfo);
                        }
                        break;
                        
                    case "ping":
                        // The pong reply is sent only after all ping handlers return, and on the
                        // receive thread.
                        OnPingReceived?.Invoke();
                        SendPong();
                        break;

                    case "timeResponse":
                        // The reply is used only when gateUtcTicks is present and fits a 64-bit
                        // integer; anything else is ignored without logging.
                        if (data.HasValue &&
                            data.Value.TryGetProperty("gateUtcTicks", out var ticksProp) &&
                            ticksProp.TryGetInt64(out var gateTicks))
                        {
                            OnTimeResponse?.Invoke(gateTicks);
                        }
                        break;
                        
                    case "serverListResponse":
                        // The full raw message is logged before parsing, so the console output can
                        // get large for long server lists.
                        Console.WriteLine($"[Gateway] serverListResponse received, raw data: {json}");
                        if (data.HasValue && data.Value.TryGetProperty("servers", out var serversArr))
                        {
                            var servers = new List<ServerInfo>();
                            Console.WriteLine("[Gateway] Parsing servers array...");
                            foreach (var s in serversArr.EnumerateArray())
                            {
                                // Parse privateIp - can be single IP or comma-separated list
                                List<string>? parsedPrivateIps = null;
                                if (s.TryGetProperty("privateIp", out var privateIpProp))
                                {
                                    var privateIpStr = privateIpProp.GetString();
                                    if (!string.IsNullOrWhiteSpace(privateIpStr))
                                    {
                                        // Split by comma and trim whitespace
                                        parsedPrivateIps = privateIpStr
                                            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                            .ToList();
                                        Console.WriteLine($"[Gateway] Parsed privateIps: {string.Join(", ", parsedPrivateIps)}");
                                    }
                                }
                                
                                var server = new ServerInfo
                                {
                                    UniqueId = s.GetProperty("uniqueId").GetInt64(),
                                    Name = s.GetProperty("name").GetString() ?? "Unknown",
                                    IpAddress = s.GetProperty("ipAddress").GetString() ?? "0.0.0.0",
                                    PrivateIps = parsedPrivateIps,
                                    Port = s.TryGetProperty("port", out var port) ? port.GetInt32() : 7555,
                                    Status = s.TryGetProperty("status", out var status) ? status.GetString() ?? "online" : "online",
                                    PcNumber = s.TryGetProperty("pcNumber", out var pcNum) ? pcNum.GetInt32() : 0,
                                    StoreName = s.TryGetProperty("storeName", out var storeName) ? storeName.GetString() ?? "" : "",
                                    Region = s.TryGetProperty("region", out var region) ? region.GetString() ?? "" : "",
                                    Latitude = s.TryGetProperty("latitude", out var lat) ? lat.GetDouble() : 0,
                                    Longitude = s.TryGetProperty("longitude", out var lng) ? lng.GetDouble() : 0,
                                    GpuName = s.TryGetProperty("gpuName", out var gpuName) ? gpuName.GetString() ?? "" : "",
                                    AllocationState = s.TryGetProperty("allocationState", out var allocState) ? allocState.GetString() ?? "" : ""
                                };
                                servers.Add(server);
                                Console.WriteLine($"[Gateway] Added server: {server.Name}, IP={server.IpAddress}, Port={server.Port}, PrivateIPs={parsedPrivateIps?.Count ?? 0}");
                            }
                            Console.WriteLine($"[Gateway] Server list received: {servers.Count} servers");
                            OnServerListReceived?.Invoke(servers);
                        }
                        else
                        {
                            // Only logged; no event fires, so listeners never learn the request
                            // went unanswered.
                            Console.WriteLine("[Gateway] serverListResponse has no 'servers' property!");
                        }
                        break;
                        
                    case "pcsByFranchiseResponse":
                        if (data.HasValue)
                        {
                            // franchiseId and pcs are required, as are uniqueId, publicIp and port
                            // on each entry; one bad entry drops the whole response rather than
                            // just that PC.
                            var franchiseId = data.Value.GetProperty("franchiseId").GetString() ?? "";
                            var pcsArr = data.Value.GetProperty("pcs");
                            var pcs = new List<PcInfo>();
                            foreach (var p in pcsArr.EnumerateArray())
                            {
                                var pc = new PcInfo
                                {
                                    UniqueId = p.GetProperty("uniqueId").GetInt64(),
                                    PublicIp = p.GetProperty("publicIp").GetString() ?? "",
                                    Port = p.GetProperty("port").GetInt32(),
                                    LoginNum = p.TryGetProperty("loginNum", out var ln) ? ln.GetInt32() : 0,
                                    IsInUse = p.TryGetProperty("isInUse", out var iu) && iu.GetBoolean(),
                                    AllocationState = p.TryGetProperty("allocationState", out var allocState) ? allocState.GetString() ?? "" : ""
                                };
                                pcs.Add(pc);
                            }
                            Console.WriteLine($"[Gateway] PCs by franchise received: {franchiseId}, {pcs.Count} PCs");
                            OnPcsByFranchiseReceived?.Invoke(franchiseId, pcs);
                        }
                        break;
                        
                    case "updateCommand":
                        if (data.HasValue)
                        {
                            // updateUrl is required; an absent or JSON-null version becomes
                            // "latest".
                            var updateUrl = data.Value.GetProperty("updateUrl").GetString() ?? "";
                            var version = data.Value.TryGetProperty("version", out var v) ? v.GetString() ?? "latest" : "latest";
                            Console.WriteLine($"[Gateway] Update command received: {updateUrl} (v{version})");
                            OnUpdateCommand?.Invoke(updateUrl, version);
                        }
                        break;
                        
                    case "updateFileTransfer":
                        if (data.HasValue)
                        {
                            // The payload is logged only by its length because it carries a whole
                            // file as base64.
                            var base64Data = data.Value.GetProperty("updateFileBase64").GetString() ?? "";
                            Console.WriteLine($"[Gateway] Update file transfer received: {base64Data.Length} chars (base64)");
                            OnUpdateFileTransfer?.Invoke(base64Data);
                        }
                        break;
                        
                    case "connectCommand":
                        if (data.HasValue)
                        {
                            // Target id, address and port are required; the token is null when
                            // absent.
                            var connectCmd = new ConnectCommandData
                            {
                                TargetUniqueId = data.Value.GetProperty("targetUniqueId").GetInt64(),
                                TargetIp = data.Value.GetProperty("targetIp").GetString() ?? "",
                                TargetPort = data.Value.GetProperty("targetPort").GetInt32(),
                                Token = data.Value.TryGetProperty("token", out var tokenProp) ? tokenProp.GetString() : null
                            };
                            Console.WriteLine($"[Gateway] ConnectCommand received: Connect to {connectCmd.TargetIp}:{connectCmd.TargetPort} (UniqueId={connectCmd.TargetUniqueId})");
                            OnConnectCommand?.Invoke(connectCmd);
                        }
                        break;
                    
                    case "connectInfo":
                        if (data.HasValue)
                        {
                            // Only uniqueId, ip and port are required. Lease fields accept
                            // camelCase or snake_case keys, with camelCase taking precedence.
                            // Boolean fields are read only when the JSON value is true or false,
                            // so a string such as "true" yields false. Each capability flag
                            // re-reads the capabilities object and is false when that object or
                            // its key is missing.
                            var connectInfo = new ConnectInfo
                            {
                                TargetUniqueId = data.Value.GetProperty("uniqueId").GetInt64(),
                                // 공인 IP
                                Ip = data.Value.GetProperty("ip").GetString() ?? "",
                                // 사설 IP
                                InsideIp = data.Value.TryGetProperty("insideIp", out var insideIpProp) 
                                    ? insideIpProp.GetString() ?? "" 
                                    : "",
                                Port = data.Value.GetProperty("port").GetInt32(),
                                LoginNum = data.Value.TryGetProperty("loginNum", out var loginNum) ? loginNum.GetInt32() : 0,
                                Name = data.Value.TryGetProperty("name", out var name) ? name.GetString() : null,
                                Token = data.Value.TryGetProperty("token", out var token) ? token.GetString() : null,
                                AllowedMinutes = data.Value.TryGetProperty("allowedMinutes", out var minutes) ? minutes.GetInt32() : 0,
                                SessionId = data.Value.TryGetProperty("sessionId", out var sessionId) ? sessionId.GetInt32() : 0,
                                LeaseId = data.Value.TryGetProperty("leaseId", out var leaseIdProp)
                                    ? leaseIdProp.GetString()
                                    : (data.Value.TryGetProperty("lease_id", out var leaseIdSnakeProp) ? leaseIdSnakeProp.GetString() : null),
                                LeaseExpiresAt = data.Value.TryGetProperty("leaseExpiresAt", out var leaseExpiresAtProp)
                                    ? leaseExpiresAtProp.GetString()
                                    : (data.Value.TryGetProperty("lease_expires_at", out var leaseExpiresAtSnakeProp) ? leaseExpiresAtSnakeProp.GetString() : null),
                                DeviceEpoch = data.Value.TryGetProperty("deviceEpoch", out var deviceEpochProp) && deviceEpochProp.ValueKind != JsonValueKind.Null
                                    ? deviceEpochProp.GetInt32()
                                    : null,
                                RebootRequired = data.Value.TryGetProperty("rebootRequired", out var rebootRequiredProp) &&
                                    (rebootRequiredProp.ValueKind == JsonValueKind.True || rebootRequiredProp.ValueKind == JsonValueKind.False)
                                    ? rebootRequiredProp.GetBoolean()
                                    : false,
                                AllocationBlockReason = data.Value.TryGetProperty("allocationBlockReason", out var allocationBlockReasonProp)
                                    ? allocationBlockReasonProp.GetString()
                                    : null,
                                FinalDecisionSource = data.Value.TryGetProperty("finalDecisionSource", out var finalDecisionSourceProp)
                                    ? finalDecisionSourceProp.GetString()
                                    : null,
                                CanonicalBlockReason = data.Value.TryGetProperty("canonicalBlockReason", out var canonicalBlockReasonProp)
                                    ? canonicalBlockReasonProp.GetString()
                                    : null,
                                DeviceEpochAuthoritySource = data.Value.TryGetProperty("deviceEpochAuthoritySource", out var authoritySourceProp)
                                    ? authoritySourceProp.GetString()
                                    : null,
                                Retriable = data.Value.TryGetProperty("retriable", out var retriableProp) &&
                                    (retriableProp.ValueKind == JsonValueKind.True || retriableProp.ValueKind == JsonValueKind.False)
                                    ? retriableProp.GetBoolean()
                                    : false,
                                ProducerVersion = data.Value.TryGetProperty("producerVersion", out var producerVersionProp)
                                    ? producerVersionProp.GetString()
                                    : null,
                                DecisionContractVersion = data.Value.TryGetProperty("decisionContractVersion", out var decisionVersionProp)
                                    ? decisionVersionProp.GetString()
                                    : null,
                                CapabilityDeviceEpoch = data.Value.TryGetProperty("capabilities", out var capabilitiesPropForEpoch) &&
                                    capabilitiesPropForEpoch.ValueKind == JsonValueKind.Object &&
                                    capabilitiesPropForEpoch.TryGetProperty("deviceEpoch", out var capabilityEpochProp) &&
                                    (capabilityEpochProp.ValueKind == JsonValueKind.True || capabilityEpochProp.ValueKind == JsonValueKind.False)
                                    ? capabilityEpochProp.GetBoolean()
                                    : false,
                                CapabilityStructuredDecision = data.Value.TryGetProperty("capabilities", out var capabilitiesPropForDecision) &&
                                    capabilitiesPropForDecision.ValueKind == JsonValueKind.Object &&
                                    capabilitiesPropForDecision.TryGetProperty("structuredDecision", out var capabilityDecisionProp) &&
                                    (capabilityDecisionProp.ValueKind == JsonValueKind.True || capabilityDecisionProp.ValueKind == JsonValueKind.False)
                                    ? capabilityDecisionProp.GetBoolean()
                                    : false,
                                CapabilityRebootLatch = data.Value.TryGetProperty("capabilities", out var capabilitiesPropForLatch) &&
                                    capabilitiesPropForLatch.ValueKind == JsonValueKind.Object &&
                                    capabilitiesPropForLatch.TryGetProperty("rebootLatch", out var capabilityLatchProp) &&
                                    (capabilityLatchProp.ValueKind == JsonValueKind.True || capabilityLatchProp.ValueKind == JsonValueKind.False)
                                    ? capabilityLatchProp.GetBoolean()
                                    : false
                            };
                            // Only a subset of the parsed fields is logged; subscribers receive
                            // the full object.
                            Console.WriteLine($"[Gateway] ConnectInfo received: PublicIp={connectInfo.Ip}, InsideIp={connectInfo.InsideIp}, Port={connectInfo.Port}, LoginNum={connectInfo.LoginNum}, AllowedMinutes={connectInfo.AllowedMinutes} (UniqueId={connectInfo.TargetUniqueId})");
                            OnConnectInfo?.Invoke(connectInfo);
                        }
                        break;
                    
                    case "error":
                        // A string payload raises OnError only. An object raises OnErrorDetailed,
                        // then OnError with the first non-blank of message, error and
                        // canonicalBlockReason, or "Gateway error" if all are blank; for example
                        // {"error":"busy"} gives "busy". Other payload kinds are ignored.
                        if (data?.ValueKind == JsonValueKind.String)
                        {
                            var err = data.Value.GetString();
                            Console.WriteLine($"[Gateway] Error: {err}");
                            OnError?.Invoke(err!);
                        }
                        else if (data?.ValueKind == JsonValueKind.Object)
                        {
                            var detailed = new GatewayDecisionError
                            {
                                Error = data.Value.TryGetProperty("error", out var errProp) ? errProp.GetString() : null,
                                Message = data.Value.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null,
                                FinalDecisionSource = data.Value.TryGetProperty("finalDecisionSource", out var finalSourceProp)
                                    ? finalSourceProp.GetString()
                                    : null,
                                CanonicalBlockReason = data.Value.TryGetProperty("canonicalBlockReason", out var canonicalReasonProp)
                                    ? canonicalReasonProp.GetString()
                                    : null,
                                DeviceEpochAuthoritySource = data.Value.TryGetProperty("deviceEpochAuthoritySource", out var epochSourceProp)
                                    ? epochSourceProp.GetString()
                                    : null,
                                Retriable = data.Value.TryGetProperty("retriable", out var retriableProp) &&
                                    (retriableProp.ValueKind == JsonValueKind.True || retriableProp.ValueKind == JsonValueKind.False)
                                    ? retriableProp.GetBoolean()
                                    : false
                            };

                            OnErrorDetailed?.Invoke(detailed);
                            var message = detailed.Message ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                message = detailed.Error ?? string.Empty;
                            }
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                message = detailed.CanonicalBlockReason ?? string.Empty;
                            }
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                message = "Gateway error";
                            }

                            Console.WriteLine($"[Gateway] Error: {message}");
                            OnError?.Invoke(message);
                        }
                        break;
                    
                    case "forceDisconnect":
                        if (data.HasValue)
                        {
                            // Defaults to 5 seconds; when both gracePeriod and gracePeriodSeconds
                            // are present, gracePeriod wins.
                            var gracePeriod = 5; // 기본값 5초
                            if (data.Value.TryGetProperty("gracePeriod", out var gp))
                            {
                                gracePeriod = gp.GetInt32();
                            }
                            else if (data.Value.TryGetProperty("gracePeriodSeconds", out var gps))
                            {
                                gracePeriod = gps.GetInt32();
                            }
                            
                            // Reason and message fall back to empty strings, while the mode and
                            // update URL stay null when absent.
                            var forceDiscData = new ForceDisconnectData
                            {
                                Reason = data.Value.TryGetProperty("reason", out var reasonProp) ? reasonProp.GetString() ?? "" : "",
                                Message = data.Value.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "",
                                DisconnectMode = data.Value.TryGetProperty("disconnectMode", out var disconnectModeProp)
                                    ? disconnectModeProp.GetString()
                                    : null,
                                GracePeriod = gracePeriod,
                                UpdateUrl = data.Value.TryGetProperty("updateUrl", out var updUrl) ? updUrl.GetString() : null
                            };
                            Console.WriteLine($"[Gateway] ForceDisconnect received: {forceDiscData.Message} (Reason: {forceDiscData.Reason}, Mode: {forceDiscData.DisconnectMode ?? "-"}, Grace: {forceDiscData.GracePeriod}s)");
                            OnForceDisconnect?.Invoke(forceDiscData);
                        }
                        break;

                    case "zalmetroCommand":
                        if (data.HasValue)
                        {
                            // The operation becomes an empty string when missing;
                            // requestedByAdminId is taken only from a JSON number, so a numeric
                            // string gives null.
                            var cmd = new ZalmetroCommandData
                            {
                                Operation = data.Value.TryGetProperty("operation", out var opProp)
                                    ? opProp.GetString() ?? ""
                                    : "",
                                JobId = data.Value.TryGetProperty("jobId", out var jobIdProp)
                                    ? jobIdProp.GetString()
                                    : null,
                                RequestedByAdminId = data.Value.TryGetProperty("requestedByAdminId", out var adminIdProp)
                                    && adminIdProp.ValueKind == JsonValueKind.Number
                                    ? adminIdProp.GetInt32()
                                    : null
                            };
                            Console.WriteLine($"[Gateway] ZalmetroCommand received: {cmd.Operation} (JobId={cmd.JobId ?? "-"})");
                            OnZalmetroCommand?.Invoke(cmd);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // JSON parse error - log but don't crash
                Console.WriteLine($"[Gateway] Message processing error: {ex.Message}");
                // The raw message is logged with the error so a dropped message can be traced
                // afterwards.
                Console.WriteLine($"[Gateway] Message: {json}");
            }
        }
        
        /// <summary>
        /// Unique ids accept a number or a numeric string; other forms leave those properties
        /// unset. The address key is lowercase publicip, and a present port must be an integer or
        /// GetInt32 throws, which drops the message in ProcessMessage.
        /// </summary>
        private PeerInfo ParsePeerInfo(JsonElement element)
        {
            var info = new PeerInfo();
            
            if (element.TryGetProperty("srcUniqueId", out var src))
            {
                if (src.ValueKind == JsonValueKind.Number)
                    info.SrcUniqueId = src.GetInt64();
                else if (src.ValueKind == JsonValueKind.String && long.TryParse(src.GetString(), out var srcL))
                    info.SrcUniqueId = srcL;
            }
            
            if (element.TryGetProperty("destUniqueId", out var dest))
            {
                if (dest.ValueKind == JsonValueKind.Number)
                    info.DestUniqueId = dest.GetInt64();
                else if (dest.ValueKind == JsonValueKind.String && long.TryParse(dest.GetString(), out var destL))
                    info.DestUniqueId = destL;
            }
            
            if (element.TryGetProperty("publicip", out var ip))
                info.PublicIp = ip.GetString() ?? "";
            
            if (element.TryGetProperty("port", out var port))
                info.Port = port.GetInt32();
            
            return info;
        }
        
        /// <summary>
        /// Runs on the background thread for one connection epoch; a null stream ends it at once,
        /// before any read and without raising OnDisconnected.
        /// </summary>
        private void ReceiveLoop(int connectionEpoch, NetworkStream? stream)
        {
            if (stream == null)
            {
                return;
            }

            // Each Read returns at most 8192 bytes, which may hold part of a message, several
            // messages, or a split UTF-8 character.
            var buffer = new byte[8192];
            var messageBuffer = new StringBuilder();
            // A stateful decoder carries an incomplete multi-byte UTF-8 sequence over to the next
            // read, so a character split across two reads is still decoded correctly.
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized by GetMaxCharCount so the chars decoded from one full read always fit without
            // a bounds check.
            var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            // Ends when the flag is cleared or a newer connection has bumped the epoch, but only
            // at the top of an iteration, so a loop blocked in Read waits until the read returns
            // or throws.
            while (_isConnected && connectionEpoch == Volatile.Read(ref _connectionEpoch))
            {
                try
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    // A zero-byte read means the remote side closed the connection in an orderly
                    // way.
                    if (bytesRead == 0)
                    {
                        Console.WriteLine("[Gateway] Server closed connection");
                        break;
                    }

                    var charCount = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);
                    messageBuffer.Append(charBuffer, 0, charCount);
                    DrainBufferedMessages(messageBuffer);
                }
                catch (Exception ex)
                {
                    // Errors are reported only while still marked connected; a local Disconnect
                    // clears the flag first, so the exception caused by its close stays silent.
                    if (_isConnected)
                    {
                        Console.WriteLine($"[Gateway] Receive error: {ex.Message}");
                        OnError?.Invoke($"Receive error: {ex.Message}");
                    }
                    break;
                }
            }
            
            // Reached on remote close, on error and on local shutdown alike, so every ending of
            // the loop funnels into the once-per-epoch notification.
            _isConnected = false;
            RaiseDisconnectedOnce(connectionEpoch);
        }

        /// <summary>
        /// Handles every complete line in the buffer and leaves any partial tail for the next read;
        /// for example "{a}\r\n{b" processes "{a}" and keeps "{b".
        /// </summary>
        private void DrainBufferedMessages(StringBuilder messageBuffer)
        {
            while (true)
            {
                var delimiterIndex = FindNewlineIndex(messageBuffer);
                if (delimiterIndex < 0)
                {
                    return;
                }

                var payloadLength = delimiterIndex;
                // One trailing carriage return is stripped so CRLF-terminated lines parse the same
                // as LF-terminated ones.
                if (payloadLength > 0 && messageBuffer[payloadLength - 1] == '\r')
                {
                    payloadLength--;
                }

                var message = payloadLength > 0
                    ? messageBuffer.ToString(0, payloadLength)
                    : string.Empty;

                // Blank lines are skipped but still removed from the buffer along with their
                // newline.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    ProcessMessage(message);
                }

                // Remove the processed line plus the terminating newline.
                messageBuffer.Remove(0, delimiterIndex + 1);
            }
        }

        /// <summary>
        /// Scans from the start of the buffer on each call and returns -1 when no complete line has
        /// arrived yet.
        /// </summary>
        private static int FindNewlineIndex(StringBuilder messageBuffer)
        {
            for (var i = 0; i < messageBuffer.Length; i++)
            {
                if (messageBuffer[i] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }
        
        /// <summary>
        /// A compare-and-swap loop: it fires only when the epoch is greater than the last one
        /// notified. With last notified 2, a call for 3 swaps in 3 and fires; a second call for 3,
        /// or a late call for 2, returns silently.
        /// </summary>
        private void RaiseDisconnectedOnce(int connectionEpoch)
        {
            if (connectionEpoch <= 0)
            {
                return;
            }

            while (true)
            {
                var lastNotified = Volatile.Read(ref _lastDisconnectedEpoch);
                if (lastNotified >= connectionEpoch)
                {
                    return;
                }

                // If another thread changed the value between the read and the swap, the loop
                // re-reads it and decides again, so two racing callers for the same epoch cannot
                // both fire.
                var swapped = Interlocked.CompareExchange(ref _lastDisconnectedEpoch, connectionEpoch, lastNotified);
                if (swapped == lastNotified)
                {
                    // Cleared before the event is raised so handlers already see an empty
                    // transition state if they reconnect or send from inside OnDisconnected.
                    ResetTransitionMeta();
                    Console.WriteLine("[Gateway] Disconnected");
                    OnDisconnected?.Invoke();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns all transition fields to their empty state, so the next BuildTransitionMeta call
        /// starts a fresh session with state version 1.
        /// </summary>
        private void ResetTransitionMeta()
        {
            lock (_transitionMetaLock)
            {
                _transitionStateVersion = 0;
                _transitionSessionId = string.Empty;
                _transitionAttemptId = string.Empty;
                _transitionLeaseId = string.Empty;
                _transitionLeaseExpiresAt = DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Under one lock it fills or replaces the ids, renews the lease and bumps the version,
        /// then returns a snapshot copy that later calls cannot change. A new attempt replaces all
        /// three ids, and otherwise only empty ones are generated; for example, the first call
        /// after a reset yields version 1 and an event id of the form "ev-&lt;name&gt;-1-" followed
        /// by 32 hex digits.
        /// </summary>
        private TransitionMetaContext BuildTransitionMeta(string eventName, bool startNewAttempt, string? sessionIdHint = null)
        {
            lock (_transitionMetaLock)
            {
                var now = DateTimeOffset.UtcNow;

                if (startNewAttempt || string.IsNullOrWhiteSpace(_transitionSessionId))
                {
                    // The hint is trimmed and used as is when present; otherwise a random GUID in
                    // the N format (32 hex digits, no hyphens) is used.
                    _transitionSessionId = !string.IsNullOrWhiteSpace(sessionIdHint)
                        ? sessionIdHint.Trim()
                        : $"session-{Guid.NewGuid():N}";
                }

                if (startNewAttempt || string.IsNullOrWhiteSpace(_transitionAttemptId))
                {
                    _transitionAttemptId = $"att-{Guid.NewGuid():N}";
                }

                if (startNewAttempt || string.IsNullOrWhiteSpace(_transitionLeaseId))
                {
                    _transitionLeaseId = $"lease-{Guid.NewGuid():N}";
                }
                _transitionLeaseExpiresAt = now.AddSeconds(TransitionLeaseDurationSeconds);

                // Math.Max keeps the result at 1 or more, so the first version after a reset is 1,
                // and each later call adds one.
                _transitionStateVersion = Math.Max(1, _transitionStateVersion + 1);
                var eventId = $"ev-{eventName}-{_transitionStateVersion}-{Guid.NewGuid():N}";

                return new TransitionMetaContext
                {
                    SessionId = _transitionSessionId,
                    AttemptId = _transitionAttemptId,
                    EventId = eventId,
                    StateVersion = _transitionStateVersion,
                    LeaseId = _transitionLeaseId,
                    LeaseExpiresAt = _transitionLeaseExpiresAt
                };
            }
        }

        /// <summary>
        /// Immutable in practice once built: its values are copied from the locked fields, so
        /// sending it never races with later updates to the transition state.
        /// </summary>
        private sealed class TransitionMetaContext
        {
            public string SessionId { get; set; } = string.Empty;
            public string AttemptId { get; set; } = string.Empty;
            public string EventId { get; set; } = string.Empty;
            public long StateVersion { get; set; }
            public string LeaseId { get; set; } = string.Empty;
            public DateTimeOffset LeaseExpiresAt { get; set; }

            /// <summary>
            /// The keys are snake_case, unlike the camelCase data fields, and the expiry uses the
            /// round-trip "o" format, an ISO 8601 string with the offset included.
            /// </summary>
            public Dictionary<string, object?> ToPayload()
            {
                return new Dictionary<string, object?>
                {
                    ["session_id"] = SessionId,
                    ["attempt_id"] = AttemptId,
                    ["event_id"] = EventId,
                    ["state_version"] = StateVersion,
                    ["lease_id"] = LeaseId,
                    ["lease_expires_at"] = LeaseExpiresAt.ToString("o")
                };
            }
        }
        
        /// <summary>
        /// Messages sent while offline are dropped without notice. On a failed write it raises
        /// OnError and then calls Disconnect, which closes the socket and leads to a single
        /// OnDisconnected; that teardown runs after the send lock has been released.
        /// </summary>
        private void SendEvent(string eventName, object? data, object? meta = null)
        {
            if (!IsConnected || _stream == null)
                return;
            
            try
            {
                lock (_sendLock)
                {
                    var obj = new Dictionary<string, object?>
                    {
                        ["event"] = eventName,
                        ["data"] = data
                    };

                    // Meta appears only when a caller supplies it, so most events carry just the
                    // event and data properties.
                    if (meta != null)
                    {
                        obj["meta"] = meta;
                    }

                    var json = JsonSerializer.Serialize(obj);
                    // The newline terminator is the frame boundary that DrainBufferedMessages
                    // splits on at the receiving end.
                    var bytes = Encoding.UTF8.GetBytes(json + "\n");
                    _stream.Write(bytes, 0, bytes.Length);
                    // Flushed while still holding the lock, so a message has left this stream
                    // before the next sender starts writing.
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Send error: {ex.Message}");
                Disconnect();
            }
        }
        
        #endregion
    }
}
