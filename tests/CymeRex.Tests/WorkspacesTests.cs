using System.Diagnostics;
using Avalonia;
using Xunit;
using ZaldeDor.Layouts;
using ZaldeDor.Platform;
using ZaldeDor.Surface;

namespace CymeRex.Tests;

// The surface runs on the UI thread with its config in a temporary folder; the window it arranges is
// an xlogo on the test session's display.
[Collection("Process-wide state")]
public class WorkspacesTests
{
    [Fact]
    public async Task WorkspaceIsCapturedAppliedAndUndone()
    {
        // A fresh config folder keeps the surface's settings and workspaces out of the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
        var title = "wstest-" + Guid.NewGuid().ToString("N");
        // Disposing Process does not end xlogo; the Kill in the finally does.
        using var xlogo = Process.Start("xlogo", $"-geometry 300x200+200+200 -title {title}");
        try
        {
            var app = (await Find(() => Task.FromResult(X11Windows.ListWindows().Windows.FirstOrDefault(w => w.Title == title))))!.Id;
            var (surface, features) = await Ui.Run(() =>
            {
                // Past the first-run setup window, which would otherwise stay open for the rest of the run.
                ZaldeDor.Settings.AppSettings.Current.SummonSetupCompleted = true;
                var s = new CymeRexSurface();
                s.Show();
                return (s, new LayoutFeatures(s));
            });
            // Polled until the surface lists a panel named Files.
            var files = (await Find(() => Ui.Run(() => surface.LayoutPanels.FirstOrDefault(p => p.Name == "Files"))))!;
            try
            {
                await Ui.Run(() => files.Restore(AnchorEdge.Custom, new Point(40, 60), 320, 240));
                // The window's frame at capture time, which apply must bring back.
                var saved = X11WindowArrange.FrameRect(app)!.Value;

                var ws = await Ui.Run(() => features.CaptureWorkspace("Focus", true, false, true, false));
                Assert.Equal("CymeRex Layout + Apps Layout", ws.SectionsSummary);
                Assert.Null(ws.CymerexContents);

                // Panel and window both move away from the captured state, so apply has to move
                // each back.
                await Ui.Run(() => files.Restore(AnchorEdge.Custom, new Point(400, 300), 500, 400));
                X11WindowArrange.Place(app, new X11WindowArrange.Rect(900, 500, 300, 200), false);
                Assert.True(await Until(() => X11WindowArrange.FrameRect(app) is { X: 900 }));

                await await Ui.Run(() => features.ApplyWorkspaceAsync(ws, true, false, true, false));

                // 40,60 and 320 are the panel's place and width when the workspace was captured.
                Assert.Equal((new Point(40, 60), 320.0), await Ui.Run(() => (files.CustomOffset, files.Container.Width)));
                Assert.True(await Until(() => X11WindowArrange.FrameRect(app) == saved));

                // Undo puts the panel and the window back where the workspace found them.
                Assert.Equal("Apply workspace \"Focus\"", UndoService.PeekDescription());
                await Ui.Run(UndoService.UndoLastOperation);
                Assert.Equal(new Point(400, 300), await Ui.Run(() => files.CustomOffset));
                Assert.True(await Until(() => X11WindowArrange.FrameRect(app) is { X: 900, Y: 500 }));
            }
            finally { await Ui.Run(surface.Close); }
        }
        finally { xlogo.Kill(); }
    }

    private static async Task<T?> Find<T>(Func<Task<T?>> get) where T : class
    {
        // Yields the first non-null value, or null after 5 s.
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; await Task.Delay(50))
            if (await get() is { } v) return v;
        return null;
    }

    /// <summary>
    /// Any non-null string marks success, so a null from Find means the condition never held.
    /// </summary>
    private static async Task<bool> Until(Func<bool> ok) =>
        await Find(() => Task.FromResult(ok() ? "" : null)) != null;
}
