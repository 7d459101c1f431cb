using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.Gateway;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>GatewayClient (002) against the gateway stand-in on 127.0.0.1, as GatewayManager (003) drives it.</summary>
public class GatewayClientTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zt-gateway-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly HttpStub _site;
    private readonly GatewayStub _gateway;
    private readonly GatewayClient _client = new();

    public GatewayClientTests()
    {
        // The gateway takes the tokens the web site stand-in issued: both keep them in the same store.
        _site = new HttpStub(Path.Combine(AppContext.BaseDirectory, "data"), _store);
        _site.Start();
        _gateway = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _store);
        _gateway.Start();
    }

    public void Dispose()
    {
        _client.Dispose();
        _gateway.Dispose();
        _site.Dispose();
        Directory.Delete(_store, recursive: true);
    }

    private async Task<string> SignInAsync()
    {
        using var api = new WebApiClient(_site.BaseUrl);
        return (await api.LoginAsync("guest1", "guest1-pass"))!.Token!;
    }

    private static TaskCompletionSource<T> Expect<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task<long> ConnectAndRegisterAsync()
    {
        var uniqueId = Expect<long>();
        _client.OnUniqueIdReceived += id => uniqueId.TrySetResult(id);
        Assert.True(await _client.ConnectAsync("127.0.0.1", _gateway.Port));
        _client.RegisterDevice(new DeviceInfo
        {
            DeviceId = "device-a", LoginId = "guest1", InsideIp = "127.0.0.1", Mac = "00-11-22-33-44-55", Version = "1.0.0.5",
        });
        return await uniqueId.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task RegistrationGivesAUniqueIdAndThePcListsAndClockFollow()
    {
        var publicIp = Expect<string>();
        var servers = Expect<List<ServerInfo>>();
        var franchise = Expect<(string Id, List<PcInfo> Pcs)>();
        var pinged = Expect<bool>();
        _client.OnPublicIpReceived += ip => publicIp.TrySetResult(ip);
        _client.OnServerListReceived += list => servers.TrySetResult(list);
        _client.OnPcsByFranchiseReceived += (id, pcs) => franchise.TrySetResult((id, pcs));
        _client.OnPingReceived += () => pinged.TrySetResult(true);

        var uniqueId = await ConnectAndRegisterAsync();
        Assert.True(uniqueId > 0);
        Assert.Equal(uniqueId, _client.UniqueId);
        Assert.Equal("127.0.0.1", await publicIp.Task.WaitAsync(Timeout));

        _client.RequestServerList("guest1", await SignInAsync());
        var list = await servers.Task.WaitAsync(Timeout);
        Assert.Equal(new long[] { 7001, 7002, 7003 }, list.Select(s => s.UniqueId));
        var pc = list[0];
        Assert.Equal(("PC-01", "127.0.0.1", 8555, "online", "RTX 4060", "Stub Store"), (pc.Name, pc.IpAddress, pc.Port, pc.Status, pc.GpuName, pc.StoreName));
        Assert.Equal(new[] { "127.0.0.1" }, pc.PrivateIps);

        _client.RequestPcsByFranchiseId("101");
        var (franchiseId, pcs) = await franchise.Task.WaitAsync(Timeout);
        Assert.Equal("101", franchiseId);
        Assert.Equal(new[] { (7001L, false), (7002L, true) }, pcs.Select(p => (p.UniqueId, p.IsInUse)));

        _gateway.Ping();
        Assert.True(await pinged.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task ConnectRequestIsAnsweredWithTheHostToConnectTo()
    {
        _gateway.HostIp = "127.0.0.1";
        _gateway.HostPort = 9555;
        var connectInfo = Expect<ConnectInfo>();
        _client.OnConnectInfo += info => connectInfo.TrySetResult(info);
        await ConnectAndRegisterAsync();
        new StubStore(_store).SetMinutes("guest1", 120);

        _client.RequestConnectWithAuth(7001, await SignInAsync(), "guest-1.0.0.5", 3,
            new Dictionary<string, object?> { ["deviceEpoch"] = true, ["structuredDecision"] = true });

        var info = await connectInfo.Task.WaitAsync(Timeout);
        Assert.Equal((7001L, "PC-01", "127.0.0.1", 9555, 1), (info.TargetUniqueId, info.Name, info.Ip, info.Port, info.LoginNum));
        Assert.Equal(("stub-host-session-token", 120, 3), (info.Token, info.AllowedMinutes, info.DeviceEpoch));
        Assert.True(info.SessionId > 0);
        Assert.False(string.IsNullOrEmpty(info.LeaseId));
        Assert.True(DateTimeOffset.Parse(info.LeaseExpiresAt!) > DateTimeOffset.UtcNow);
        Assert.True(info.CapabilityDeviceEpoch && info.CapabilityStructuredDecision);
    }

    [Fact]
    public async Task RefusedConnectRequestsRaiseErrors()
    {
        var message = Expect<string>();
        var detail = Expect<GatewayDecisionError>();
        _client.OnError += m => message.TrySetResult(m);
        _client.OnErrorDetailed += d => detail.TrySetResult(d);
        await ConnectAndRegisterAsync();
        var token = await SignInAsync();

        _client.RequestConnectWithAuth(9999, token);
        Assert.Equal("PC 9999 does not exist.", await message.Task.WaitAsync(Timeout));
        var missing = await detail.Task.WaitAsync(Timeout);
        Assert.Equal(("pc_not_found", false), (missing.Error, missing.Retriable));

        message = Expect<string>();
        detail = Expect<GatewayDecisionError>();
        _client.RequestConnectWithAuth(7002, token);
        Assert.Equal("PC PC-02 is in-use.", await message.Task.WaitAsync(Timeout));
        var busy = await detail.Task.WaitAsync(Timeout);
        Assert.Equal(("pc_unavailable", "in-use", "gateway", true), (busy.Error, busy.CanonicalBlockReason, busy.FinalDecisionSource, busy.Retriable));
    }

    [Fact]
    public async Task GatewayCanForceADisconnectAndEndTheSession()
    {
        var forced = Expect<ForceDisconnectData>();
        var disconnected = Expect<bool>();
        _client.OnForceDisconnect += data => forced.TrySetResult(data);
        _client.OnDisconnected += () => disconnected.TrySetResult(true);
        var uniqueId = await ConnectAndRegisterAsync();

        Assert.Equal(1, _gateway.ForceDisconnect(uniqueId, "admin", "PC maintenance", 10, "immediate"));
        var data = await forced.Task.WaitAsync(Timeout);
        Assert.Equal(("admin", "PC maintenance", 10, "immediate"), (data.Reason, data.Message, data.GracePeriod, data.DisconnectMode));

        _gateway.Stop();
        Assert.True(await disconnected.Task.WaitAsync(Timeout));
        Assert.False(_client.IsConnected);
    }
}
