using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Media;
using Xunit;
using ZaldeDor.Behaviour;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

// A real window under the session's X server; idleness is the server's own idle counter, which
// `xset s reset` zeroes and xdotool's input resets.
[Collection("Process-wide state")]
public class IdleAnimatorTests
{
    public IdleAnimatorTests()
    {
        // Each test gets an empty config folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task FloaterFliesAfterTheIdleTimeoutAndGoesBackOnInput()
    {
        var s = AppSettings.Current;
        s.IdleFloaterAnimationEnabled = true;
        // A timeout of 0 min 1 s.
        s.IdleFloaterAnimationMinutes = 0;
        s.IdleFloaterAnimationSeconds = 1;
        s.IdleFloaterAnimationMode = (int)IdleAnimMode.Bounce;
        var (window, floater, animator) = await Ui.Run(Surface);
        try
        {
            // Zeroing the server's idle counter makes the 1 s count from here.
            Run("xset", "s reset");
            var idleFor = Stopwatch.StartNew();
            Assert.True(await Ui.Run(() => AtHome(floater)));

            Assert.True(await Until(() => !AtHome(floater), TimeSpan.FromSeconds(5)));
            // A start well before 1 s would mean it did not wait for idleness. The 0.1 s margin
            // allows for timer granularity.
            Assert.True(idleFor.Elapsed >= TimeSpan.FromSeconds(0.9), $"started after {idleFor.Elapsed}");

            // Relative pointer motion is input to the server and resets its idle counter.
            Run("xdotool", "mousemove_relative 3 3");
            Assert.True(await Until(() => AtHome(floater), TimeSpan.FromSeconds(3)));
        }
        finally
        {
            // Current is shared settings, so the animation is turned off again for later tests.
            s.IdleFloaterAnimationEnabled = false;
            await Ui.Run(() => { animator.Dispose(); window.Close(); });
        }
    }

    [Fact]
    public async Task TestRunTogglesOnThenOff()
    {
        var (window, floater, animator) = await Ui.Run(Surface);
        try
        {
            // The first call starts the test run and returns true; the second stops it and returns
            // false.
            Assert.True(await Ui.Run(animator.StartIdleAnimationTest));
            Assert.True(await Until(() => !AtHome(floater), TimeSpan.FromSeconds(3)));
            Assert.False(await Ui.Run(animator.StartIdleAnimationTest));
        }
        finally { await Ui.Run(() => { animator.Dispose(); window.Close(); }); }
    }

    /// <summary>A plain window holding a canvas with a 15 px floater at (100, 120), as the surface has.</summary>
    private static (Window, Border, IdleAnimator) Surface()
    {
        var canvas = new Canvas();
        var floater = new Border { Width = 15, Height = 15, CornerRadius = new(7.5), Background = Brushes.DodgerBlue, ZIndex = 50 };
        Canvas.SetLeft(floater, 100);
        Canvas.SetTop(floater, 120);
        canvas.Children.Add(floater);
        var window = new Window { Width = 640, Height = 480, Content = canvas };
        window.Show();
        return (window, floater, new IdleAnimator(window, canvas, floater, () => false, () => false, null));
    }

    /// <summary>
    /// Home is the exact position set in Surface; any other position counts as flying.
    /// </summary>
    private static bool AtHome(Border floater) => Canvas.GetLeft(floater) == 100 && Canvas.GetTop(floater) == 120;

    private static async Task<bool> Until(Func<bool> check, TimeSpan limit)
    {
        var deadline = DateTime.UtcNow + limit;
        // The check reads control properties, so it runs on the UI thread each time.
        while (!await Ui.Run(check))
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(50);
        }
        return true;
    }

    private static void Run(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}
