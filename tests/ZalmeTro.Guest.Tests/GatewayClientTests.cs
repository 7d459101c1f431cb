using ZalmeTro.Shared.Gateway;
using ZalmeTro.Stubs;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// GatewayClient (002) against the gateway stand-in on 127.0.0.1: what the gateway sends a registered guest unasked.
/// Registration, the PC lists and connects run in the lobby and web-bridge tests.
/// </summary>
public class GatewayClientTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zt-gateway-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly GatewayStub _gateway;
    private readonly GatewayClient _client = new();

    public GatewayClientTests()
    {
        _gateway = new GatewayStub(Path.Combine(AppContext.BaseDirectory, "data"), _store);
        _gateway.Start();
    }

    public void Dispose()
    {
        _client.Dispose();
        _gateway.Dispose();
        Directory.Delete(_store, recursive: true);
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
    public async Task GatewayPingsAreRaisedAndItsEndIsReported()
    {
        var pinged = Expect<bool>();
        var disconnected = Expect<bool>();
        _client.OnPingReceived += () => pinged.TrySetResult(true);
        _client.OnDisconnected += () => disconnected.TrySetResult(true);
        await ConnectAndRegisterAsync();

        _gateway.Ping();
        Assert.True(await pinged.Task.WaitAsync(Timeout));

        _gateway.Stop();
        Assert.True(await disconnected.Task.WaitAsync(Timeout));
        Assert.False(_client.IsConnected);
    }
}
