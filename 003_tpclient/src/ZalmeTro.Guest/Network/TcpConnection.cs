/*
 * Keeps one framed TCP connection to a host: packets are sent as chunks, and a dedicated
 * background thread reassembles incoming frames and delivers them through events. ConnectAsync
 * opens the socket, publishes it under a lock with a new generation number and starts the receive
 * thread. AuthenticateAsync sends a StartAuth packet, then polls the IsAuthenticated flag that the
 * receive thread sets when the reply arrives. Each loop pass reads a fixed-size header and its
 * payload, feeds them to the frame assembler and routes complete frames through HandleFrame. The
 * generation number lets an older thread or a failed send close only its own socket, so cleanup
 * from a previous connection never tears down a newer one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// TCP Client (Guest side) for control channel.
    /// </summary>
    public sealed class TcpConnection : IDisposable
    {
        /// <summary>
        /// Default channel name. IsControlChannel compares against it case-insensitively, and only
        /// the control channel drops the connection when a send fails.
        /// </summary>
        private const string ControlChannelType = "control";

        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        private readonly object _connectionLock = new object();
        private Thread? _receiveThread;
        private volatile bool _running;
        /// <summary>
        /// Incremented on every successful connect. Each receive thread and each send captures it,
        /// so later cleanup can tell whether its connection is still the current one.
        /// </summary>
        private int _connectionGeneration;
        private readonly string _channelName;

        /// <summary>
        /// Created once per instance and not replaced on reconnect. It turns chunk headers plus
        /// payload bytes into whole frames and returns null until a frame is complete.
        /// </summary>
        private readonly ZalmeTroFrameAssembler _frameAssembler = new ZalmeTroFrameAssembler();
        /// <summary>
        /// Reused for every header read so the receive loop does not allocate per packet.
        /// </summary>
        private readonly byte[] _headerBuffer = new byte[PacketHeader.Size];
        /// <summary>
        /// Starts at 64 KiB and grows to the largest payload seen. It is never shrunk.
        /// </summary>
        private byte[] _payloadBuffer = new byte[65536];

        public event Action<PacketType, ReadOnlyMemory<byte>>? OnPacketReceived;
        public event Action? OnDisconnected;
        public event Action<string>? OnError;
        public event Action<string>? OnDiagnostic;
        public event Action? OnAuthResponseReceived;

        /// <summary>
        /// Reports the socket's state as of its last I/O operation, not a live probe of the peer.
        /// </summary>
        public bool IsConnected => _tcpClient?.Connected == true;
        /// <summary>
        /// Set only by the receive thread on a StartAuth reply, and cleared on every new connect.
        /// </summary>
        public bool IsAuthenticated { get; private set; } = false;
        public AuthResult AuthResponseResult { get; private set; }
        public int ProtocolVersion { get; private set; }

        public IPEndPoint? RemoteEndPoint => _tcpClient?.Client?.RemoteEndPoint as IPEndPoint;
        public bool IsControlChannel => string.Equals(_channelName, ControlChannelType, StringComparison.OrdinalIgnoreCase);

        public TcpConnection(string channelName = ControlChannelType)
        {
            // A null, empty or whitespace name falls back to "control", so such a caller gets a
            // channel that disconnects when a send fails.
            _channelName = string.IsNullOrWhiteSpace(channelName) ? ControlChannelType : channelName;
            // Assembler diagnostics are printed with the channel name and also forwarded to
            // OnDiagnostic subscribers.
            _frameAssembler.OnDiagnostic = diag =>
            {
                Console.WriteLine($"[WARN] FrameAssembler[{_channelName}]: {diag}");
                OnDiagnostic?.Invoke(diag);
            };
        }

        /// <summary>
        /// Returns true once the socket is connected and the receive thread has started; it does
        /// not authenticate. On any failure it raises OnError and returns false.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port, CancellationToken ct = default)
        {
            TcpClient? tcpClient = null;
            NetworkStream? stream = null;
            int generation = 0;
            bool assignedToCurrent = false;

            try
            {
                tcpClient = new TcpClient();
                await tcpClient.ConnectAsync(host, port, ct).ConfigureAwait(false);
                // NoDelay turns off Nagle batching so small control packets go out at once; it is
                // set on both the client and the underlying socket.
                tcpClient.NoDelay = true;
                tcpClient.ReceiveBufferSize = 256000;
                tcpClient.SendBufferSize = 256000;
                tcpClient.Client.NoDelay = true;
                stream = tcpClient.GetStream();

                // The new client, stream and generation are published together under the lock, so
                // IsConnectionCurrent and DisconnectGeneration never see a half-updated state.
                // Auth state is reset so a success from an earlier connection does not carry over.
                lock (_connectionLock)
                {
                    generation = ++_connectionGeneration;
                    _tcpClient = tcpClient;
                    _stream = stream;
                    _running = true;
                    IsAuthenticated = false;
                    AuthResponseResult = default;
                    ProtocolVersion = 0;
                    assignedToCurrent = true;
                }

                // The lambda captures this connection's generation, stream and client, so the
                // thread keeps reading and cleaning up its own socket even after a later connect
                // replaces the fields.
                _receiveThread = new Thread(() => ReceiveLoop(generation, stream, tcpClient))
                {
                    IsBackground = true,
                    Name = "ZalmeTroTcpReceive-" + _channelName
                };
                _receiveThread.Start();

                return true;
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Connect failed: {ex.Message}");
                // If the fields were already published (for example, thread start threw),
                // DisconnectGeneration clears them and raises OnDisconnected. Otherwise only the
                // local socket is closed and no event fires.
                if (assignedToCurrent)
                {
                    DisconnectGeneration(generation, stream, tcpClient);
                }
                else
                {
                    CloseConnection(stream, tcpClient);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the receive thread marks the connection authenticated before the
        /// timeout (2 seconds by default). With a session token the payload is a hand-built JSON
        /// object; without one, the raw authToken string is sent.
        /// </summary>
        public async Task<bool> AuthenticateAsync(
            string authToken = "R_2511",
            string? sessionToken = null,
            int pcSessionId = 0,
            string? leaseId = null,
            string? leaseExpiresAt = null,
            int? deviceEpoch = null,
            string? producerVersion = null,
            bool capabilityDeviceEpoch = false,
            bool capabilityStructuredDecision = false,
            string channelType = ControlChannelType,
            bool capabilityMultiChannelTcp = false,
            bool capabilityTcpVideoEnvelope = false,
            bool capabilityStreamFeedback = false,
            bool capabilityPlannedDisconnectV1 = false,
            TimeSpan? startAuthTimeout = null,
            long guestUniqueId = 0)
        {
            try
            {
                // Build auth message with SessionToken if provided
                string authMessage;
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    var fields = new System.Collections.Generic.List<string> {
                    $"\"authToken\":\"{authToken}\"",
                    $"\"sessionToken\":\"{sessionToken}\"",
                    $"\"channelType\":\"{channelType}\""
                };
                    // Optional fields are added only when set: ids above zero and non-empty
                    // strings. deviceEpoch is written as a JSON number, while pcSessionId and
                    // guestUniqueId are quoted strings. For example, pcSessionId 7 alone adds
                    // "pcSessionId":"7".
                    if (pcSessionId > 0)
                        fields.Add($"\"pcSessionId\":\"{pcSessionId}\"");
                    if (guestUniqueId > 0)
                        fields.Add($"\"guestUniqueId\":\"{guestUniqueId}\"");
                    if (!string.IsNullOrEmpty(leaseId))
                        fields.Add($"\"leaseId\":\"{leaseId}\"");
                    if (!string.IsNullOrEmpty(leaseExpiresAt))
                        fields.Add($"\"leaseExpiresAt\":\"{leaseExpiresAt}\"");
                    if (deviceEpoch.HasValue)
                        fields.Add($"\"deviceEpoch\":{deviceEpoch.Value}");
                    if (!string.IsNullOrEmpty(producerVersion))
                        fields.Add($"\"producerVersion\":\"{producerVersion}\"");
                    // Only flags that are true are listed. If none is set, the capabilities key is
                    // left out entirely.
                    var capabilities = new System.Collections.Generic.List<string>();
                    if (capabilityDeviceEpoch)
                        capabilities.Add("\"deviceEpoch\":true");
                    if (capabilityStructuredDecision)
                        capabilities.Add("\"structuredDecision\":true");
                    if (capabilityMultiChannelTcp)
                        capabilities.Add("\"multiChannelTcp\":true");
                    if (capabilityTcpVideoEnvelope)
                        capabilities.Add("\"tcpVideoEnvelope\":true");
                    if (capabilityStreamFeedback)
                        capabilities.Add("\"streamFeedback\":true");
                    if (capabilityPlannedDisconnectV1)
                        capabilities.Add("\"plannedDisconnectV1\":true");
                    if (capabilities.Count > 0)
                        fields.Add("\"capabilities\":{" + string.Join(",", capabilities) + "}");
                    authMessage = "{" + string.Join(",", fields) + "}";
                    // The log shows at most the first 16 characters of the session token.
                    Console.WriteLine($"[TcpClient:{_channelName}] Sending auth with SessionToken: {sessionToken.Substring(0, Math.Min(16, sessionToken.Length))}... channelType={channelType}, pcSessionId={pcSessionId}, guestUniqueId={(guestUniqueId > 0 ? guestUniqueId.ToString() : "-")}, deviceEpoch={deviceEpoch?.ToString() ?? "-"}");
                }
                else
                {
                    // In this form channelType, the ids and the capabilities are not sent at all.
                    authMessage = authToken; // Legacy format without session token
                    Console.WriteLine($"[TcpClient:{_channelName}] Sending auth without SessionToken (legacy mode)");
                }

                var authBytes = Encoding.UTF8.GetBytes(authMessage);

                // SendPacketAsync returns quietly when there is no live connection. In that case
                // the wait below simply runs out and false is returned.
                await SendPacketAsync(PacketType.StartAuth, authBytes).ConfigureAwait(false);

                // Wait for auth response
                var authTimeoutTask = Task.Delay(startAuthTimeout ?? TimeSpan.FromSeconds(2));
                while (!IsAuthenticated && !authTimeoutTask.IsCompleted)
                {
                    await Task.Delay(50).ConfigureAwait(false);
                }

                // Only a StartAuth reply of "1" sets this flag; an AuthResponse packet does not
                // change the result.
                return IsAuthenticated;
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Auth failed: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Runs on its own thread for one connection. It stops when the peer closes, a read throws,
        /// or its generation is no longer current. Errors are reported only while the connection is
        /// still current, so superseded threads stay quiet. The finally block always disconnects
        /// this generation.
        /// </summary>
        private void ReceiveLoop(int generation, NetworkStream stream, TcpClient tcpClient)
        {
            Console.WriteLine(">> Receive loop started (ZalmeTro) - with reusable buffers");

            var header = default(PacketHeader);
            try
            {
                while (IsConnectionCurrent(generation))
                {
                    // 1. Read 12-byte ZalmeTro Header
                    if (!ReadExact(stream, _headerBuffer, PacketHeader.Size) || !IsConnectionCurrent(generation))
                        break;

                    // When a header fails to parse, the loop moves on to read the next
                    // header-sized block.
                    if (!PacketProtocol.TryParseHeader(_headerBuffer, out header))
                    {
                        // Shouldn't happen with TcpClient if stream is in sync, 
                        // but let's be defensive
                        Guest.Logging.Log.Warning("[TCP] Invalid header detected, skipping chunk");
                        continue;
                    }

                    // 2. Ensure payload buffer is large enough
                    if (header.PayloadSize > _payloadBuffer.Length)
                    {
                        _payloadBuffer = new byte[header.PayloadSize];
                        Guest.Logging.Log.Info($"[TCP] Expanded payload buffer to {header.PayloadSize} bytes");
                    }

                    // 3. Read payload for THIS chunk
                    if (!ReadExact(stream, _payloadBuffer, header.PayloadSize) || !IsConnectionCurrent(generation))
                        break;

                    // 4. Add chunk to assembler
                    var payload = _frameAssembler.ProcessChunk(header, _payloadBuffer.AsSpan(0, (int)header.PayloadSize));

                    if (payload != null)
                    {
                        // HandleFrame runs on the receive thread, so every event it raises is
                        // raised on that thread.
                        HandleFrame(header.Type, payload);
                    }
                }
            }
            catch (IOException ioEx)
            {
                if (IsConnectionCurrent(generation))
                {
                    // A NetworkStream read failure usually wraps a SocketException; its error code
                    // is added to the message when one is present.
                    var socketCode = (ioEx.InnerException as SocketException)?.SocketErrorCode;
                    var socketInfo = socketCode.HasValue ? $"SocketError={socketCode.Value}" : "NoSocketError";
                    Console.WriteLine($"[PIPELINE] TCP IO error: {ioEx.Message} ({socketInfo})");
                    OnError?.Invoke($"Receive IO error: {ioEx.Message} ({socketInfo})");
                }
            }
            catch (SocketException socketEx)
            {
                if (IsConnectionCurrent(generation))
                {
                    Console.WriteLine($"[PIPELINE] TCP socket error: {socketEx.Message} (SocketError={socketEx.SocketErrorCode})");
                    OnError?.Invoke($"Socket error: {socketEx.Message} (SocketError={socketEx.SocketErrorCode})");
                }
            }
            catch (Exception ex)
            {
                if (IsConnectionCurrent(generation))
                {
                    Guest.Logging.Log.Error($"TcpClient Exception: {ex.GetType().Name}");
                    Console.WriteLine($"   Message: {ex.Message}");
                    Console.WriteLine($"   StackTrace: {ex.StackTrace}");
                    OnError?.Invoke($"Receive error: {ex.Message}");
                }
            }
            finally
            {
                Console.WriteLine(">> Receive loop terminated");
                // Passes its own stream and client, so a superseded thread closes only its own
                // socket and raises no OnDisconnected.
                DisconnectGeneration(generation, stream, tcpClient);
            }
        }
        /// <summary>
        /// Blocks until exactly length bytes have arrived. Returns false if the peer closes
        /// part-way (Read returns 0). A length of 0 returns true without reading.
        /// </summary>
        private static bool ReadExact(NetworkStream stream, byte[] buffer, int length)
        {
            int totalRead = 0;
            while (totalRead < length)
            {
                int read = stream.Read(buffer, totalRead, length - totalRead);
                if (read == 0) return false;
                totalRead += read;
            }
            return true;
        }

        /// <summary>
        /// Order matters. An unauthenticated StartAuth reply sets the auth flag. AuthResponse is
        /// always handled here and never forwarded. All other packets are dropped until
        /// authentication succeeds, then passed to OnPacketReceived.
        /// </summary>
        private void HandleFrame(PacketType type, byte[] payload)
        {
            // First auth response
            if (type == PacketType.StartAuth && !IsAuthenticated)
            {
                var result = Encoding.ASCII.GetString(payload);
                // Only an ASCII payload of exactly "1" counts as success. Any other reply leaves
                // the flag false, so a later StartAuth packet is checked again.
                IsAuthenticated = result == "1";
                Console.WriteLine(IsAuthenticated ? ">> Auth success" : ">> Auth failed");
                return;
            }

            // Connection accept/reject response
            if (type == PacketType.AuthResponse)
            {
                // The protocol version and result are stored before OnAuthResponseReceived fires,
                // so handlers can read them.
                var response = AuthResponsePacket.Deserialize(payload);
                ProtocolVersion = response.ProtocolVersion;
                AuthResponseResult = response.Result;

                if (response.Result == AuthResult.Accept)
                {
                    Guest.Logging.Log.Info($"Connection accepted: {response.Reason}");

                }
                else if (response.Result == AuthResult.Reject)
                {
                    Guest.Logging.Log.Warning($"Connection rejected: {response.Reason} (retry after {response.RetryAfter}ms)");

                }

                // Notify about auth response
                OnAuthResponseReceived?.Invoke();
                return;
            }

            // Pre-Auth: Only accept PacketType.StartAuth before authentication
            if (!IsAuthenticated && type != PacketType.StartAuth)
            {
                return; // Silently ignore packets before auth
            }

            OnPacketReceived?.Invoke(type, payload);
        }





        /// <summary>
        /// Takes a snapshot of the stream, client and generation under the lock, then writes
        /// outside it. With no live connection it returns without error. Chunks are written in
        /// order, and each one goes back to PacketPool after its write.
        /// </summary>
        public async ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload, ushort comNumber = 0)
        {
            NetworkStream? stream;
            TcpClient? tcpClient;
            int generation;
            lock (_connectionLock)
            {
                stream = _stream;
                tcpClient = _tcpClient;
                generation = _connectionGeneration;
            }
            if (stream == null || tcpClient?.Connected != true) return;

            try
            {
                // The payload is copied to an array here; comNumber is passed through unchanged to
                // every chunk.
                var chunks = PacketProtocol.CreateChunkedPacketsWithSize(type, payload.ToArray(), PacketProtocol.GenerateTimestamp(), comNumber);

                foreach (var (chunk, chunkSize) in chunks)
                {
                    await stream.WriteAsync(chunk, 0, chunkSize).ConfigureAwait(false);
                    PacketPool.Return(chunk);
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Send failed: {ex.Message}");
                // Only the control channel is torn down on a send failure; other channels just
                // report the error. The captured generation ensures a failure on an older
                // connection cannot close a newer one.
                if (IsControlChannel)
                {
                    DisconnectGeneration(generation, stream, tcpClient);
                }
            }
        }



        /// <summary>
        /// A null generation tears down whatever connection is current, and OnDisconnected fires
        /// only if one existed. A second call closes nothing and raises no event.
        /// </summary>
        public void Disconnect() => DisconnectGeneration(null, null, null);

        public ZalmeTroFrameAssembler.FrameAssemblerStats GetAssemblerStats() => _frameAssembler.GetStats();

        /// <summary>
        /// Asks the host (protocol 22+) to enter streaming mode for one transport role; the payload is the role byte.
        /// </summary>
        public async Task EnterModeAsync(int transportRole)
        {
            Guest.Logging.Log.Info($"[TCP] Enter mode: transportRole={transportRole} (host protocol {ProtocolVersion})");
            // The cast keeps only the low 8 bits of transportRole; for example, 258 is sent as 2.
            await SendPacketAsync(PacketType.EnterMode, new[] { (byte)transportRole }).ConfigureAwait(false);
        }

        public async Task RequestIDRAsync()
        {
            Guest.Logging.Log.Info("[IDR] Requesting keyframe from server");
            await SendPacketAsync(PacketType.RequestIDR, ReadOnlyMemory<byte>.Empty);
        }

        public void Dispose()
        {
            // Closing the socket unblocks the receive thread's pending Read. Only the most
            // recently started thread is tracked, and the wait is capped at 1 second.
            Disconnect();
            if (_receiveThread != null && _receiveThread.IsAlive)
            {
                _receiveThread.Join(1000);
            }
        }

        /// <summary>
        /// A generation counts as current only while the instance is running, the number matches
        /// the latest connect, and a stream is set.
        /// </summary>
        private bool IsConnectionCurrent(int generation)
        {
            lock (_connectionLock)
            {
                return _running && generation == _connectionGeneration && _stream != null;
            }
        }

        /// <summary>
        /// Three cases. A stale generation closes only the fallback socket, with no event.
        /// Otherwise, if anything is open, the fields are cleared, those sockets are closed and
        /// OnDisconnected fires. If nothing is open, the fallback socket is closed without an
        /// event. Closing and the event both happen outside the lock.
        /// </summary>
        private void DisconnectGeneration(int? expectedGeneration, NetworkStream? fallbackStream, TcpClient? fallbackClient)
        {
            NetworkStream? stream = null;
            TcpClient? tcpClient = null;
            bool wasCurrent = false;

            lock (_connectionLock)
            {
                if (expectedGeneration.HasValue && expectedGeneration.Value != _connectionGeneration)
                {
                    stream = fallbackStream;
                    tcpClient = fallbackClient;
                }
                else if (_running || _stream != null || _tcpClient != null)
                {
                    _running = false;
                    stream = _stream;
                    tcpClient = _tcpClient;
                    _stream = null;
                    _tcpClient = null;
                    wasCurrent = true;
                }
                else
                {
                    stream = fallbackStream;
                    tcpClient = fallbackClient;
                }
            }

            CloseConnection(stream, tcpClient);
            if (wasCurrent)
            {
                OnDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// Exceptions are swallowed because the receive thread and Disconnect may close the same
        /// socket concurrently.
        /// </summary>
        private static void CloseConnection(NetworkStream? stream, TcpClient? tcpClient)
        {
            try
            {
                stream?.Close();
                tcpClient?.Close();
            }
            catch
            {
                // Ignore disconnect cleanup races.
            }
        }
    }

}
