using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Xunit;
using ZaldeDor.Behaviour;
using ZaldeDor.Platform;
using ZaldeDor.Tools;

namespace CymeRex.Tests;

public class ToolsTests
{
    [Fact]
    public void CalculatorAndUnitConverterGiveTheirResults()
    {
        // 0x10 << 2 is 64, and 64 | 0b11 (3) is 67.
        Assert.Equal(67, ExprEval.Eval("(0x10 << 2) | 0b11"));
        // Division by zero makes TryEval return false; it does not yield an infinity.
        Assert.False(ExprEval.TryEval("1 / 0", out _));
        Assert.True(UnitConvert.TryParse("212 fahrenheit to celsius", out var shown, out var copy));
        // The shown text keeps both units. The copied text is the bare number only.
        Assert.Equal(("212 °F = 100 °C", "100"), (shown, copy));
    }

    [Fact]
    public void DevTransformsHashAndEncode()
    {
        // Build returns (shown, value) pairs. Given an argument, it hashes the argument and
        // ignores the empty clipboard.
        Assert.Contains(("SHA-256: ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                         "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), DevTransforms.Build("sha256 abc", ""));
        // With no argument the clipboard text is the operand.
        Assert.Equal("aGVsbG8=", DevTransforms.Build("b64enc", "hello").Single().Value);
    }
}

// The tool windows run on the test process's one UI thread, and the WhoIs servers come from
// environment variables: both process-wide.
[Collection("Process-wide state")]
public class ToolWindowsTests
{
    public ToolWindowsTests()
    {
        OpenedWindows.Track();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task WhoIsIsAnsweredByRdapAndFallsBackToWhois()
    {
        int whoisPort = TestHost.FreePort(), rdapPort = TestHost.FreePort();
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(TestHost.RepoRoot(), "stubs", "whois-rdap"));
        psi.ArgumentList.Add(whoisPort.ToString());
        psi.ArgumentList.Add(rdapPort.ToString());
        using var stub = Process.Start(psi)!;
        try
        {
            // The stub prints a line once its servers listen. A stub that never starts fails the
            // test within 10 s instead of hanging.
            Assert.NotNull(await stub.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            // Set only after the stub is up; the lookups take their servers from these variables.
            Environment.SetEnvironmentVariable("CYMEREX_WHOIS_SERVER", "127.0.0.1:" + whoisPort);
            Environment.SetEnvironmentVariable("CYMEREX_RDAP_SERVER", "http://127.0.0.1:" + rdapPort);

            var a = await WhoIsLookup.LookupAsync("127.0.0.1");
            Assert.Equal(("RDAP", "localhost", "Internet Assigned Numbers Authority (loopback)", "ZZ"),
                         (a.Source, a.ReverseDns, a.Owner, a.Country));
            Assert.Contains("NET-127-0-0-0-1", a.Raw);

            // No RDAP server listening: the WHOIS record answers instead.
            Environment.SetEnvironmentVariable("CYMEREX_RDAP_SERVER", "http://127.0.0.1:" + TestHost.FreePort());
            // A fresh free port has nothing listening, so the RDAP request fails and WHOIS
            // answers.
            var b = await WhoIsLookup.LookupAsync("localhost");
            Assert.Equal(("WHOIS", "Stand-in Loopback Holder"), (b.Source, b.Owner));
            Assert.Contains("Registrar: Stand-in Registrar", b.Raw);
        }
        finally
        {
            // Cleared even on failure, so no later lookup in this process reaches the dead stub.
            Environment.SetEnvironmentVariable("CYMEREX_WHOIS_SERVER", null);
            Environment.SetEnvironmentVariable("CYMEREX_RDAP_SERVER", null);
            stub.Kill();
        }
    }

    [Fact]
    public async Task SnippetIsTypedIntoTheAppTheUserWasIn()
    {
        const string snippet = "Hi there, X11! ✓";
        // xev, another program's window, prints each key it gets with the text it makes.
        var psi = new ProcessStartInfo("xev", "-name snippettarget -event keyboard") { UseShellExecute = false, RedirectStandardOutput = true };
        // Makes xev print non-ASCII text, like the check mark, as UTF-8.
        psi.Environment["LANG"] = "C.UTF-8";
        using var xev = Process.Start(psi)!;
        var typed = new System.Text.StringBuilder();
        xev.OutputDataReceived += (_, e) =>
        {
            // Keys that make no text, such as Shift, report 0 bytes; the [1-9] skips them. Appends
            // are locked because this handler runs on another thread than the polling assertion.
            if (e.Data is { } line && Regex.Match(line, "XmbLookupString gives [1-9].*?\"(.*)\"$") is { Success: true } m)
                lock (typed) typed.Append(m.Groups[1].Value);
        };
        xev.BeginOutputReadLine();
        try
        {
            // --sync makes xdotool wait until xev's window exists and is active.
            Xdotool("search --sync --onlyvisible --name ^snippettarget$ windowactivate --sync");
            // Our window now has focus over xev's, as the floater menu leaves it. CaptureTarget
            // has to pick the window below it.
            var own = await OwnWindowInFront();
            try
            {
                SnippetService.CaptureTarget();
                SnippetService.TypeIntoTarget(snippet);
                // The whole snippet gets 8 s instead of the default 5.
                Assert.True(await Until(() => { lock (typed) return typed.ToString() == snippet; }, 8000), "typed: " + typed);
            }
            finally { await Ui.Run(own.Close); }
        }
        finally { xev.Kill(); }
    }

    [Fact]
    public async Task ColourPickerEyedropperReadsAWindowOfKnownColour()
    {
        // The red window covers 300..500 across and 300..450 down.
        using var logo = new Xlogo("picktest", "200x150+300+300", "red");
        var picker = await Ui.Run(() =>
        {
            var w = new ColorPickerWindow(Colors.White);
            w.Show();
            return w;
        });
        try
        {
            await Ui.Run(() => picker.GetVisualDescendants().OfType<Button>()
                .First(b => (b.Content as string)?.Contains("Eyedropper") == true)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
            // 400,380 lies inside the red window.
            Xdotool("mousemove 400 380");
            await Task.Delay(300);
            // Held long enough for the eyedropper's 30 ms poll to see the press.
            Xdotool("mousedown 1");
            await Task.Delay(200);
            Xdotool("mouseup 1");
            Assert.True(await Until(async () => await Ui.Run(() => picker.Color) == Colors.Red),
                        "picked " + await Ui.Run(() => picker.Color));
        }
        finally { await Ui.Run(picker.Close); }
    }

    [Fact]
    public async Task SnapZoneClickPlacesTheAppTheUserWasIn()
    {
        using var logo = new Xlogo("snaptest", "300x200+100+100", "blue");
        Xdotool($"windowactivate --sync {logo.Id}");
        var own = await OwnWindowInFront();
        // Halves on the 1920x1080 screen, so the right zone is 960,0 960x1080.
        ToolsSettings.Current.SnapZoneLayout = 0;   // halves
        Xdotool("mousemove 500 500");
        await Ui.Run(SnapZonesOverlay.ShowForForeground);
        // The overlay was opened while our window was in front. Closing it leaves xlogo as the
        // window the zone click places.
        await Ui.Run(own.Close);
        await OpenedWindows.WaitFor("Snap Zones");
        await Task.Delay(300);
        // X = 1400 falls in the right half, past 960.
        Xdotool("mousemove 1400 500 click 1");
        Assert.True(await Until(() => X11WindowArrange.FrameRect(logo.Id) == new X11WindowArrange.Rect(960, 0, 960, 1080)),
                    "frame " + X11WindowArrange.FrameRect(logo.Id));
    }

    [Fact]
    public async Task RulerDragCopiesTheMeasuredLength()
    {
        ToolsSettings.Current.RulerUnitSystem = "Pixels";
        Xdotool("mousemove 100 100");
        // Toggle opens the ruler; the Toggle in the finally closes it, which the last assertion
        // checks.
        await Ui.Run(ScreenRulerOverlay.Toggle);
        var ruler = await OpenedWindows.WaitFor("Screen Ruler");
        try
        {
            await Task.Delay(300);
            Xdotool("mousedown 1");
            Xdotool("mousemove 400 500");
            await Task.Delay(100);
            // Run returns the clipboard's own task, hence await await below.
            Xdotool("mouseup 1");
            // A 300 by 400 pixel drag is 500 pixels long.
            Assert.True(await Until(async () => await await Ui.Run(() => TopLevel.GetTopLevel(ruler)!.Clipboard!.TryGetTextAsync()) == "500 px"));
        }
        finally { await Ui.Run(ScreenRulerOverlay.Toggle); }
        Assert.False(await OpenedWindows.AnyOpen("Screen Ruler"));
    }

    /// <summary>A window of this process with the focus, as the floater menu leaves it: the tools
    /// then act on the other program's window below it.</summary>
    private static async Task<Window> OwnWindowInFront()
    {
        var own = await Ui.Run(() =>
        {
            var w = new Window { Title = "own window", Width = 200, Height = 100 };
            w.Show();
            w.Activate();
            return w;
        });
        nint xid = await Ui.Run(() => own.TryGetPlatformHandle()!.Handle);
        Assert.True(await Until(() => X11Behaviour.ActiveWindow() == xid));
        return own;
    }

    internal static async Task<bool> Until(Func<bool> ok, int timeoutMs = 5000) => await Until(() => Task.FromResult(ok()), timeoutMs);

    internal static async Task<bool> Until(Func<Task<bool>> ok, int timeoutMs = 5000)
    {
        // Polls every 50 ms. After the timeout it checks once more, so a condition that turns true
        // right at the end still passes.
        for (int waited = 0; waited < timeoutMs; waited += 50)
        {
            if (await ok()) return true;
            await Task.Delay(50);
        }
        return await ok();
    }

    internal static string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        // Reading to the end before WaitForExit keeps a full output pipe from blocking xdotool.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>An xlogo window of one colour (logo and background alike), closed on dispose.</summary>
    internal sealed class Xlogo : IDisposable
    {
        private readonly Process _p;
        public nint Id { get; }

        public Xlogo(string name, string geometry, string colour)
        {
            // Foreground and background share one colour, so every pixel of the window is that
            // colour.
            _p = Process.Start(new ProcessStartInfo("xlogo", $"-name {name} -geometry {geometry} -bg {colour} -fg {colour}")
                { UseShellExecute = false })!;
            // --sync waits for a visible window with this class name; if several match, the first
            // id is taken.
            Id = (nint)long.Parse(Xdotool($"search --sync --onlyvisible --classname {name}").Split('\n')[0]);
        }

        /// <summary>
        /// Waits for the exit, so the window is gone before the next test.
        /// </summary>
        public void Dispose() { _p.Kill(); _p.WaitForExit(); }
    }
}

/// <summary>The windows the tools open, seen through Avalonia's class-wide Opened event.</summary>
internal static class OpenedWindows
{
    private static readonly List<Window> All = new();
    private static bool _tracking;

    /// <summary>
    /// Wait blocks the caller until the handler is registered, so no window opened afterwards is
    /// missed.
    /// </summary>
    public static void Track() => Ui.Run(() =>
    {
        if (_tracking) return;
        _tracking = true;
        // All is only touched on the UI thread and never cleared: closed windows stay in it, hence
        // the IsVisible checks.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => All.Add(w));
    }).Wait();

    /// <summary>The latest visible window with this title, waited for.</summary>
    public static async Task<Window> WaitFor(string title, int timeoutMs = 5000)
    {
        Window? w = null;
        Assert.True(await ToolWindowsTests.Until(async () => (w = await Ui.Run(() => All.LastOrDefault(x => x.Title == title && x.IsVisible))) != null, timeoutMs),
                    $"no window titled '{title}' opened");
        return w!;
    }

    public static Task<bool> AnyOpen(string title) => Ui.Run(() => All.Any(x => x.Title == title && x.IsVisible));
}
