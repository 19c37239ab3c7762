using System.Collections.Concurrent;
using TabExplorer.Services;

namespace TabExplorer.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public void SecondLockIsRefusedWhileTheFirstHoldsIt()
    {
        Assert.True(SingleInstance.TryTakeLock());
        try
        {
            Assert.False(SingleInstance.TryTakeLock());
        }
        finally
        {
            SingleInstance.Release();
        }
    }

    [Fact]
    public void SentPathReachesTheListenerAndEmptyArrivesAsNull()
    {
        var received = new BlockingCollection<string?>();
        SingleInstance.Listen(received.Add);
        try
        {
            Assert.True(SingleInstance.SendToExisting("/data/photos"));
            Assert.True(received.TryTake(out var path, TimeSpan.FromSeconds(10)));
            Assert.Equal("/data/photos", path);

            Assert.True(SingleInstance.SendToExisting(""));
            Assert.True(received.TryTake(out var empty, TimeSpan.FromSeconds(10)));
            Assert.Null(empty);
        }
        finally
        {
            SingleInstance.Release();
        }
    }
}
