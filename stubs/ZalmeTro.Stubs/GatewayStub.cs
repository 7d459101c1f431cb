// Stand-in for the ZalmeTro gateway server that GatewayClient (002, src/ZalmeTro.Shared/Gateway/GatewayClient.cs) talks to:
// TCP on 127.0.0.1, one JSON object per line, {"event": name, "data": ..., "meta": ...} in both directions.
// Handles what GatewayManager (003) sends: device registration (-> uniqueId, publicip), heartbeat, pong,
// requestServerList, requestPcsByFranchise, tryConnectLogin (-> connectInfo or error), guestSessionRebind and
// broadcastUpdate; sends ping and forceDisconnect on command.
// PCs and the host they point at come from <data>/pcs.json, read on every request. Tokens, paid minutes and PCs in use
// are the store's it shares with the web site and host stand-ins (StubStore): a list or connect needs a token the site
// issued (for that login), a connect needs paid minutes (else NO_TIME_BALANCE) and opens a session with a fresh session
// token (recorded with it; the host agent takes only that token for it) that puts the PC in use until the session
// ends: the host agent ends it when its guest leaves, the site on HttpApiHandler's disconnect_tcp callback, and the
// gateway itself when the guest's gateway connection ends before a host took the session up.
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
    private readonly StubStore _store;
    private readonly int _requestedPort;
    private readonly ConcurrentDictionary<int, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, long> _uniqueIdByDevice = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<int, Lease> _leases = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private long _nextUniqueId = 1_000_001;
    private int _nextSessionId;

    public GatewayStub(string dataDirectory, string storeDirectory, int port = 0)
    {
        _dataDirectory = dataDirectory;
        _store = new StubStore(storeDirectory);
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
            EndUntakenSessions(session);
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
            EndUntakenSessions(session);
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
            case "requestServerList":
                SendServerList(session, Text(data, "userId"), Text(data, "token"));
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
        session.Send("uniqueId", session.UniqueId);
        session.Send("publicip", session.RemoteAddress);
        Log($"registered device {deviceId} (login '{Text(data, "loginId")}') as {session.UniqueId}");
    }

    private void SendServerList(Session session, string userId, string token)
    {
        if (_store.LoginOf(token) != userId)
        {
            SendRefusal(session, "unauthorized", $"The token was not issued for '{userId}'.", null, false);
            return;
        }

        var (host, pcs) = LoadPcs();
        var servers = new JsonArray();
        foreach (var pc in pcs)
        {
            var inUse = _store.InUse(pc.UniqueId);
            servers.Add(new JsonObject
            {
                ["uniqueId"] = pc.UniqueId,
                ["name"] = pc.Name,
                ["ipAddress"] = HostIp ?? pc.Ip ?? host.Ip,
                ["privateIp"] = HostIp ?? pc.InsideIp ?? host.InsideIp,
                ["port"] = HostPort ?? pc.Port ?? host.Port,
                ["status"] = inUse ? "in-use" : pc.Status,
                ["pcNumber"] = pc.PcNumber,
                ["storeName"] = pc.StoreName,
                ["region"] = pc.Region,
                ["gpuName"] = pc.GpuName,
                ["allocationState"] = inUse ? "allocated" : pc.AllocationState,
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
            var inUse = _store.InUse(pc.UniqueId);
            list.Add(new JsonObject
            {
                ["uniqueId"] = pc.UniqueId,
                ["publicIp"] = HostIp ?? pc.Ip ?? host.Ip,
                ["port"] = HostPort ?? pc.Port ?? host.Port,
                ["loginNum"] = pc.LoginNum,
                ["isInUse"] = inUse || pc.Status == "in-use",
                ["allocationState"] = inUse ? "allocated" : pc.AllocationState,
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
        var loginId = _store.LoginOf(sessionToken);
        if (loginId == null)
        {
            SendRefusal(session, "unauthorized", "The session token was not issued by the web site.", null, false);
            return;
        }

        var (host, pcs) = LoadPcs();
        var pc = pcs.FirstOrDefault(p => p.UniqueId == targetUniqueId);
        if (pc == null)
        {
            SendRefusal(session, "pc_not_found", $"PC {targetUniqueId} does not exist.", null, false);
            return;
        }
        var status = _store.InUse(pc.UniqueId) ? "in-use" : pc.Status;
        if (status != "online")
        {
            SendRefusal(session, "pc_unavailable", $"PC {pc.Name} is {status}.", status, status == "in-use");
            return;
        }
        // HttpApiHandler looks for NO_TIME_BALANCE in the message of this error.
        var minutes = _store.Minutes(loginId);
        if (minutes <= 0)
        {
            SendRefusal(session, "NO_TIME_BALANCE", $"NO_TIME_BALANCE: '{loginId}' has no paid minutes left.", null, false);
            return;
        }

        var (pcSessionId, token) = _store.OpenSession(pc.UniqueId, loginId);
        session.PcSessionIds.Add(pcSessionId);
        var lease = new Lease($"lease-{pc.UniqueId}-{pcSessionId}", DateTimeOffset.UtcNow.AddSeconds(host.LeaseSeconds));
        _leases[pcSessionId] = lease;
        var info = new JsonObject
        {
            ["uniqueId"] = pc.UniqueId,
            ["ip"] = HostIp ?? pc.Ip ?? host.Ip,
            ["insideIp"] = HostIp ?? pc.InsideIp ?? host.InsideIp,
            ["port"] = HostPort ?? pc.Port ?? host.Port,
            ["loginNum"] = pc.LoginNum,
            ["name"] = pc.Name,
            ["token"] = token,
            ["allowedMinutes"] = minutes,
            ["sessionId"] = pcSessionId,
            ["leaseId"] = lease.Id,
            ["leaseExpiresAt"] = lease.ExpiresAt.ToString("o"),
            ["deviceEpoch"] = pc.DeviceEpoch,
            ["finalDecisionSource"] = "gateway",
            ["retriable"] = false,
            ["capabilities"] = new JsonObject { ["deviceEpoch"] = true, ["structuredDecision"] = true, ["rebootLatch"] = false },
        };
        session.Send("connectInfo", info);
        Log($"guest {session.UniqueId} ('{loginId}', {minutes} min) -> PC {pc.UniqueId} at {info["ip"]}:{info["port"]}, pcSessionId={pcSessionId}");
    }

    /// <summary>A guest that leaves the gateway before its PC's host took the session up gives the PC free again.</summary>
    private void EndUntakenSessions(Session session)
    {
        foreach (var pcSessionId in session.PcSessionIds)
        {
            if (_store.EndSession(pcSessionId, unlessTakenUp: true))
            {
                Log($"pcSessionId={pcSessionId} ended: guest #{session.Id} left before the host took it up");
            }
        }
    }

    private void Rebind(Session session, JsonObject? data)
    {
        var pcSessionId = data?["pcSessionId"]?.GetValue<int>() ?? 0;
        if (_leases.ContainsKey(pcSessionId))
        {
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

    private sealed record Lease(string Id, DateTimeOffset ExpiresAt);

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
        public ConcurrentBag<int> PcSessionIds { get; } = new();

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
