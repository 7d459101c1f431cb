using ZalmeTro.Shared;

namespace ZalmeTro.Guest.Tests;

/// <summary>SingleInstance (002) on its named mutex, the part that runs off Windows.</summary>
public class SingleInstanceTests
{
    [Fact]
    public void ASecondInstanceIsRefusedWhileTheFirstHoldsTheMutex()
    {
        var mutexName = "ZalmeTro.Guest.Tests." + Guid.NewGuid().ToString("N");

        Assert.True(SingleInstance.EnsureSingleInstance(mutexName, "zalmetro-tests-no-such-process"));
        Assert.False(SingleInstance.EnsureSingleInstance(mutexName, "zalmetro-tests-no-such-process"));
    }
}
