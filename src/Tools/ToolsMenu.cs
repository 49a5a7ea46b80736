/*
 * Builds the Tools menu, opens tools by id for keybinds, and registers the same tools as Command
 * Palette actions, all from the one list that Tools() returns. Tools() creates fresh Tool records
 * on every call, so each Visible check runs at the moment a menu build, palette registration or
 * Open call asks for it. Menu clicks, Open and the palette's tool actions run a tool's Open
 * delegate only after FeatureTier.Require returns true for its id. Build also records the owner
 * window that OpenColorPicker and OpenSnippetManager use; until it has run, they open as ordinary
 * free-standing windows.
 */
using System.Linq;
using Avalonia.Controls;
using ZaldeDor.Licensing;
using ZaldeDor.Platform;

namespace ZaldeDor.Tools;

/// <summary>
/// The Tools menu — one item per tool, created here so each new tool is one line
/// in Tools(). Each item just opens that tool's own window.
/// </summary>
public static class ToolsMenu
{
    // The owner for tool windows that should sit on top of the floater/settings.
    private static Avalonia.Controls.Window? _owner;

    // Whether the tool ACTIONS have been registered for the Command Palette
    // (see EnsureToolActionsRegistered). Registered once — the palette is global.
    private static bool _registered;

    /// <summary>
    /// The tool list: each tool's menu row and its command-palette row are both derived
    /// from it, so a tool declared once appears in both places.
    /// </summary>
    private static System.Collections.Generic.List<Tool> Tools() => new()
    {
        new Tool(Ids.MixSaviour, "🎛 MixSaviour — Mixer Profiles",
            "Save the entire Linux audio mix — every output and input device's volume and mute, plus every app's mixer level — as a named profile, and recall the whole mix any time.",
            () => new MixSaviourWindow().Show(), () => true),
        new Tool(Ids.CommandPalette, "🔎 Command Palette",
            "Type-to-find box: matches open windows, User Apps shortcuts, CymeRex actions, workspaces, and recent captures — Enter runs the top match. Also bindable to any key or mouse gesture in the Keybind Editor.",
            CommandPalette.Show, () => true),
        new Tool(Ids.VoiceToText, "🎙 Voice to Text",
            "Starts listening the instant you click: speak, and your words appear in a small window and land in your clipboard as each phrase is recognized. Fully local by default — no audio recorded or stored, nothing ever leaves your machine. Want better accuracy? Settings › Capture can switch the engine to Windows Voice Typing — much more accurate, but it's Microsoft's cloud and needs internet. Microphone and engine options live in the Capture settings tab. Also bindable in the Keybind Editor.",
            () => System.Console.WriteLine("[tools] Voice to Text has no local speech engine on Linux yet."),
            () => FeatureGate.IsAvailable(Feature.VoiceDictation)),
        new Tool(Ids.ColorPicker, "🎨 Color Picker",
            "Pick a color — sliders, hex, presets, or grab one straight off the screen with the eyedropper.",
            OpenColorPicker, () => true),
        new Tool(Ids.Grep, "🔎 Grep",
            "Search file contents across a folder — wildcard file filter, optional regex, with or without subfolders.",
            () => new GrepToolWindow().Show(), () => true),
        new Tool(Ids.Calculator, "🧮 Programmer's Calculator",
            "Type an expression mixing bases (0x, 0b, 0o, decimal) and bitwise operators (& | ^ ~ << >>) — see it live in HEX/DEC/OCT/BIN at a chosen bit width, signed or unsigned.",
            () => new ProgrammerCalcWindow().Show(), () => true),
        new Tool(Ids.UnitConverter, "📐 Unit Converter",
            "Convert across length, weight, area, volume, temperature, speed, data size, and time.",
            () => new UnitConverterWindow().Show(), () => true),
        new Tool(Ids.AudioSwitcher, "🔊 Audio Device Switcher",
            "Switch the default playback (speakers/headphones) and recording (mic) device in one click.",
            () => new AudioDeviceSwitcherWindow().Show(), () => true),
        new Tool(Ids.PortPeek, "🔌 Port / Process Peek",
            "See which process is listening on each TCP port (e.g. 'what's holding port 3000?') and kill it.",
            () => new PortPeekWindow().Show(), () => true),
        new Tool(Ids.WhoIs, "🌐 WhoIs Lookup",
            "Who owns an IP or domain — reverse DNS, network owner, country, raw WHOIS/RDAP. Paste a whole list of IPs (one per line) for a table; known crawlers and scanners are flagged automatically.",
            () => new WhoIsWindow().Show(), () => true),
        new Tool(Ids.TextSnippets, "✍ Text Snippets…",
            "Manage canned text snippets (email replies, addresses, boilerplate). Fire them from the Command Palette or a keybind and CymeRex types them into whatever app has focus.",
            OpenSnippetManager, () => true),
        new Tool(Ids.FileShelf, "📥 File Shelf",
            "A temporary holding area for files: drag files onto the Floater (or onto the shelf itself) to stage them, navigate wherever they're going, then drag them off the shelf to drop — like carrying files in your hand between folders. Right-click a shelf item to open it.",
            () => FileShelfWindow.ShowShelf(), () => true),
        new Tool(Ids.ScreenRuler, "📏 Screen Ruler",
            "Overlay with a crosshair, live cursor X/Y and the pixel color under it, and drag-to-measure distances in pixels, metric, or imperial (U cycles units). C copies the color; releasing a drag-measurement copies its length automatically.",
            ScreenRulerOverlay.Toggle, () => FeatureGate.IsAvailable(Feature.ScreenRuler)),
        new Tool(Ids.FittsOverlay, "📉 Fitts's Law Overlay",
            "Stays out of sight until you take the long way — a taskbar click, the Start menu, Task View or Alt+Tab — then a notice appears beside the cursor: what that trip cost, what the same target would have cost in CymeRex, and the seconds and mouse miles you could have saved, with a running total. Gone again a few seconds later. (Settings: FittsShowMode 'Always' keeps the live Fitts's-law panel on screen instead.) Click again to close. Session-only; nothing is recorded.",
            () => System.Console.WriteLine("[tools] Fitts's Law Overlay is Windows-only."), () => false),
        new Tool(Ids.FittsInsights, "📈 Fitts's Law Insights…",
            "A legend for every symbol in the formula, and — if you switch the local history on — graphs of the last 30 days: seconds and mouse miles CymeRex could have saved, Windows-way actions against CymeRex clicks, and the programs you keep reaching for the long way. History is off by default and stays in one local file you can clear here.",
            () => System.Console.WriteLine("[tools] Fitts's Law Insights is Windows-only."), () => false),
        new Tool(Ids.SnapZones, "🪟 Snap Window to Zone",
            "Show snap zones over the monitor under your cursor — click one and the active window fills it (FancyZones-style).",
            SnapZonesOverlay.ShowForForeground, SnapZonesAvailable),
    };

    /// <summary>Snap zones follow the same platform gate as the open-apps panel.</summary>
    private static bool SnapZonesAvailable()
        => FeatureGate.IsAvailable(Feature.OpenAppsPanel);

    /// <summary>
    /// Builds the whole Tools menu.
    /// <paramref name="addMagnifierPanel"/> and <paramref name="addInputVisualizerPanel"/>
    /// (the floater's panel adders) extend the Color Picker submenu when given.
    /// </summary>
    public static MenuItem Build(Window? owner, System.Action? addMagnifierPanel = null, System.Action? addInputVisualizerPanel = null)
    {
        // Overwritten on every Build, so the Color Picker and snippet manager use whichever window
        // built the menu most recently as their owner.
        _owner = owner;
        EnsureToolActionsRegistered();
        var t = new MenuItem { Header = "🛠 Tools" };

        // Tools() yields a new list here, in declaration order, and that order is the menu order.
        foreach (var tool in Tools())
        {
            // FeatureTier.Require is asked again on every click, not once when the menu is built;
            // the tool opens only when it returns true.
            var item = Item(tool.Header, tool.Tip, () =>
            {
                if (FeatureTier.Require(tool.Id)) tool.Open();
            });
            // Visibility is fixed when Build runs: a tool whose Visible() result changes later
            // keeps its old state until the menu is rebuilt. The two Fitts's Law tools always come
            // out hidden, and Voice to Text is hidden whenever FeatureGate says so.
            item.IsVisible = tool.Visible();

            // Long tooltips open beside the menu rather than over it.
            if (tool.Id is Ids.CommandPalette or Ids.VoiceToText) ToolTip.SetPlacement(item, PlacementMode.Left);
            // Shown as checkbox rows; IsChecked is not set here, so they start unchecked.
            if (tool.Id is Ids.FittsOverlay or Ids.FittsInsights) item.ToggleType = MenuItemToggleType.CheckBox;
            t.Items.Add(item);

            // The optional panel adders are added to the Tools menu itself, directly after the
            // Color Picker row, as sibling rows rather than a nested submenu.
            if (tool.Id == Ids.ColorPicker)
            {
                // Each adder is wrapped by Item, so its exceptions are logged rather than thrown;
                // a null adder leaves its row out entirely.
                if (addMagnifierPanel != null)
                    t.Items.Add(Item("🔍 Add Magnifier Panel",
                                     "Create a panel that shows a live magnified view of your screen. Scroll to zoom, drag to pan — works across every monitor.",
                                     addMagnifierPanel));
                if (addInputVisualizerPanel != null)
                    t.Items.Add(Item("⌨ Add Input Visualizer Panel",
                                     "Create a panel that lights up for every key and mouse action as you make it — handy for streaming, recording tutorials, or diagnosing a flaky mouse button. Same toggle as Settings › Inputs › Input Visualizer.",
                                     addInputVisualizerPanel));
            }
        }

        // Which zone shape 'Snap Window to Zone' opens.
        var layout = new MenuItem { Header = "🪟 Snap Zone Layout" };
        // Hidden together with the Snap Window to Zone tool, because both read SnapZonesAvailable
        // when the menu is built.
        layout.IsVisible = SnapZonesAvailable();
        ToolTip.SetTip(layout, "Choose which zone layout 'Snap Window to Zone' uses.");
        // A child is needed for the row to act as a submenu and raise SubmenuOpened; this
        // placeholder is replaced on the first open.
        layout.Items.Add(new MenuItem { Header = "…" });      // materialized on open
        layout.SubmenuOpened += (_, _) =>
        {
            // Rebuilt on every open, so the checkmark reflects the saved layout, including changes
            // made since the last open.
            layout.Items.Clear();
            for (int i = 0; i < SnapZoneLayouts.Names.Length; i++)
            {
                // A copy of the loop counter, so each row's click handler keeps its own index;
                // capturing i itself would give every row the final value, Names.Length.
                int idx = i;
                var row = new MenuItem { Header = SnapZoneLayouts.Names[i], ToggleType = MenuItemToggleType.CheckBox,
                                         IsChecked = ToolsSettings.Current.SnapZoneLayout == i };
                // Stores the layout's index, not its name, and saves tools.json immediately. With
                // three names, clicking the second stores 1; reordering Names would change what an
                // already saved index selects.
                row.Click += (_, _) => { ToolsSettings.Current.SnapZoneLayout = idx; ToolsSettings.Current.Save(); };
                layout.Items.Add(row);
            }
        };
        t.Items.Add(layout);

        return t;
    }

    /// <summary>
    /// Opens a tool by its id — used by the keybinder. Returns false if the tool isn't
    /// available on this platform (e.g. Voice to Text on Linux), so the caller can
    /// show a hint instead of doing nothing.
    /// </summary>
    public static bool Open(string id)
    {
        // The pseudo-tool the Snippets keybind binds to - opens the palette straight into its
        // snippet picker.
        if (id == Ids.SnippetPicker)
        {
            // Checks the gate under the Text Snippets id, because the picker has no tool of its
            // own. Returns true whether or not the gate allows it, so the caller shows no
            // unavailable hint in that case.
            if (FeatureTier.Require(Ids.TextSnippets)) CommandPalette.ShowSnippetPicker();
            return true;
        }

        // Looks the id up in a freshly built list. An unknown id, or a tool whose Visible() is
        // false right now, returns false; the Fitts's Law tools always do.
        var tool = Tools().FirstOrDefault(x => x.Id == id);
        if (tool == null || !tool.Visible()) return false;
        // As with the snippet picker, a refused gate still returns true; false is kept for missing
        // or hidden tools.
        if (FeatureTier.Require(id)) tool.Open();
        return true;
    }

    /// <summary>
    /// Registers every visible tool except the palette itself as a Command Palette action,
    /// plus the snippet picker — once. The header drops its leading emoji and a trailing
    /// ellipsis.
    /// </summary>
    internal static void EnsureToolActionsRegistered()
    {
        // Set before the loop, so the calls from every later Build return here at once.
        if (_registered) return;
        _registered = true;

        // Visibility is sampled once, at the first registration: a tool hidden then gets no
        // palette action, even if it becomes visible later. The palette itself is left out so it
        // does not list itself.
        foreach (var tool in Tools().Where(x => x.Visible() && x.Id != Ids.CommandPalette))
        {
            string title = tool.Header;
            // Strips a leading emoji. Allowing the first space at index 1 to 3 covers an emoji of
            // one or two UTF-16 units plus a possible variation selector. For example, '🔎 Grep'
            // has its space at 2 and becomes 'Grep'. '✍ Text Snippets…' becomes 'Text Snippets…',
            // and TrimEnd then gives 'Text Snippets'. A header with no space, or whose first space
            // comes after index 3, is kept whole.
            int space = title.IndexOf(' ');
            if (space > 0 && space <= 3) title = title.Substring(space + 1);
            CommandPalette.RegisterAction(tool.Id, title.TrimEnd('…'), tool.Tip, () =>
            {
                // The gate is checked on each run, as it is for menu clicks.
                if (FeatureTier.Require(tool.Id)) tool.Open();
            });
        }

        // Added after the loop because the snippet picker has no entry in Tools(); its title is
        // given here rather than derived from a header.
        CommandPalette.RegisterAction(Ids.SnippetPicker, "Text Snippets",
            "Opens a picker of your saved text snippets — choose one and it's typed into whatever app you were in. Manage them in Tools › Text Snippets.",
            CommandPalette.ShowSnippetPicker);
    }

    private static void OpenColorPicker()
    {
        // Always starts from white; nothing carries the previously picked color into a new window.
        var picker = new ColorPickerWindow(Avalonia.Media.Colors.White);
        var owner = _owner;
        // With a visible owner, the picker opens modally over it, and the returned task is
        // discarded, so its result is not read here. A missing or hidden owner falls back to a
        // free-standing window.
        if (owner != null && owner.IsVisible)
        {
            _ = picker.ShowDialog<bool>(owner);
            return;
        }
        picker.Show();
    }

    private static void OpenSnippetManager()
    {
        var manager = new SnippetManagerWindow();
        var owner = _owner;
        // Same owner rule as OpenColorPicker: modal over a visible owner, otherwise a plain
        // window.
        if (owner != null && owner.IsVisible)
        {
            _ = manager.ShowDialog(owner);
            return;
        }
        manager.Show();
    }

    /// <summary>
    /// Wraps every menu action. On click it logs the header, then runs the action and catches any
    /// exception. A failing tool then only writes a '[menu] ... FAILED' line with the exception's
    /// type and message, instead of letting the exception escape the click handler.
    /// </summary>
    private static MenuItem Item(string header, string tip, System.Action onClick)
    {
        var item = new MenuItem { Header = header };
        ToolTip.SetTip(item, tip);
        item.Click += (_, _) =>
        {
            System.Console.WriteLine("[menu] " + header);
            try { onClick(); }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        };
        return item;
    }

    public static readonly string[] HiddenOnLinux =
    {
        "🎙 Voice to Text - needs a local speech engine (Windows uses System.Speech / Voice Typing)  [Feature.VoiceDictation]",
        "📉 Fitts's Law Overlay - watches clicks on the Windows taskbar, Start menu, Task View and Alt+Tab; no Linux counterpart",
        "📈 Fitts's Law Insights… - reads the overlay's history, so it goes with it",
    };

    /// <summary>
    /// Open and Visible are delegates, so availability is computed each time Visible() is called,
    /// not when the record is created.
    /// </summary>
    private sealed record Tool(string Id, string Header, string Tip, System.Action Open, System.Func<bool> Visible);

    /// <summary>
    /// Build's per-id tooltip and checkbox tweaks match these ids.
    /// </summary>
    public static class Ids
    {
        /// <summary>
        /// These strings are the keys shared by menu rows, palette actions and Open. Changing one
        /// changes the id that callers must pass to Open and the id registered with the palette.
        /// </summary>
        public const string MixSaviour = "Tool.MixSaviour";
        public const string CommandPalette = "Tool.CommandPalette";
        public const string VoiceToText = "Tool.VoiceToText";
        public const string ColorPicker = "Tool.ColorPicker";
        public const string Grep = "Tool.Grep";
        public const string Calculator = "Tool.Calculator";
        public const string UnitConverter = "Tool.UnitConverter";
        public const string AudioSwitcher = "Tool.AudioSwitcher";
        public const string PortPeek = "Tool.PortPeek";
        public const string WhoIs = "Tool.WhoIs";
        public const string TextSnippets = "Tool.TextSnippets";
        /// <summary>
        /// SnippetPicker has no Tool entry; only Open and EnsureToolActionsRegistered handle it,
        /// both by special case.
        /// </summary>
        public const string SnippetPicker = "Tool.SnippetPicker";
        public const string FileShelf = "Tool.FileShelf";
        public const string ScreenRuler = "Tool.ScreenRuler";
        public const string FittsOverlay = "Tool.FittsOverlay";
        public const string FittsInsights = "Tool.FittsInsights";
        public const string SnapZones = "Tool.SnapZones";
    }
}
