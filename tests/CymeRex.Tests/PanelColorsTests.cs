using Avalonia.Controls;
using Avalonia.Media;
using Xunit;
using ZaldeDor.Layouts;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace CymeRex.Tests;

// The settings and the config folder are process-wide; the panels are built on the UI thread.
[Collection("Process-wide state")]
public class PanelColorsTests
{
    [Fact]
    public async Task ColorsAreGeneratedStoredAndApplied()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
        var s = AppSettings.Current;
        var (mode, style) = (s.PanelColorMode, s.PanelColorStyle);
        try
        {
            await Ui.Run(() =>
            {
                var files = new PanelHost("Files", new TextBlock(), AnchorEdge.Custom, 300, 200) { Type = "Files" };
                var user = new PanelHost("User Apps", new TextBlock(), AnchorEdge.Custom, 300, 200) { Type = "User" };
                var painted = files.Container.Background;

                // Off: the surface's own paint stays.
                s.PanelColorMode = "Off";
                PanelColors.ApplyTo(files);
                Assert.Same(painted, files.Container.Background);

                // One color per type: generated ones tell the types apart.
                s.PanelColorMode = "PerType";
                s.PanelColorStyle = "Solid";
                PanelColors.ApplyTo(files);
                PanelColors.ApplyTo(user);
                Assert.NotEqual(ColorOf(files), ColorOf(user));

                // A stored color for the type wins, as a gradient from it when that style is chosen.
                LayoutStore.SavePanelColors(new PanelColorFile { Types = { ["Files"] = "#FF336699" } });
                PanelColors.ApplyTo(files);
                Assert.Equal(Color.Parse("#FF336699"), ColorOf(files));
                s.PanelColorStyle = "Gradient";
                PanelColors.ApplyTo(files);
                Assert.Equal(Color.Parse("#FF336699"),
                    Assert.IsType<LinearGradientBrush>(files.Container.Background).GradientStops[0].Color);
            });
        }
        finally { (s.PanelColorMode, s.PanelColorStyle) = (mode, style); }
    }

    private static Color ColorOf(PanelHost p) => Assert.IsAssignableFrom<ISolidColorBrush>(p.Container.Background).Color;
}
