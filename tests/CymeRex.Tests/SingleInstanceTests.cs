using Avalonia.Threading;
using Xunit;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

[Collection("Process-wide state")]
public class SingleInstanceTests
{
    [Fact]
    public void SecondCopyIsRefusedAndReachesTheFirst()
    {
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("cymerex-run-").FullName);
        Assert.True(SingleInstance.TryAcquire());
        try
        {
            Assert.False(SingleInstance.TryAcquire());

            // The callback is posted to Avalonia's UI thread. With no app running, that dispatcher
            // belongs to the thread that first touches it and nothing runs its queue: touched here
            // first, this thread owns it and runs the queue below.
            bool owner = Dispatcher.UIThread.CheckAccess();
            int calls = 0;
            SingleInstance.StartListening(() => Interlocked.Increment(ref calls));
            SingleInstance.SignalRunningCopy();

            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (Volatile.Read(ref calls) == 0 && DateTime.UtcNow < deadline)
            {
                if (owner) Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
            Assert.Equal(1, calls);
        }
        finally { SingleInstance.Shutdown(); }

        // Released on shutdown.
        Assert.True(SingleInstance.TryAcquire());
        SingleInstance.Shutdown();
    }
}
