using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace CymeRex.Tests;

/// <summary>
/// Avalonia on the test desktop's X server, on a thread of its own that runs the UI loop for the
/// rest of the test process; controls are made and read on it through Run. Avalonia's UI
/// dispatcher belongs to the thread that first touches it, so that thread starts, and touches it
/// first, as the test assembly loads: before the tests that share the dispatcher run.
/// </summary>
internal static class Ui
{
    private static readonly TaskCompletionSource<Dispatcher> Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static Task<T> Run<T>(Func<T> f) => Dispatcher().InvokeAsync(f).GetTask();

    public static Task Run(Action f) => Dispatcher().InvokeAsync(f).GetTask();

    private static Dispatcher Dispatcher() =>
        Ready.Task.Wait(TimeSpan.FromSeconds(20)) ? Ready.Task.Result : throw new TimeoutException("Avalonia did not start");

    [ModuleInitializer]
    internal static void Start()
    {
        // Without an X display (outside stubs/desktop-session) Run reports why instead.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            Ready.SetException(new InvalidOperationException("no DISPLAY: run the tests in stubs/desktop-session"));
            return;
        }
        // Not waited for here: the thread runs no code of this assembly until its loading is done.
        new Thread(() =>
        {
            try
            {
                _ = Avalonia.Threading.Dispatcher.UIThread;
                AppBuilder.Configure<TestApp>().UsePlatformDetect().WithInterFont().SetupWithoutStarting();
            }
            catch (Exception ex) { Ready.SetException(ex); return; }
            Ready.SetResult(Avalonia.Threading.Dispatcher.UIThread);
            Avalonia.Threading.Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "Avalonia UI" }.Start();
    }

    private sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());
    }
}
