using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>TimeSync (002): the clock offset RenderingPipeline learns from the TimeSync exchange and the latencies it derives.</summary>
[Collection(ProcessWideCollection.Name)]
public class TimeSyncTests : IDisposable
{
    public void Dispose() => TimeSync.Reset();

    [Fact]
    public void OffsetIsTakenAtTheRoundTripMidpointAndMapsClientTimeToServerTime()
    {
        // Request sent at 1000, reply (server clock 50_000) back at 1100: the server read its clock at client time 1050.
        Assert.Equal(100, TimeSync.SetServerTimeOffsetFromExchange(50_000, 1_000, 1_100));
        Assert.Equal(48_950, TimeSync.GetServerTimeOffsetMs());
        Assert.Equal(50_950, TimeSync.ClientToServerTime(2_000));

        // Without a known send time the sample counts from the receive time.
        TimeSync.SetServerTimeOffset(50_000, 1_100);
        Assert.Equal(50_900, TimeSync.ClientToServerTime(2_000));

        Assert.Equal(2.5, TimeSync.CalculateLatencyMsFromUs(1_000_000, 1_002_500));
        Assert.Equal(-0.75, TimeSync.CalculateLatencyMsFromUs(1_000_750, 1_000_000));
    }
}
