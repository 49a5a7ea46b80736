using Avalonia.Threading;
using Xunit;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

[Collection("Process-wide state")]
public class SingleInstanceTests
{
    [Fact]
    public async Task SecondCopyIsRefusedAndReachesTheFirst()
    {
        // The single-instance lock lives in the runtime folder. A fresh one means no other copy
        // holds it.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("cymerex-run-").FullName);
        // The UI thread is started before the listener posts the callback to it.
        await Ui.Run(() => { });
        Assert.True(SingleInstance.TryAcquire());
        try
        {
            Assert.False(SingleInstance.TryAcquire());
            // The signal reaches the first copy's callback, on Avalonia's UI thread.
            var reached = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            SingleInstance.StartListening(() => reached.TrySetResult(Dispatcher.UIThread.CheckAccess()));
            SingleInstance.SignalRunningCopy();
            Assert.True(await reached.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { SingleInstance.Shutdown(); }

        // Released on shutdown.
        Assert.True(SingleInstance.TryAcquire());
        // Released again, so later tests can take the lock.
        SingleInstance.Shutdown();
    }
}
