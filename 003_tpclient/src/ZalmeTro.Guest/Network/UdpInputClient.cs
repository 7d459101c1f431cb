/*
 * Sends mouse, keyboard, clipboard and ping messages as single UDP datagrams to one server
 * endpoint, and receives audio and cursor datagrams on the same socket through a background task.
 * Every datagram starts with a PacketType byte. Connect binds an ephemeral local port, resolves
 * the host to an address and starts the receive loop; Disconnect cancels the loop and closes the
 * socket. Audio datagrams carry a 16-bit sequence number, which is used to emit empty arrays for
 * lost frames and to drop late ones.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// UDP Input+Audio Client for low-latency input transmission.
    /// Uses fire-and-forget for mouse and keyboard.
    /// Also receives audio data from server via UDP.
    /// </summary>
    public sealed class UdpInputClient : IDisposable
    {
        private UdpClient? _udpClient;
        private IPEndPoint? _serverEndpoint;
        private bool _isConnected;
        private CancellationTokenSource? _cts;
        private Task? _receiveTask;
        /// <summary>
        /// Stays false until the first audio datagram after Connect, whose sequence then seeds the
        /// expected value.
        /// </summary>
        private bool _hasAudioSequence;
        private ushort _expectedAudioSequence;

        /// <summary>
        /// Reused for every mouse send: one type byte plus up to 31 serialized bytes. A longer
        /// serialization makes the copy throw, which is caught and logged.
        /// </summary>
        private readonly byte[] _mouseBuffer = new byte[32];
        private readonly byte[] _keyboardBuffer = new byte[32];
        /// <summary>
        /// Caps how many empty concealment arrays a single gap can produce.
        /// </summary>
        private const int MaxConcealmentFramesPerGap = 10;

        public bool IsConnected => _isConnected;

        // Events
        public event Action<byte[]>? OnAudioReceived;  // Audio data from server
        public event Action<ushort>? OnStandardCursorReceived;  // Standard cursor from server
        public event Action<byte[]>? OnCustomCursorReceived;  // Custom cursor from server

        /// <summary>
        /// UDP has no handshake, so true only means the socket was created and the host resolved;
        /// nothing is sent to the server here.
        /// </summary>
        public bool Connect(string host, int port)
        {
            try
            {
                // Port 0 lets the OS pick a local port, and the server's audio and cursor
                // datagrams arrive on it.
                _udpClient = new UdpClient(0);
                _serverEndpoint = new IPEndPoint(ResolveHostAddress(host), port);
                _isConnected = true;
                _cts = new CancellationTokenSource();
                _hasAudioSequence = false;
                _receiveTask = Task.Run(() => ReceiveLoop(_cts.Token));

                ZalmeTro.Guest.Logging.Log.Info($"[UDP Input] UDP Input+Audio+Cursor Client connected to {host}:{port}");
                return true;
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Error($"[UDP Input] UDP connect failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A literal IP address is returned as is, IPv6 included. A host name is resolved through
        /// DNS and the first IPv4 address is used. If there is none, this throws and Connect
        /// returns false.
        /// </summary>
        private static IPAddress ResolveHostAddress(string host)
        {
            if (IPAddress.TryParse(host, out var address))
                return address;

            foreach (var candidate in Dns.GetHostAddresses(host))
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    return candidate;
            }

            throw new InvalidOperationException($"Unable to resolve IPv4 address for host '{host}'");
        }

        private async Task ReceiveLoop(CancellationToken ct)
        {
            Console.WriteLine(">> UDP receive loop started (audio + cursor)");

            while (!ct.IsCancellationRequested && _isConnected)
            {
                try
                {
                    // On cancellation, ReceiveAsync throws OperationCanceledException, which ends
                    // the loop.
                    var result = await _udpClient!.ReceiveAsync(ct);
                    // Datagrams shorter than 2 bytes are ignored whatever their type.
                    if (result.Buffer.Length < 2)
                        continue;

                    byte packetType = result.Buffer[0];

                    // Handle Audio packet (type 3)
                    if (packetType == (byte)PacketType.Audio)
                    {
                        if (result.Buffer.Length < 3)
                            continue;

                        // Little-endian: bytes 0x34, 0x12 give sequence 0x1234.
                        ushort audioSequence = (ushort)(result.Buffer[1] | (result.Buffer[2] << 8));
                        if (!_hasAudioSequence)
                        {
                            _hasAudioSequence = true;
                            _expectedAudioSequence = unchecked((ushort)(audioSequence + 1));
                        }
                        else
                        {
                            // The gap is computed modulo 65536. Expecting 65535 and receiving 1
                            // gives 2, so two frames are treated as lost. Expecting 12 and
                            // receiving 10 gives 65534 (at least 32768), so the datagram counts as
                            // late and is dropped without changing the expected value.
                            int gap = unchecked((audioSequence - _expectedAudioSequence) & 0xFFFF);
                            if (gap == 0)
                            {
                                _expectedAudioSequence = unchecked((ushort)(audioSequence + 1));
                            }
                            else if (gap < 32768)
                            {
                                // For example, a gap of 25 emits only 10 empty arrays, and the
                                // expected sequence still jumps past the received one.
                                int concealmentFrames = Math.Min(gap, MaxConcealmentFramesPerGap);
                                for (int i = 0; i < concealmentFrames; i++)
                                    OnAudioReceived?.Invoke(Array.Empty<byte>());
                                _expectedAudioSequence = unchecked((ushort)(audioSequence + 1));
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // Audio bytes follow the 3-byte header of type plus sequence.
                        int dataLen = result.Buffer.Length - 3;
                        byte[] audioData = new byte[dataLen];
                        Buffer.BlockCopy(result.Buffer, 3, audioData, 0, dataLen);
                        OnAudioReceived?.Invoke(audioData);
                    }
                    // Handle Standard Cursor (type 4)
                    else if (packetType == (byte)PacketType.StandardCursor)
                    {
                        // The cursor id is little-endian in bytes 1 and 2. Datagrams shorter than
                        // 3 bytes are ignored.
                        if (result.Buffer.Length >= 3)
                        {
                            ushort cursorId = (ushort)(result.Buffer[1] | (result.Buffer[2] << 8));
                            OnStandardCursorReceived?.Invoke(cursorId);
                        }
                    }
                    // Handle Custom Cursor (type 5)
                    else if (packetType == (byte)PacketType.CustomCursorFull)
                    {
                        // Everything after the type byte is passed on. The earlier length check
                        // guarantees at least one byte.
                        byte[] cursorData = new byte[result.Buffer.Length - 1];
                        Buffer.BlockCopy(result.Buffer, 1, cursorData, 0, cursorData.Length);
                        OnCustomCursorReceived?.Invoke(cursorData);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged while connected, and the loop keeps receiving.
                    if (_isConnected && Guest.Logging.LogSampler.Percent(100))
                        ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP receive error: {ex.Message}");
                }
            }

            Console.WriteLine(">> UDP receive loop terminated");
        }

        /// <summary>
        /// Unlike the input sends, this logs a warning when there is no usable connection.
        /// </summary>
        public void SendPing()
        {
            if (!_isConnected || _udpClient == null || _serverEndpoint == null)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] Cannot send ping - Connected={_isConnected}, Client={_udpClient != null}, Endpoint={_serverEndpoint != null}");
                return;
            }
            try
            {
                byte[] pingData = new byte[] { (byte)PacketType.Ping };
                _udpClient.Send(pingData, pingData.Length, _serverEndpoint);
                Console.WriteLine($"[UDP Input] Ping sent to {_serverEndpoint}");
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] Failed to send ping: {ex.Message}");
            }
        }

        /// <summary>
        /// Without a connection the input is dropped silently.
        /// </summary>
        public void SendMouseInput(MouseInputPacket packet)
        {
            if (!_isConnected || _udpClient == null || _serverEndpoint == null) return;

            try
            {
                var data = InputPacketSerializer.SerializeMouse(packet);
                _mouseBuffer[0] = (byte)PacketType.MouseEvent;
                Buffer.BlockCopy(data, 0, _mouseBuffer, 1, data.Length);

                // Fire-and-forget for low latency
                _udpClient.Send(_mouseBuffer, data.Length + 1, _serverEndpoint);
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP mouse send error: {ex.Message}");
            }
        }

        public void SendClipboardData(ClipboardPacket packet)
        {
            if (!_isConnected || _udpClient == null || _serverEndpoint == null) return;
            try
            {
                var data = ClipboardPacketSerializer.Serialize(packet);
                // A fresh buffer sized to the serialized data is allocated, unlike the fixed
                // 32-byte input buffers.
                byte[] buffer = new byte[data.Length + 1];
                buffer[0] = (byte)PacketType.Clipboard;
                Buffer.BlockCopy(data, 0, buffer, 1, data.Length);

                _udpClient.Send(buffer, buffer.Length, _serverEndpoint);
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP clipboard send error: {ex.Message}");
            }
        }

        public void SendKeyboardInput(KeyboardInputPacket packet)
        {
            if (!_isConnected || _udpClient == null || _serverEndpoint == null) return;

            try
            {
                var data = InputPacketSerializer.SerializeKeyboard(packet);
                // Same layout as the mouse send: type byte, then up to 31 serialized bytes in a
                // reused buffer.
                _keyboardBuffer[0] = (byte)PacketType.KeyboardEvent;
                Buffer.BlockCopy(data, 0, _keyboardBuffer, 1, data.Length);
                _udpClient.Send(_keyboardBuffer, data.Length + 1, _serverEndpoint);
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP keyboard send error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns early once already disconnected. The steps are: clear the flag so the loop
        /// stops, cancel, wait up to 1 second for the loop, dispose the token source, then close
        /// the socket.
        /// </summary>
        public void Disconnect()
        {
            if (!_isConnected && _cts == null)
                return;

            _isConnected = false;
            try
            {
                _cts?.Cancel();
                _receiveTask?.Wait(1000);
                _cts?.Dispose();
                _cts = null;
                _udpClient?.Close();
                ZalmeTro.Guest.Logging.Log.Info("[UDP Input] UDP Input+Audio Client disconnected");
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP disconnect error: {ex.Message}");
            }
        }

        public void Dispose()
        {
            try
            {
                Disconnect();
                // Disconnect closes the socket but keeps the reference, so it is disposed and
                // cleared here.
                _udpClient?.Dispose();
                _udpClient = null;
            }
            catch (Exception ex)
            {
                ZalmeTro.Guest.Logging.Log.Warning($"[UDP Input] UDP dispose error: {ex.Message}");
            }
        }
    }
}
