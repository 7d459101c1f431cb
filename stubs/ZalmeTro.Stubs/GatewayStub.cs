// Stand-in for the ZalmeTro gateway server that GatewayClient (002, zennonex/gateway/GatewayClient.cs) talks to:
// TCP on 127.0.0.1, one JSON object per line, {"event": name, "data": ..., "meta": ...} in both directions.
// Handles what GatewayManager (003) sends: device registration (-> uniqueId, publicip), heartbeat, pong,
// timeRequest, requestServerList, requestPcsByFranchise, tryConnectLogin (-> connectInfo or error),
// guestSessionRebind and broadcastUpdate; sends ping and forceDisconnect on command.
// PCs and the host they point at come from <data>/pcs.json, read on every request.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeTro.Stubs;

public sealed class GatewayStub : IDisposable
{
    private readonly string _dataDirectory;
    private readonly int _requestedPort;
    private readonly ConcurrentDictionary<int, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, long> _uniqueIdByDevice = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<int, Lease> _leases = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private long _nextUniqueId = 1_000_001;
    private int _nextSessionId;
    private int _nextPcSessionId = 500;

    public GatewayStub(string dataDirectory, int port = 0)
    {
        _dataDirectory = dataDirectory;
        _requestedPort = port;
    }

    /// <summary>Port actually bound (valid after Start).</summary>
    public int Port { get; private set; }

    /// <summary>Host address handed out in connectInfo/server lists; null = the value in pcs.json.</summary>
    public string? HostIp { get; set; }

    /// <summary>Host port handed out in connectInfo/server lists; null = the value in pcs.json.</summary>
    public int? HostPort { get; set; }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        _ = AcceptLoopAsync(_listener, _cts.Token);
        Log($"listening on 127.0.0.1:{Port}, data {_dataDirectory}");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        foreach (var session in _sessions.Values)
        {
            session.Close();
        }
        _sessions.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>Sends forceDisconnect to the guest registered as <paramref name="uniqueId"/> (null = every guest). Returns how many were told.</summary>
    public int ForceDisconnect(long? uniqueId, string reason, string message, int gracePeriodSeconds = 5, string? disconnectMode = null)
    {
        var targets = _sessions.Values.Where(s => uniqueId == null || s.UniqueId == uniqueId).ToList();
        foreach (var session in targets)
        {
            session.Send("forceDisconnect", new JsonObject
            {
                ["reason"] = reason,
                ["message"] = message,
                ["disconnectMode"] = disconnectMode,
                ["gracePeriod"] = gracePeriodSeconds,
            });
        }
        Log($"forceDisconnect ({reason}) sent to {targets.Count} guest(s)");
        return targets.Count;
    }

    /// <summary>Sends ping to every connected guest (GatewayClient answers pong).</summary>
    public int Ping()
    {
        foreach (var session in _sessions.Values)
        {
            session.Send("ping", null);
        }
        return _sessions.Count;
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

            var session = new Session(Interlocked.Increment(ref _nextSessionId), client);
            _sessions[session.Id] = session;
            _ = Task.Run(() => ServeAsync(session, ct));
        }
    }

    private async Task ServeAsync(Session session, CancellationToken ct)
    {
        Log($"guest #{session.Id} connected from {session.RemoteAddress}");
        try
        {
            using var reader = new StreamReader(session.Stream, new UTF8Encoding(false));
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                {
                    break;
                }
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    Handle(session, line);
                }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException)
                {
                    // Not JSON, or a field of the wrong type: refuse the message, keep the session.
                    Log($"bad message from {session.UniqueId}: {ex.Message}");
                    session.Send("error", "bad request: " + ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            session.Close();
            Log($"guest #{session.Id} gone");
        }
    }

    private void Handle(Session session, string line)
    {
        var root = JsonNode.Parse(line);
        var eventName = root?["event"]?.GetValue<string>() ?? string.Empty;
        var data = root?["data"] as JsonObject;
        switch (eventName)
        {
            case "uniqueId":
                Register(session, data);
                break;
            case "heartbeat":
                Log($"heartbeat from {session.UniqueId}");
                break;
            case "pong":
                Log($"pong from {session.UniqueId}");
                break;
            case "timeRequest":
                session.Send("timeResponse", new JsonObject { ["gateUtcTicks"] = DateTime.UtcNow.Ticks });
                break;
            case "requestServerList":
                SendServerList(session);
                break;
            case "requestPcsByFranchise":
                SendPcsByFranchise(session, Text(data, "franchiseId"));
                break;
            case "tryConnectLogin":
                ConnectWithAuth(session, data);
                break;
            case "guestSessionRebind":
                Rebind(session, data);
                break;
            case "broadcastUpdate":
                Log($"broadcastUpdate from {session.UniqueId}: franchise={Text(data, "franchiseId")}, uniqueId={data?["uniqueId"]}, {Text(data, "updateFileBase64").Length} base64 chars");
                break;
            default:
                Log($"unhandled event '{eventName}' from {session.UniqueId}");
                break;
        }
    }

    private void Register(Session session, JsonObject? data)
    {
        var deviceId = Text(data, "deviceId");
        if (deviceId.Length == 0)
        {
            session.Send("error", "deviceId required");
            return;
        }

        // The same device keeps its uniqueId across reconnects.
        session.UniqueId = _uniqueIdByDevice.GetOrAdd(deviceId, _ => Interlocked.Increment(ref _nextUniqueId) - 1);
        session.LoginId = Text(data, "loginId");
        session.Send("uniqueId", session.UniqueId);
        session.Send("publicip", session.RemoteAddress);
        Log($"registered device {deviceId} (login '{session.LoginId}') as {session.UniqueId}");
    }

    private void SendServerList(Session session)
    {
        var (host, pcs) = LoadPcs();
        var servers = new JsonArray();
        foreach (var pc in pcs)
        {
            servers.Add(new JsonObject
            {
                ["uniqueId"] = pc.UniqueId,
                ["name"] = pc.Name,
                ["ipAddress"] = HostIp ?? pc.Ip ?? host.Ip,
                ["privateIp"] = HostIp ?? pc.InsideIp ?? host.InsideIp,
                ["port"] = HostPort ?? pc.Port ?? host.Port,
                ["status"] = pc.Status,
                ["pcNumber"] = pc.PcNumber,
                ["storeName"] = pc.StoreName,
                ["region"] = pc.Region,
                ["gpuName"] = pc.GpuName,
                ["allocationState"] = pc.AllocationState,
            });
        }
        session.Send("serverListResponse", new JsonObject { ["servers"] = servers });
    }

    private void SendPcsByFranchise(Session session, string franchiseId)
    {
        var (host, pcs) = LoadPcs();
        var list = new JsonArray();
        foreach (var pc in pcs.Where(p => string.Equals(p.FranchiseId, franchiseId, StringComparison.Ordinal)))
        {
            list.Add(new JsonObject
            {
                ["uniqueId"] = pc.UniqueId,
                ["publicIp"] = HostIp ?? pc.Ip ?? host.Ip,
                ["port"] = HostPort ?? pc.Port ?? host.Port,
                ["loginNum"] = pc.LoginNum,
                ["isInUse"] = pc.Status == "in-use",
                ["allocationState"] = pc.AllocationState,
            });
        }
        session.Send("pcsByFranchiseResponse", new JsonObject { ["franchiseId"] = franchiseId, ["pcs"] = list });
    }

    private void ConnectWithAuth(Session session, JsonObject? data)
    {
        var targetUniqueId = data?["targetUniqueId"]?.GetValue<long>() ?? 0;
        var sessionToken = Text(data, "sessionToken");
        if (session.UniqueId <= 0)
        {
            SendRefusal(session, "not_registered", "Register the device before connecting.", null, true);
            return;
        }
        if (sessionToken.Length == 0)
        {
            SendRefusal(session, "unauthorized", "A session token is required.", null, false);
            return;
        }

        var (host, pcs) = LoadPcs();
        var pc = pcs.FirstOrDefault(p => p.UniqueId == targetUniqueId);
        if (pc == null)
        {
            SendRefusal(session, "pc_not_found", $"PC {targetUniqueId} does not exist.", null, false);
            return;
        }
        if (pc.Status != "online")
        {
            SendRefusal(session, "pc_unavailable", $"PC {pc.Name} is {pc.Status}.", pc.Status, pc.Status == "in-use");
            return;
        }

        var pcSessionId = Interlocked.Increment(ref _nextPcSessionId);
        var lease = new Lease($"lease-{pc.UniqueId}-{pcSessionId}", DateTimeOffset.UtcNow.AddSeconds(host.LeaseSeconds), host.LeaseSeconds);
        _leases[pcSessionId] = lease;
        var info = new JsonObject
        {
            ["uniqueId"] = pc.UniqueId,
            ["ip"] = HostIp ?? pc.Ip ?? host.Ip,
            ["insideIp"] = HostIp ?? pc.InsideIp ?? host.InsideIp,
            ["port"] = HostPort ?? pc.Port ?? host.Port,
            ["loginNum"] = pc.LoginNum,
            ["name"] = pc.Name,
            ["token"] = host.Token,
            ["allowedMinutes"] = pc.AllowedMinutes,
            ["sessionId"] = pcSessionId,
            ["leaseId"] = lease.Id,
            ["leaseExpiresAt"] = lease.ExpiresAt.ToString("o"),
            ["deviceEpoch"] = pc.DeviceEpoch,
            ["finalDecisionSource"] = "gateway",
            ["retriable"] = false,
            ["capabilities"] = new JsonObject { ["deviceEpoch"] = true, ["structuredDecision"] = true, ["rebootLatch"] = false },
        };
        session.Send("connectInfo", info);
        Log($"guest {session.UniqueId} -> PC {pc.UniqueId} at {info["ip"]}:{info["port"]}, pcSessionId={pcSessionId}");
    }

    private void Rebind(Session session, JsonObject? data)
    {
        var pcSessionId = data?["pcSessionId"]?.GetValue<int>() ?? 0;
        if (_leases.TryGetValue(pcSessionId, out var lease))
        {
            _leases[pcSessionId] = lease with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(lease.Seconds) };
            Log($"guest {session.UniqueId} rebound pcSessionId={pcSessionId}");
        }
        else
        {
            Log($"guest {session.UniqueId} rebind for unknown pcSessionId={pcSessionId}");
        }
    }

    private static void SendRefusal(Session session, string error, string message, string? blockReason, bool retriable)
    {
        session.Send("error", new JsonObject
        {
            ["error"] = error,
            ["message"] = message,
            ["finalDecisionSource"] = "gateway",
            ["canonicalBlockReason"] = blockReason,
            ["retriable"] = retriable,
        });
    }

    private (HostEntry Host, List<PcEntry> Pcs) LoadPcs()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var file = JsonSerializer.Deserialize<PcsFile>(File.ReadAllText(Path.Combine(_dataDirectory, "pcs.json")), options)
                   ?? new PcsFile();
        return (file.Host, file.Pcs);
    }

    private static string Text(JsonObject? data, string name)
    {
        return data?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : string.Empty;
    }

    private static void Log(string message) => Console.WriteLine("[gateway-stub] " + message);

    private sealed record Lease(string Id, DateTimeOffset ExpiresAt, int Seconds);

    private sealed class PcsFile
    {
        public HostEntry Host { get; set; } = new();
        public List<PcEntry> Pcs { get; set; } = new();
    }

    private sealed class HostEntry
    {
        public string Ip { get; set; } = "127.0.0.1";
        public string InsideIp { get; set; } = "127.0.0.1";
        public int Port { get; set; }
        public string Token { get; set; } = string.Empty;
        public int LeaseSeconds { get; set; } = 90;
    }

    private sealed class PcEntry
    {
        public long UniqueId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FranchiseId { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public int PcNumber { get; set; }
        public int LoginNum { get; set; }
        public string GpuName { get; set; } = string.Empty;
        public string Status { get; set; } = "online";
        public string AllocationState { get; set; } = string.Empty;
        public int AllowedMinutes { get; set; }
        public int? DeviceEpoch { get; set; }
        public string? Ip { get; set; }
        public string? InsideIp { get; set; }
        public int? Port { get; set; }
    }

    private sealed class Session
    {
        private readonly TcpClient _client;
        private readonly object _sendLock = new();

        public Session(int id, TcpClient client)
        {
            Id = id;
            _client = client;
            Stream = client.GetStream();
            RemoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
        }

        public int Id { get; }
        public NetworkStream Stream { get; }
        public string RemoteAddress { get; }
        public long UniqueId { get; set; }
        public string LoginId { get; set; } = string.Empty;

        public void Send(string eventName, JsonNode? data)
        {
            var json = new JsonObject { ["event"] = eventName, ["data"] = data }.ToJsonString();
            var bytes = Encoding.UTF8.GetBytes(json + "\n");
            try
            {
                lock (_sendLock)
                {
                    Stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            try { _client.Close(); } catch { }
        }
    }
}
