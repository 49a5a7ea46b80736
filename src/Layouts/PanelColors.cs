using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ZaldeDor.Licensing;
using ZaldeDor.Net;
using ZaldeDor.Settings;
using ZaldeDor.Surface;
using ZaldeDor.Tools;

namespace ZaldeDor.Layouts;

/// <summary>
/// Panel Color Differentiation: every panel, every panel type or every custom group gets its own
/// colour (AppSettings.PanelColorMode), drawn as a solid colour, a gradient or an image
/// (PanelColorStyle). Colours are generated evenly spread round the colour wheel; the user's
/// overrides and groups are kept in panel-colors.json.
/// </summary>
public static class PanelColors
{
    /// <summary>The panel types, in the order their generated colours go round the wheel.</summary>
    private static readonly string[] Types =
        { "User", "Files", "Oapps", "Notepad", "Clipboard", "Obs", "Volume", "Widgets", "Magnifier", "InputViz", "Messenger", "WhoIsOnline" };

    /// <summary>The golden angle: any number of panels or groups stays well apart on the wheel.</summary>
    private const double GoldenAngle = 137.508;

    private static PanelColorFile? _file;
    private static (string Path, DateTime Stamp) _fileKey;

    private static string Mode => AppSettings.Current.PanelColorMode;

    /// <summary>Paints the panel in its colour; the surface's own paint stays where the mode is
    /// Off or the panel has no colour (a panel in no group). Runs after the surface's paint.</summary>
    public static void ApplyTo(PanelHost p)
    {
        // The Input Visualizer keeps its own see-through background.
        if (Mode is "Off" or "" || p.Type == "InputViz") return;
        var file = Load();
        if (KeyFor(p, file) is not { } key) return;
        var color = ColorFor(key, p, file);
        p.Container.Background = AppSettings.Current.PanelColorStyle switch
        {
            "Gradient" => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(color, 0), new GradientStop(Shade(color, 0.45), 1) },
            },
            "Image" when file.Images.TryGetValue(key, out var img) && File.Exists(img) => ImageOr(img, color),
            _ => new SolidColorBrush(color),
        };
    }

    /// <summary>The panel title-bar menu's colour entry; it works on the panel whose menu it is in.</summary>
    public static MenuItem MenuItem()
    {
        var root = new MenuItem { Header = "🎨 Panel Color" };
        // Built on opening: what the entries offer depends on the mode and on the panel.
        root.Items.Add(new MenuItem());
        // Nested submenus raise the event too (it bubbles); only this menu's own opening refills,
        // or opening "Differentiate Panels By" would rebuild the menu and close it.
        root.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.Source, root)) Fill(root); };
        return root;
    }

    private static void Fill(MenuItem root)
    {
        root.Items.Clear();
        var (surface, host) = Target(root);
        var modes = new MenuItem { Header = "Differentiate Panels By" };
        foreach (var (label, value) in new[] { ("Off", "Off"), ("Each Panel", "PerPanel"), ("Panel Type", "PerType"), ("Custom Groups", "Groups") })
        {
            var mi = new MenuItem { Header = label, ToggleType = MenuItemToggleType.Radio, IsChecked = Mode == value };
            mi.Click += (_, _) =>
            {
                AppSettings.Current.PanelColorMode = value;
                AppSettings.Current.Save();
                Changed();
            };
            modes.Items.Add(mi);
        }
        root.Items.Add(modes);
        if (host != null && Mode != "Off")
        {
            var file = Load();
            var key = KeyFor(host, file);
            if (Mode == "Groups") AddGroupItems(root, host, file);
            if (key != null)
            {
                root.Items.Add(new Separator());
                root.Items.Add(Item($"Set Color of {Describe(key)}...", () => _ = PickColorAsync(key, host)));
                if (AppSettings.Current.PanelColorStyle == "Image")
                    root.Items.Add(Item($"Set Image of {Describe(key)}...", () => _ = PickImageAsync(key, TopLevel.GetTopLevel(host.Container))));
                root.Items.Add(Item("Back to the Generated Color", () => Edit(f => Reset(f, key))));
            }
        }
        root.Items.Add(new Separator());
        root.Items.Add(Item("Manage Colors...", () => _ = OpenManagerAsync(surface as Window)));
    }

    private static void AddGroupItems(MenuItem root, PanelHost host, PanelColorFile file)
    {
        var join = new MenuItem { Header = "Put in Group" };
        foreach (var g in file.Groups)
        {
            string name = g.Name;
            var mi = new MenuItem { Header = name, ToggleType = MenuItemToggleType.Radio, IsChecked = g.Members.Contains(host.Name) };
            mi.Click += (_, _) => Edit(f =>
            {
                // A panel is in one group at most.
                foreach (var other in f.Groups) other.Members.Remove(host.Name);
                f.Groups.First(x => x.Name == name).Members.Add(host.Name);
            });
            join.Items.Add(mi);
        }
        join.Items.Add(Item("New Group...", () => _ = NewGroupAsync(host.Name)));
        root.Items.Add(join);
        if (file.Groups.Any(g => g.Members.Contains(host.Name)))
            root.Items.Add(Item("Take Out of Its Group", () => Edit(f => { foreach (var g in f.Groups) g.Members.Remove(host.Name); })));
    }

    /// <summary>The colour manager: every panel, type or group of the current mode with its colour,
    /// to set or reset; in group mode, groups are made and deleted here too.</summary>
    public static async Task OpenManagerAsync(Window? owner)
    {
        var surface = owner as ILayoutSurface
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as ILayoutSurface;
        var list = new StackPanel { Spacing = 4 };
        var body = new StackPanel { Margin = new Thickness(14), Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = Mode switch
            {
                "PerPanel" => "Each panel has its own color.",
                "PerType" => "Each panel type has its own color.",
                "Groups" => "Panels in a group share its color; put a panel in a group from its title-bar menu (🎨 Panel Color).",
                _ => "Panel Color Differentiation is off (Settings › Appearance).",
            },
            Foreground = ToolUi.Label, TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420 });
        var win = new Window { Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, Topmost = true, Content = body };
        ToolUi.Dress(win, "Panel Colors", 420);

        void Rebuild()
        {
            list.Children.Clear();
            var file = Load();
            foreach (var k in Keys(surface, file))
            {
                var host = surface?.LayoutPanels.FirstOrDefault(p => p.Name == Name(k));
                var color = ColorFor(k, host, file);
                var row = new DockPanel();
                var swatch = new Border { Width = 22, Height = 16, Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 8, 0) };
                DockPanel.SetDock(swatch, Dock.Left);
                row.Children.Add(swatch);
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                var set = ToolUi.Button("Set...");
                set.Click += async (_, _) => { await PickColorAsync(k, host); Rebuild(); };
                buttons.Children.Add(set);
                if (AppSettings.Current.PanelColorStyle == "Image")
                {
                    var img = ToolUi.Button("Image...");
                    img.Click += async (_, _) => { await PickImageAsync(k, win); Rebuild(); };
                    buttons.Children.Add(img);
                }
                var auto = ToolUi.Button("Auto", "Back to the generated color");
                auto.Click += (_, _) => { Edit(f => Reset(f, k)); Rebuild(); };
                buttons.Children.Add(auto);
                if (k.StartsWith("group:", StringComparison.Ordinal))
                {
                    var del = ToolUi.Button("Delete", "Delete the group; its panels go back to the normal background");
                    del.Click += (_, _) => { Edit(f => f.Groups.RemoveAll(g => g.Name == Name(k))); Rebuild(); };
                    buttons.Children.Add(del);
                }
                DockPanel.SetDock(buttons, Dock.Right);
                row.Children.Add(buttons);
                row.Children.Add(new TextBlock { Text = Describe(k), Foreground = ToolUi.RowText, VerticalAlignment = VerticalAlignment.Center });
                list.Children.Add(row);
            }
            if (Mode == "Groups")
            {
                var add = ToolUi.Button("＋ New Group...");
                add.HorizontalAlignment = HorizontalAlignment.Left;
                add.Click += async (_, _) => { await NewGroupAsync(null); Rebuild(); };
                list.Children.Add(add);
            }
        }
        Rebuild();
        var close = ToolUi.Button("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.IsCancel = true;
        close.Click += (_, _) => win.Close();
        body.Children.Add(close);
        await NetworkDialogs.ShowAsync(win);
    }

    // ---- keys: "panel:<name>", "type:<type>" or "group:<name>" ----

    /// <summary>The key whose colour the panel wears in the current mode; null for a panel in no
    /// group.</summary>
    private static string? KeyFor(PanelHost p, PanelColorFile file) => Mode switch
    {
        "PerPanel" => "panel:" + p.Name,
        "PerType" => "type:" + p.Type,
        "Groups" => file.Groups.FirstOrDefault(g => g.Members.Contains(p.Name)) is { } g ? "group:" + g.Name : null,
        _ => null,
    };

    private static IEnumerable<string> Keys(ILayoutSurface? surface, PanelColorFile file) => Mode switch
    {
        "PerPanel" => (surface?.LayoutPanels.Select(p => p.Name) ?? file.Panels.Keys).Select(n => "panel:" + n),
        "PerType" => Types.Select(t => "type:" + t),
        "Groups" => file.Groups.Select(g => "group:" + g.Name),
        _ => Enumerable.Empty<string>(),
    };

    private static string Name(string key) => key[(key.IndexOf(':') + 1)..];

    private static string Describe(string key) => key.StartsWith("type:", StringComparison.Ordinal)
        ? FeatureTier.FriendlyTypeName(Name(key)) + " panels"
        : key.StartsWith("group:", StringComparison.Ordinal) ? "group \"" + Name(key) + "\"" : "\"" + Name(key) + "\"";

    private static Dictionary<string, string>? Overrides(PanelColorFile f, string key) =>
        key.StartsWith("panel:", StringComparison.Ordinal) ? f.Panels
        : key.StartsWith("type:", StringComparison.Ordinal) ? f.Types : null;

    /// <summary>The user's colour for the key, else the generated one.</summary>
    private static Color ColorFor(string key, PanelHost? host, PanelColorFile file)
    {
        string name = Name(key);
        string? set = key.StartsWith("group:", StringComparison.Ordinal)
            ? file.Groups.FirstOrDefault(g => g.Name == name)?.Color
            : Overrides(file, key)!.GetValueOrDefault(name);
        if (!string.IsNullOrEmpty(set) && Color.TryParse(set, out var c)) return c;

        int index = key.StartsWith("type:", StringComparison.Ordinal) ? Math.Max(0, Array.IndexOf(Types, name))
            : key.StartsWith("group:", StringComparison.Ordinal) ? file.Groups.FindIndex(g => g.Name == name)
            : PanelIndex(host, name);
        // Types are few and fixed, so they share the wheel evenly; panels and groups step by the
        // golden angle, which keeps any number of them apart. Dark and slightly see-through, like
        // the normal panel background.
        double hue = key.StartsWith("type:", StringComparison.Ordinal) ? index * 360.0 / Types.Length : index * GoldenAngle % 360;
        return HsvColor.ToRgb(hue, 0.6, 0.32, 0.9);
    }

    private static int PanelIndex(PanelHost? host, string name)
    {
        var surface = host == null ? null : TopLevel.GetTopLevel(host.Container) as ILayoutSurface;
        int i = surface?.LayoutPanels.Select(p => p.Name).ToList().IndexOf(name) ?? -1;
        // A panel not on a surface yet gets a steady colour from its name.
        return i >= 0 ? i : name.Sum(ch => ch) % 64;
    }

    private static Color Shade(Color c, double f) =>
        Color.FromArgb(c.A, (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    private static IBrush ImageOr(string path, Color fallback)
    {
        try { return new ImageBrush(new Bitmap(path)) { Stretch = Stretch.UniformToFill }; }
        catch { return new SolidColorBrush(fallback); }
    }

    // ---- editing ----

    private static async Task PickColorAsync(string key, PanelHost? host)
    {
        var current = ColorFor(key, host, Load());
        var text = await NetworkDialogs.TextEntryAsync("Panel Color",
            $"Color of {Describe(key)} as #RRGGBB or #AARRGGBB (or a name such as teal):", current.ToString());
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!Color.TryParse(text.Trim(), out var c))
        {
            await NetworkDialogs.MessageAsync("Panel Color", $"\"{text.Trim()}\" is not a color.");
            return;
        }
        Edit(f =>
        {
            if (key.StartsWith("group:", StringComparison.Ordinal))
            {
                if (f.Groups.FirstOrDefault(g => g.Name == Name(key)) is { } g) g.Color = c.ToString();
            }
            else Overrides(f, key)![Name(key)] = c.ToString();
        });
    }

    /// <summary>A new group (or the one of that name), with the panel moved into it when given.</summary>
    private static async Task NewGroupAsync(string? panel)
    {
        var name = (await NetworkDialogs.TextEntryAsync("New Panel Group", "Group name:"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        Edit(f =>
        {
            var g = f.Groups.FirstOrDefault(x => x.Name == name);
            if (g == null) f.Groups.Add(g = new PanelColorGroup { Name = name });
            if (panel == null) return;
            // A panel is in one group at most.
            foreach (var other in f.Groups) other.Members.Remove(panel);
            g.Members.Add(panel);
        });
    }

    private static void Reset(PanelColorFile f, string key)
    {
        if (f.Groups.FirstOrDefault(g => "group:" + g.Name == key) is { } group) group.Color = "";
        else Overrides(f, key)?.Remove(Name(key));
        f.Images.Remove(key);
    }

    private static async Task PickImageAsync(string key, TopLevel? top)
    {
        top ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Image for {Describe(key)}",
            FileTypeFilter = new[] { new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" } } },
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) Edit(f => f.Images[key] = path);
    }

    private static void Edit(Action<PanelColorFile> change)
    {
        var f = LayoutStore.LoadPanelColors();
        change(f);
        LayoutStore.SavePanelColors(f);
        _file = null;
        Changed();
    }

    /// <summary>The surface repaints every panel on a settings change.</summary>
    private static void Changed() => AppSettings.NotifyChanged(nameof(AppSettings.PanelColorMode));

    /// <summary>panel-colors.json, read again only when the file changed: the surface repaints
    /// often while colours rotate.</summary>
    private static PanelColorFile Load()
    {
        string path = LayoutStore.PanelColorsPath;
        var key = (path, File.GetLastWriteTimeUtc(path));
        if (_file == null || key != _fileKey)
        {
            _file = LayoutStore.LoadPanelColors();
            _fileKey = key;
        }
        return _file;
    }

    /// <summary>The surface and panel the menu was opened on: the menu hangs under the panel's
    /// title bar in the logical tree.</summary>
    private static (ILayoutSurface? Surface, PanelHost? Host) Target(ILogical item)
    {
        var chain = item.GetLogicalAncestors().ToList();
        var surface = chain.OfType<ILayoutSurface>().FirstOrDefault();
        return (surface, surface?.LayoutPanels.FirstOrDefault(p => chain.Contains(p.Container)));
    }

    private static MenuItem Item(string header, Action onClick)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) =>
        {
            try { onClick(); }
            catch (Exception ex) { Console.WriteLine($"[panelcolors] '{header}' failed: {ex.Message}"); }
        };
        return mi;
    }
}
