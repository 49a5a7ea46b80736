using System.Diagnostics;
using Xunit;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

// Keys are typed through XTEST with xdotool, as a user's keyboard would.
[Collection("X11")]
public class X11InputTests
{
    [Fact]
    public void RawKeyPressIsObserved()
    {
        using var seen = new ManualResetEventSlim();
        void OnRaw(RawInputEvent e)
        {
            if (e.Kind == RawInputKind.KeyDown && e.KeyName == "F7" && e.KeySym == 0xFFC4) seen.Set();
        }
        X11RawKeys.RawInput += OnRaw;
        try
        {
            X11RawKeys.EnsureObserver();
            Assert.True(X11RawKeys.IsObserving);
            Xdotool("key F7");
            Assert.True(seen.Wait(TimeSpan.FromSeconds(5)));
        }
        finally { X11RawKeys.RawInput -= OnRaw; }
    }

    [Fact]
    public void GrabbedHotkeyFires()
    {
        using var fired = new ManualResetEventSlim();
        using var hotkey = new X11Hotkey();
        // Not Ctrl+Alt+F-key: XKB turns those into VT switches and no client ever sees them.
        Assert.True(hotkey.Register("k", X11Hotkey.Mod.Ctrl | X11Hotkey.Mod.Alt, fired.Set), hotkey.Status);
        Xdotool("key ctrl+alt+k");
        Assert.True(fired.Wait(TimeSpan.FromSeconds(5)));
    }

    private static void Xdotool(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!;
        p.WaitForExit();
    }
}
