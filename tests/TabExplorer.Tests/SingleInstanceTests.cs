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

            // Here a pipe is a Unix socket, whose closing instance would still take a connection
            // into its backlog and drop it; Windows makes the client wait for the next instance.
            Thread.Sleep(300);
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
