// Stand-in for the host agent on a remote PC, the peer of the guest's streaming client (003: TcpConnection,
// RenderingPipeline, UdpInputClient, FileTransferClient). TCP on 127.0.0.1, the 12-byte PacketHeader framing of
// 002 PacketProtocol with chunking; every listener takes every channel, the channelType of the StartAuth JSON says
// which one (control / video / audio / input). UDP on the audio port: guest pings, Opus audio.
//   StartAuth {authToken, sessionToken, channelType, pcSessionId, ...}
//       -> StartAuth "1"/"0" (authToken), then AuthResponse Accept (+ protocol version) or Reject + ConnectionRejected;
//          the session token accepted is the one the gateway stand-in issued with the session pcSessionId names (its
//          record in the store, Store), any other is refused; the token-less legacy StartAuth (the client's direct
//          connection) names no channel and is refused; the host takes the gateway's session pcSessionId up, and ends
//          it (the PC is free again) when the control channel closes after the guest said it leaves
//          (PlannedDisconnectIntent "disconnect", ScreenEnd) or the host ended the session (time up, scheduled)
//   control: StandardCursor and SessionRuntimeStatus after auth (status again every statusIntervalSeconds; the session's
//            time is the paid minutes of the login the session was opened for, read from the store at auth; none
//            without it), ScreenInfoRequest -> ServerInfo, TimeSync -> TimeSync (host clock), MouseEvent ->
//            CursorPosition, PlannedDisconnectIntent -> PlannedDisconnectAck, Clipboard text both ways, RequestIDR ->
//            next frame IDR, FileTransfer* and RequestClipboard (HostAgentStub.Files.cs)
//   video:   VideoFrameEnvelope-wrapped H.264 of a picture drawn from the session (HostAgentStub.Video.cs) at the configured fps
//   audio:   a sine tone, Opus-encoded (Concentus), 20 ms packets over UDP to the pinging endpoint and/or the TCP audio channel
//   input:   MouseEvent / KeyboardEvent
// Settings come from <data>/host.json; the host's disk is <store>/disk (first filled from <data>/<disk>); what the
// guest sends is recorded in <store>: packets.log (one line per packet), input.jsonl, clipboard.txt.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Concentus;
using Concentus.Enums;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Stubs;

/// <summary>One input event the host received (Mouse or Keyboard is set).</summary>
public sealed record HostInputEvent(string Transport, MouseInputPacket? Mouse, KeyboardInputPacket? Keyboard);

public sealed partial class HostAgentStub : IDisposable
{
    private const int AudioSampleRate = 48000;
    private const int AudioChannels = 2;
    private const int AudioFrameSamples = 960;

    private readonly string _dataDirectory;
    private readonly string _storeDirectory;
    private readonly int _requestedPort;
    private readonly List<TcpListener> _listeners = new();
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    private readonly List<HostInputEvent> _input = new();
    private readonly object _recordLock = new();
    private HostConfig _config = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private volatile Session? _session;

    public HostAgentStub(string dataDirectory, string storeDirectory, int port = 0)
    {
        _dataDirectory = dataDirectory;
        _storeDirectory = storeDirectory;
        _requestedPort = port;
    }

    /// <summary>Control port actually bound (valid after Start); every channel may connect here.</summary>
    public int Port { get; private set; }

    /// <summary>Extra listener for the video channel (AppConstants.DirectVideoConnectionPort); null = Port. Bound value after Start.</summary>
    public int? VideoPort { get; set; }

    /// <summary>Extra listener for the TCP audio channel, and the UDP audio port; null = Port. Bound value after Start.</summary>
    public int? AudioPort { get; set; }

    /// <summary>Extra listener for the input channel (AppConstants.DirectInputConnectionPort); null = Port. Bound value after Start.</summary>
    public int? InputPort { get; set; }

    /// <summary>The store the gateway stand-in keeps its PC sessions in (null: none, e.g. the direct connection only).</summary>
    public StubStore? Store { get; set; }

    /// <summary>The host PC's disk: the file manager and file transfers work here ("C:\x" is &lt;disk&gt;/C/x).</summary>
    public string DiskDirectory => Path.Combine(_storeDirectory, "disk");

    /// <summary>Input events received so far.</summary>
    public IReadOnlyList<HostInputEvent> Input
    {
        get { lock (_recordLock) { return _input.ToArray(); } }
    }

    /// <summary>Raised after a packet from a guest was handled (channel, type); "udp" for UDP datagrams.</summary>
    public event Action<string, PacketType>? PacketReceived;

    public void Start()
    {
        Directory.CreateDirectory(_storeDirectory);
        _config = LoadConfig();
        var diskSource = Path.Combine(_dataDirectory, _config.Disk);
        if (!Directory.Exists(DiskDirectory) && Directory.Exists(diskSource))
        {
            CopyDirectory(diskSource, DiskDirectory);
        }
        Directory.CreateDirectory(DiskDirectory);

        // With port 0 the UDP port (same number as the TCP audio port) may be taken: choose again.
        var (videoPort, audioPort, inputPort) = (VideoPort, AudioPort, InputPort);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Port = Listen(_requestedPort);
                VideoPort = videoPort == null ? Port : Listen(videoPort.Value);
                AudioPort = audioPort == null ? Port : Listen(audioPort.Value);
                InputPort = inputPort == null ? Port : Listen(inputPort.Value);
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, AudioPort.Value));
                break;
            }
            catch (SocketException) when (_requestedPort == 0 && attempt < 10)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }
        }

        _cts = new CancellationTokenSource();
        foreach (var listener in _listeners)
        {
            _ = AcceptLoopAsync(listener, _cts.Token);
        }
        _ = UdpLoopAsync(_udp, _cts.Token);
        Log($"listening on 127.0.0.1:{Port} (video {VideoPort}, audio {AudioPort} tcp+udp, input {InputPort}), data {_dataDirectory}, store {_storeDirectory}");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listeners.ForEach(l => l.Stop());
        _listeners.Clear();
        _udp?.Dispose();
        DropGuests();
    }

    public void Dispose() => Stop();

    /// <summary>Closes every guest connection, as when the host goes away. Returns how many were closed.</summary>
    public int DropGuests()
    {
        var connections = _connections.Keys.ToList();
        connections.ForEach(c => c.Close());
        _session?.Cts.Cancel();
        return connections.Count;
    }

    /// <summary>Time passes on the host: the running session's clock moves on by <paramref name="time"/> (its paid time runs
    /// down, a scheduled disconnect comes due).</summary>
    public void PassTime(TimeSpan time)
    {
        var session = _session;
        if (session != null) lock (session) session.Passed += time;
    }

    /// <summary>The host's clipboard now holds <paramref name="text"/>: sends it to the connected guest. False if none.</summary>
    public bool SetClipboardText(string text)
    {
        var control = _session?.Control;
        return control != null && control.Send(PacketType.Clipboard, ClipboardPacketSerializer.Serialize(ClipboardPacketFactory.CreateText(text)));
    }

    private int Listen(int port)
    {
        var existing = _listeners.FirstOrDefault(l => port != 0 && ((IPEndPoint)l.LocalEndpoint).Port == port);
        if (existing != null)
        {
            return port;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listeners.Add(listener);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            client.NoDelay = true;
            var connection = new Connection(client);
            _connections[connection] = 0;
            _ = Task.Run(() => ServeAsync(connection, ct));
        }
    }

    private async Task ServeAsync(Connection connection, CancellationToken ct)
    {
        var header = new byte[PacketHeader.Size];
        var chunk = new byte[PacketHeader.MaxPayloadSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await connection.Stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                if (!PacketProtocol.TryParseHeader(header, out var parsed))
                {
                    Log($"{connection.Channel}: bad packet header, closing");
                    break;
                }
                await connection.Stream.ReadExactlyAsync(chunk.AsMemory(0, parsed.PayloadSize), ct).ConfigureAwait(false);
                var payload = connection.Assembler.ProcessChunk(parsed, chunk.AsSpan(0, parsed.PayloadSize));
                if (payload != null)
                {
                    Receive(connection, parsed.Type, payload);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
        finally
        {
            _connections.TryRemove(connection, out _);
            connection.Close();
            var session = connection.Session;
            if (session != null && ReferenceEquals(session.Control, connection))
            {
                // The guest said it leaves (planned disconnect, ScreenEnd) or the host ended the session; a transport
                // reconnect closes without either and keeps the PC in use.
                if (session.Terminating && Store?.EndSession(session.PcSessionId) == true) Log($"pcSessionId={session.PcSessionId} ended");
                session.Cts.Cancel();
                session.Closeables().ForEach(c => c.Close());
                if (ReferenceEquals(_session, session)) _session = null;
            }
            else if (session != null)
            {
                if (ReferenceEquals(session.Video, connection)) session.Video = null;
                if (ReferenceEquals(session.AudioTcp, connection)) session.AudioTcp = null;
                if (ReferenceEquals(session.Input, connection)) session.Input = null;
            }
            Log($"{connection.Channel} channel closed");
        }
    }

    private void Receive(Connection connection, PacketType type, byte[] payload)
    {
        Record($"{connection.Channel} {type} {payload.Length}");
        try
        {
            if (!connection.Authenticated)
            {
                if (type == PacketType.StartAuth) Authenticate(connection, payload);
                return;
            }
            Handle(connection, connection.Session!, type, payload);
        }
        catch (Exception ex)
        {
            // A malformed packet or a failed file operation: report it, keep the channel.
            Log($"{type} from {connection.Channel} failed: {ex.Message}");
        }
        PacketReceived?.Invoke(connection.Channel, type);
    }

    private void Handle(Connection connection, Session session, PacketType type, byte[] payload)
    {
        switch (type)
        {
            case PacketType.ScreenInfoRequest:
                SendServerInfo(session, payload);
                break;
            case PacketType.TimeSync:
                connection.Send(PacketType.TimeSync, BitConverter.GetBytes(HostNowUs() / 1000));
                break;
            case PacketType.RequestIDR:
                session.ForceKeyframe = true;
                break;
            case PacketType.MouseEvent:
            case PacketType.KeyboardEvent:
                ReceiveInput(session, connection.Channel, type, payload);
                break;
            case PacketType.Clipboard:
                ReceiveClipboard(payload);
                break;
            case PacketType.PlannedDisconnectIntent:
                PlannedDisconnect(session, payload);
                break;
            case PacketType.FileTransferStart:
            case PacketType.FileTransferChunk:
            case PacketType.FileTransferComplete:
            case PacketType.FileTransferCancel:
                HandleFileTransfer(connection, type, payload);
                break;
            case PacketType.RequestClipboard:
                AnswerClipboardRequest(connection, payload);
                break;
            case PacketType.ScreenEnd:
                session.Terminating = true;
                Log($"guest ended the screen: {Encoding.UTF8.GetString(payload)}");
                break;
        }
    }

    private void Authenticate(Connection connection, byte[] payload)
    {
        var text = Encoding.UTF8.GetString(payload);
        string authToken = text, sessionToken = string.Empty;
        var pcSessionId = 0;
        if (text.StartsWith('{'))
        {
            var json = JsonNode.Parse(text)!.AsObject();
            authToken = (string?)json["authToken"] ?? string.Empty;
            sessionToken = (string?)json["sessionToken"] ?? string.Empty;
            connection.Channel = (string?)json["channelType"] ?? "control";
            int.TryParse((string?)json["pcSessionId"], out pcSessionId);
        }

        if (authToken != _config.AuthToken)
        {
            connection.Send(PacketType.StartAuth, "0"u8.ToArray());
            connection.Close();
            return;
        }
        connection.Send(PacketType.StartAuth, "1"u8.ToArray());

        var session = connection.Channel == "control" ? null : _session;
        // A token must be the one issued with its session; the legacy StartAuth of the client's direct connection (--direct/--debug) names no
        // channel, so it finds no control session to attach to.
        var refusal = sessionToken.Length > 0 && sessionToken != Store?.SessionToken(pcSessionId) ? "The session token is not valid for this PC."
            : connection.Channel != "control" && (session == null || session.Token != sessionToken) ? "No control session to attach to."
            : null;
        if (refusal != null)
        {
            Log($"{connection.Channel} refused: {refusal}");
            connection.Send(PacketType.AuthResponse, new AuthResponsePacket { Result = AuthResult.Reject, Reason = refusal, ProtocolVersion = _config.ProtocolVersion }.Serialize());
            connection.Send(PacketType.ConnectionRejected, ConnectionRejectedPacket.Serialize(ConnectionRejectedPacket.RejectReason.Unauthorized, refusal));
            connection.Close();
            return;
        }

        connection.Authenticated = true;
        connection.Send(PacketType.AuthResponse, new AuthResponsePacket { Result = AuthResult.Accept, Reason = "accepted", ProtocolVersion = _config.ProtocolVersion }.Serialize());
        if (connection.Channel == "control")
        {
            session = new Session(connection, sessionToken, pcSessionId, _config);
            var previous = _session;
            _session = session;
            if (previous != null)
            {
                previous.Cts.Cancel();
                previous.Closeables().ForEach(c => c.Close());
            }
            connection.Session = session;
            Store?.TakeUpSession(pcSessionId);
            session.Minutes = Store?.SessionMinutes(pcSessionId) ?? 0;
            connection.Send(PacketType.StandardCursor, BitConverter.GetBytes((ushort)Enum.Parse<StandardCursor>(_config.Cursor)));
            SendStatus(session);
            _ = Task.Run(() => StreamAsync(session));
            Log($"guest session {pcSessionId} started");
            return;
        }

        connection.Session = session;
        switch (connection.Channel)
        {
            case "video":
                session!.Video?.Close();
                session.Video = connection;
                session.ForceKeyframe = true;
                break;
            case "audio":
                session!.AudioTcp = connection;
                break;
            case "input":
                session!.Input = connection;
                break;
        }
        Log($"{connection.Channel} channel attached to session {session!.PcSessionId}");
    }

    private void SendServerInfo(Session session, byte[] payload)
    {
        // ScreenInfo as ScreenInfoSerializer writes it: 13 Int32 fields, then encoderInfo and guestUniqueId.
        int Field(int index) => BitConverter.ToInt32(payload, index * 4);
        session.Width = Field(7) > 0 ? Field(7) : _config.ScreenWidth;
        session.Height = Field(8) > 0 ? Field(8) : _config.ScreenHeight;
        session.CursorOn = Field(10) != 0;
        session.Sound = Field(11) != 0;
        session.GenerationId++;
        session.ForceKeyframe = true;
        session.Control.Send(PacketType.ServerInfo, ServerInfoSerializer.Serialize(new ServerInfo
        {
            EncoderType = _config.Encoder,
            Codec = _config.Codec,
            Width = session.Width,
            Height = session.Height,
            TargetFps = _config.Fps,
            Bitrate = _config.Bitrate,
            ActualScreenWidth = _config.ScreenWidth,
            ActualScreenHeight = _config.ScreenHeight,
            MaxFrameSize = VideoFrameEnvelope.HeaderSize + MaxFrameSize(session.Width, session.Height),
            GenerationId = session.GenerationId,
            ProfileVersion = 1,
            VideoColorRange = ServerInfo.ColorRangeLimited,
            VideoColorMatrix = ServerInfo.ColorMatrixBt709,
            VideoInputMode = ServerInfo.InputModePreparedNv12,
        }));
    }

    private void ReceiveInput(Session session, string transport, PacketType type, ReadOnlySpan<byte> payload)
    {
        HostInputEvent input = type == PacketType.MouseEvent
            ? new HostInputEvent(transport, InputPacketSerializer.DeserializeMouse(payload), null)
            : new HostInputEvent(transport, null, InputPacketSerializer.DeserializeKeyboard(payload));
        var line = input.Mouse is { } m
            ? new JsonObject { ["transport"] = transport, ["mouse"] = new JsonObject { ["flags"] = m.Flags.ToString(), ["x"] = m.X, ["y"] = m.Y, ["data"] = m.Data } }
            : new JsonObject { ["transport"] = transport, ["key"] = new JsonObject { ["vk"] = input.Keyboard!.Value.VirtualKey, ["scan"] = input.Keyboard.Value.ScanCode, ["flags"] = input.Keyboard.Value.Flags.ToString() } };
        lock (_recordLock)
        {
            _input.Add(input);
            File.AppendAllText(Path.Combine(_storeDirectory, "input.jsonl"), line.ToJsonString() + "\n");
        }
        session.LastInput = input.Mouse is { } last ? $"MOUSE {last.Flags} {last.X},{last.Y}" : $"KEY {input.Keyboard!.Value.VirtualKey} {input.Keyboard.Value.Flags}";

        // The host's cursor follows the guest's mouse: report where it is now, in screen pixels.
        if (input.Mouse is { } mouse && (mouse.Flags & MouseEventFlags.Move) != 0 && (mouse.Flags & MouseEventFlags.PreserveCoordinates) == 0)
        {
            var absolute = (mouse.Flags & MouseEventFlags.Absolute) != 0;
            session.CursorX = Math.Clamp(absolute ? (int)((long)mouse.X * _config.ScreenWidth / 65536) : session.CursorX + mouse.X, 0, _config.ScreenWidth - 1);
            session.CursorY = Math.Clamp(absolute ? (int)((long)mouse.Y * _config.ScreenHeight / 65536) : session.CursorY + mouse.Y, 0, _config.ScreenHeight - 1);
            if (session.CursorOn)
            {
                session.Control.Send(PacketType.CursorPosition, new CursorPositionPacket(session.CursorX, session.CursorY, true, DateTime.UtcNow.Ticks).Serialize());
            }
        }
    }

    private void ReceiveClipboard(ReadOnlySpan<byte> payload)
    {
        var text = ClipboardPacketFactory.DecodeText(ClipboardPacketSerializer.Deserialize(payload));
        lock (_recordLock)
        {
            File.WriteAllText(Path.Combine(_storeDirectory, "clipboard.txt"), text);
        }
    }

    private void PlannedDisconnect(Session session, byte[] payload)
    {
        var intent = JsonNode.Parse(payload)!.AsObject();
        var action = (string?)intent["action"];
        bool success;
        string message;
        lock (session)
        {
            switch (action)
            {
                case "schedule":
                    var minutes = (int?)intent["minutes"] ?? 0;
                    success = minutes > 0;
                    message = success ? $"disconnect scheduled in {minutes} min" : "minutes must be positive";
                    if (success)
                    {
                        var at = session.Now.AddMinutes(minutes);
                        session.ScheduledAtUtc = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
                        session.ScheduledState = 1;
                    }
                    break;
                case "cancel_schedule":
                    success = session.ScheduledState == 1;
                    message = success ? "scheduled disconnect cancelled" : "no disconnect is scheduled";
                    if (success)
                    {
                        session.ScheduledAtUtc = null;
                        session.ScheduledState = 3;
                    }
                    break;
                case "disconnect":
                    success = true;
                    message = "guest disconnect noted: " + ((string?)intent["reason"] ?? "user");
                    session.Terminating = true;
                    break;
                default:
                    success = false;
                    message = $"unknown action '{action}'";
                    break;
            }
        }

        Log($"planned disconnect '{action}': {message}");
        session.Control.Send(PacketType.PlannedDisconnectAck, JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["success"] = success,
            ["message"] = message,
            ["hostSupportsPlannedDisconnect"] = true,
            ["scheduledDisconnectAtUtc"] = session.ScheduledAtUtc?.ToString("o"),
            ["scheduledDisconnectState"] = StateName(session.ScheduledState),
            ["terminating"] = session.Terminating,
        }));
        SendStatus(session);
    }

    private static string? StateName(byte state) => state switch { 1 => "pending", 2 => "fired", 3 => "cancelled", 4 => "completed", _ => null };

    /// <summary>SessionRuntimeStatus: [remaining minutes:4][flags:1 (1 = time is up, 2 = non-billable)]
    /// [planned disconnect supported:1][scheduled unix seconds:8][schedule state:1][terminating:1][terminal reason:1].</summary>
    private void SendStatus(Session session)
    {
        var payload = new byte[17];
        lock (session)
        {
            var remaining = session.Minutes - (int)(session.Now - session.StartedUtc).TotalMinutes;
            BitConverter.GetBytes(remaining).CopyTo(payload, 0);
            payload[4] = (byte)((remaining <= 0 ? 1 : 0) | (_config.NonBillable ? 2 : 0));
            payload[5] = 1;
            BitConverter.GetBytes(session.ScheduledAtUtc is { } at ? new DateTimeOffset(at, TimeSpan.Zero).ToUnixTimeSeconds() : 0).CopyTo(payload, 6);
            payload[14] = session.ScheduledState;
            payload[15] = (byte)(session.Terminating ? 1 : 0);
            payload[16] = session.TerminalReason;
        }
        session.Control.Send(PacketType.SessionRuntimeStatus, payload);
    }

    private async Task StreamAsync(Session session)
    {
        var ct = session.Cts.Token;
        var encoder = OpusCodecFactory.CreateEncoder(AudioSampleRate, AudioChannels, OpusApplication.OPUS_APPLICATION_AUDIO);
        var pcm = new short[AudioFrameSamples * AudioChannels];
        var opus = new byte[1275];
        long sample = 0;
        ushort audioSequence = 0;
        var frameMs = 1000.0 / Math.Max(1, _config.Fps);
        double nextFrameMs = 0, nextAudioMs = 0, nextStatusMs = _config.StatusIntervalSeconds * 1000.0;
        var clock = Stopwatch.StartNew();
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = clock.Elapsed.TotalMilliseconds;
                if (now >= nextFrameMs)
                {
                    nextFrameMs = Math.Max(nextFrameMs + frameMs, now - frameMs);
                    SendFrame(session);
                }

                for (nextAudioMs = Math.Max(nextAudioMs, now - 100); now >= nextAudioMs; nextAudioMs += 20)
                {
                    var udp = session.UdpAudio;
                    var tcp = session.AudioTcp;
                    if (!session.Sound || (udp == null && tcp == null)) continue;
                    for (var i = 0; i < AudioFrameSamples; i++, sample++)
                    {
                        pcm[i * 2] = pcm[i * 2 + 1] = (short)(Math.Sin(2 * Math.PI * _config.ToneHz * sample / AudioSampleRate) * 8000);
                    }
                    var length = encoder.Encode(pcm, AudioFrameSamples, opus, opus.Length);
                    if (udp != null)
                    {
                        var datagram = new byte[3 + length];
                        datagram[0] = (byte)PacketType.Audio;
                        BitConverter.GetBytes(audioSequence).CopyTo(datagram, 1);
                        opus.AsSpan(0, length).CopyTo(datagram.AsSpan(3));
                        try { _udp?.Send(datagram, datagram.Length, udp); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
                    }
                    tcp?.Send(PacketType.Audio, opus[..length]);
                    audioSequence++;
                }

                if (now >= nextStatusMs)
                {
                    nextStatusMs = now + _config.StatusIntervalSeconds * 1000.0;
                    SendStatus(session);
                }

                if (CheckSessionEnd(session))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool CheckSessionEnd(Session session)
    {
        bool timeUp, scheduledFired;
        lock (session)
        {
            timeUp = session.Minutes - (session.Now - session.StartedUtc).TotalMinutes <= 0;
            scheduledFired = session.ScheduledState == 1 && session.Now >= session.ScheduledAtUtc;
            if (!timeUp && !scheduledFired) return false;
            session.Terminating = true;
            if (scheduledFired)
            {
                session.ScheduledState = 2;
                session.TerminalReason = 0x02;
            }
        }
        Log(timeUp ? "session time is up: disconnecting the guest" : "scheduled disconnect fired");
        SendStatus(session);
        session.Closeables().ForEach(c => c.Close());
        return true;
    }

    /// <summary>The host's clock (Unix microseconds): this machine's clock moved by clockOffsetMs.</summary>
    private long HostNowUs() => (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / 10 + _config.ClockOffsetMs * 1000;

    private async Task UdpLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                continue;   // e.g. ICMP port unreachable from an earlier guest
            }
            catch
            {
                return;
            }

            if (datagram.Buffer.Length == 0) continue;
            var type = (PacketType)datagram.Buffer[0];
            Record($"udp {type} {datagram.Buffer.Length - 1}");
            var session = _session;
            if (type == PacketType.Ping && session != null)
            {
                session.UdpAudio = datagram.RemoteEndPoint;
            }
            PacketReceived?.Invoke("udp", type);
        }
    }

    private void Record(string line)
    {
        lock (_recordLock)
        {
            File.AppendAllText(Path.Combine(_storeDirectory, "packets.log"), $"{DateTime.UtcNow:O} {line}\n");
        }
    }

    private HostConfig LoadConfig()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(Path.Combine(_dataDirectory, "host.json")), options) ?? new HostConfig();
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    private static void Log(string message) => Console.WriteLine("[host-stub] " + message);

    private sealed class HostConfig
    {
        public string AuthToken { get; set; } = "R_2511";
        public int ProtocolVersion { get; set; } = 22;
        public int ScreenWidth { get; set; } = 1920;
        public int ScreenHeight { get; set; } = 1080;
        public string Encoder { get; set; } = "NVENC";
        public string Codec { get; set; } = "H264";
        public int Fps { get; set; } = 30;
        public int Bitrate { get; set; } = 12_000_000;
        public int KeyframeInterval { get; set; } = 60;
        public long ClockOffsetMs { get; set; }
        public double ToneHz { get; set; } = 440;
        public string Cursor { get; set; } = "Arrow";
        public bool NonBillable { get; set; }
        public int StatusIntervalSeconds { get; set; } = 30;
        public string UploadFolder { get; set; } = @"C:\Users\guest\Desktop";
        public string Disk { get; set; } = "host-disk";
    }

    private sealed class Session
    {
        public Session(Connection control, string token, int pcSessionId, HostConfig config)
        {
            Control = control;
            Token = token;
            PcSessionId = pcSessionId;
            Width = config.ScreenWidth;
            Height = config.ScreenHeight;
        }

        public Connection Control { get; }
        public string Token { get; }
        public int PcSessionId { get; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime Now => DateTime.UtcNow + Passed;
        public CancellationTokenSource Cts { get; } = new();
        public volatile Connection? Video;
        public volatile Connection? AudioTcp;
        public volatile Connection? Input;
        public volatile IPEndPoint? UdpAudio;
        public volatile bool ForceKeyframe = true;
        public bool Sound = true;
        public bool CursorOn = true;
        public int Width;
        public int Height;
        public int GenerationId;
        public uint FrameNumber;
        public int FrameNum;
        public int IdrCount;
        public Picture? Reference;
        public Picture? Spare;
        public string? LastInput;
        public int CursorX;
        public int CursorY;
        public DateTime? ScheduledAtUtc;
        public byte ScheduledState;
        public bool Terminating;
        public byte TerminalReason;
        public int Minutes;
        public TimeSpan Passed;

        public List<Connection> Closeables() => new[] { Control, Video, AudioTcp, Input }.OfType<Connection>().ToList();
    }

    private sealed class Connection
    {
        private readonly TcpClient _client;
        private readonly object _sendLock = new();
        private ushort _timestamp;

        public Connection(TcpClient client)
        {
            _client = client;
            Stream = client.GetStream();
        }

        public NetworkStream Stream { get; }
        public ZalmeTroFrameAssembler Assembler { get; } = new();
        public string Channel { get; set; } = "unauthenticated";
        public bool Authenticated { get; set; }
        public Session? Session { get; set; }

        public bool Send(PacketType type, byte[] payload)
        {
            try
            {
                lock (_sendLock)
                {
                    foreach (var (packet, size) in PacketProtocol.CreateChunkedPacketsWithSize(type, payload, _timestamp++))
                    {
                        Stream.Write(packet, 0, size);
                        PacketPool.Return(packet);
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return false;
            }
        }

        public void Close()
        {
            try { _client.Close(); } catch { }
        }
    }
}
