/*
 * Builds the Panels and Appearance tabs of the settings window as two methods of the partial
 * SettingsWindow class. Each method creates a tab, adds titled sections to it, and fills each
 * section with labelled rows whose editors are tied to settings by property-name strings, or by
 * getter and setter lambdas where one control drives a derived or paired value. Sections and rows
 * that belong to an optional platform feature are passed through Gate together with a
 * Platform.Feature value. Buttons hand their work to delegates on _host. The Panels tab ends with
 * a panel list that a stored closure can rebuild later, and the Appearance tab remembers which tab
 * it was built into so that its reset button resets that tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Lays out the Panels tab from top to bottom: sizing, add and manage buttons, layout defaults,
    /// movement and bounds, behaviour, the Files panel, tooltips, and finally the live list of
    /// panels. Sections appear in the order they are created.
    /// </summary>
    private void BuildPanelsTab()
    {
        // Every section below is attached to this tab through t. The list at the end is added
        // directly to t.Children, so it appears below all the sections.
        var t = Tab("Panels", "#E64A19");

        var s = Sec(t, "Panel Sizing", "#E64A19");
        // One checkbox drives two settings. The getter reads only PrimaryUserAutoFit, but the
        // setter assigns the same value to both PrimaryUserAutoFit and PrimaryFilesAutoFit, and
        // both names are listed so the box can react to either one. Ticking it sets both to true.
        // If the two values ever differ, the box shows the user flag's value.
        Row(s, "Auto-Fit All Panels:", "All panels resize to tightly wrap their icons. Hides manual resize grip.",
            ChkF(() => S.PrimaryUserAutoFit, v => S.PrimaryUserAutoFit = S.PrimaryFilesAutoFit = v, S, ["PrimaryUserAutoFit", "PrimaryFilesAutoFit"], "All panels resize to tightly wrap their icons. Hides manual resize grip."));
        // This row and the ones that follow pass a TT instance as the row's second argument
        // instead of a plain string. Chk binds the checkbox to the setting named by the string.
        Row(s, "Hide Icons When Resizing or Moving:", new TT("Hide Icons When Resizing or Moving", "When enabled, icons are temporarily hidden while dragging a panel's resize grip. This prevents heavy rendering layout calculations and makes panel resizing extremely fast and lag-free.", null), Chk(S, "HideIconsDuringResize", "Hide icons inside panels while resizing to boost layout rendering performance."));
        Row(s, "Icon Click Blink:", new TT("Icon Click Blink", "Brief opacity flash when you click an icon with any mouse button — gives feedback that your click registered. Off by default (still being tuned). Applies everywhere (User Apps, Open Apps, Files panels).", null), Chk(S, "ClickBlinkEnabled", "Icons blink briefly when clicked."));
        Row(s, "Icon Launch Pulse:", new TT("Icon Launch Pulse", "Icons pulse continuously while a launched app is still starting, so you can tell something's actually happening. On by default. Applies everywhere (User Apps, Open Apps, Files panels).", null), Chk(S, "LaunchPulseEnabled", "Icons pulse while a launched app is starting."));
        Row(s, "Click Ack Blink:", new TT("Click Ack Blink", "Instant \"CymeRex heard you\" flash the moment you click or scroll the Floater, or click an icon. It is painted before the click's actual work starts, so it still shows when the desktop itself is the thing stalling — and while a stall lasts it stays lit, so a slow response reads as CymeRex working rather than CymeRex ignoring you. On by default.", null), Chk(S, "AckBlinkEnabled", "The Floater and icons flash the instant you click or scroll them."));
        // The slider runs from 0 to 10 in steps of 0.5. The formatter uses "0.#", so a value of 2
        // displays as "2s" and 2.5 displays as "2.5s".
        Row(s, "Stay-Open Grace Period:", new TT("Stay-Open Grace Period", "How long CymeRex stays open after a panel action — resizing a panel, adding or deleting one, closing a panel menu or tip, or closing the last app in the Open Apps panel — before the mouse-leaving auto-hide kicks in again. Default 2 seconds.", null), Sld(S, "PanelActionGraceSeconds", 0d, 10d, 0.5, true,
            v => $"{v:0.#}s", "Seconds CymeRex stays open after a panel action (0–10 s). Default 2.", 100));

        var m = Sec(t, "Add & Manage Panels", "#E64A19");
        // Every add button calls _host.AddPanel with a panel-kind string, and the null-conditional
        // Invoke turns a click into a no-op when no handler is set. The Open Apps button is
        // wrapped in Gate with its feature flag. The reset button passes _host.ResetPanelSizes
        // directly as its action.
        Buttons(m,
            Btn("+ Add User Apps", "Add a new floating user shortcut panel.", () => _host.AddPanel?.Invoke("User"), 110),
            Btn("+ Add Files panel", "Add a new floating Files panel.", () => _host.AddPanel?.Invoke("Files"), 110),
            Btn("+ Add Notepad Panel", "Add a new floating notepad panel.", () => _host.AddPanel?.Invoke("Notepad"), 120),
            Gate(Btn("+ Add Open Apps", "Add a new floating Open Apps panel.", () => _host.AddPanel?.Invoke("Oapps"), 110), Platform.Feature.OpenAppsPanel),
            Btn("+ Add Chat Channel", "Add a new panel to send and receive text, files, and folders with other CymeRex instances.", () => _host.AddPanel?.Invoke("Messenger"), 120),
            Btn("+ Add Who's Online", "Add a new panel to see who is online and manage your status.", () => _host.AddPanel?.Invoke("WhoIsOnline"), 120),
            Btn("+ Add OBS Control", "Add a panel that remote-controls OBS Studio via WebSocket — record/pause/stream, replay buffer with countdown, virtual camera, scene switching with ⭐ favorites, source groups, hotkey buttons, audio mixer with 📊 level meters, media controls, encoder quality presets, browser refresh, text source editing, and live telemetry (fps, CPU, bitrate, disk space).", () => _host.AddPanel?.Invoke("Obs"), 120),
            Btn("↺ Reset Panel Sizes", "Reset panel size settings to factory defaults.", _host.ResetPanelSizes, 120));
        // The whole section is hidden only when both host delegates are null. If just one of them
        // is set, the section stays visible, and clicking a button whose delegate is null does
        // nothing.
        if (_host.AddPanel == null && _host.ResetPanelSizes == null) m.IsVisible = false;

        var l = Sec(t, "Layout & Position Defaults", "#E64A19");
        // Both actions come straight from _host, so what gets saved or restored as the default
        // layout is decided by the host, not by this window.
        Buttons(l,
            Btn("📌 Set Default Layout", "Save current panel positions and sizes as the default layout. This layout will be restored when resetting layouts to default.", _host.SetDefaultLayout, 160),
            Btn("↺ Reset Layout to Defaults", "Reset panel layouts and configurations back to default settings.", _host.ResetLayoutToDefaults, 170));
        Row(l, "Startup Layout Animation:", new TT("Slide Panels Into Place", "When enabled, panels smoothly slide back into place when you click Startup Layout. When disabled, they snap instantly.", null), Chk(S, "RackEmUpAnimateSlide", "Slide panels into place instead of snapping instantly."));

        // This section and the ones after it use a different header colour. Its extra numeric
        // argument of 8 is passed to Sec just as it is.
        var f = Sec(t, "Panel Movement & Bounds", "#00796B", 8);
        Row(f, "Snap Panels Together:", "Panels snap to nearby panel edges when dragged close to them.", Chk(S, "SnapPanelsEnabled", "Panels snap to nearby panel edges when dragged close to them."));
        // The threshold slider covers 2 to 60 in steps of 2. The "F0" format shows whole pixels,
        // so a value of 12 reads "12px". No separate tooltip is passed to the slider.
        Row(f, "Snap Threshold (px):", "How close a panel edge must be to another edge before snapping (in pixels).", Sld(S, "SnapThreshold", 2, 60, 2, true, v => $"{v:F0}px", null, 120));
        Row(f, "Panels Can Overlap:", "Clicking a panel brings it to the front of the other panels and focuses it, like clicking a window — never above the Floater or the primary Open Apps panel. Off keeps each panel at its fixed stacking order.", Chk(S, "AllowPanelOverlap", "Clicking a panel brings it to the front of the other panels and focuses it, like clicking a window — never above the Floater or the primary Open Apps panel. Off keeps each panel at its fixed stacking order."));
        Row(f, "Clamp to Screen on Open:", new TT("Clamp to Screen on Open", "When enabled, opening CymeRex shifts all panels inward to keep them 100% visible within the monitor screen boundaries.", null), Chk(S, "SummonClampEnabled", "Keep all panels on screen (on by default). Opening CymeRex near a screen edge pulls the dot and every panel inward so nothing sits off-screen; off lets them hang over the edge."));
        // The row tooltip says Off is the default, but the checkbox tooltip says On is the
        // default. The checkbox's own text is what appears on the control itself.
        Row(f, "Restrict Panels to Screen Bounds:", new TT("Restrict Panels to Screen Bounds", "When enabled, dragging a panel or detached window keeps it fully within the monitor(s) at all times. Off (the default) lets you drag panels and windows past the screen edge, same as a normal window.", null), Chk(S, "RestrictPanelsToScreen", "On (the default): a panel is never placed past the screen edge - when CymeRex opens, when the dot is dragged, and when a panel is dragged. Off allows panels and windows to extend past the screen edge."));

        var pb = Sec(t, "Panel Behavior", "#00796B");
        Row(pb, "Confirm Panel Delete:", "Show a confirmation prompt before deleting a panel. Panels with no icons are always deleted silently.", Chk(S, "ConfirmPanelDelete", "Show a confirmation prompt before deleting a panel. Panels with no icons are always deleted silently."));

        // The entire Files Panel section goes through Gate with the FilesPanel feature, so every
        // row added to f2 belongs to that one gated container.
        var f2 = Gate(Sec(t, "Files Panel", "#00796B"), Platform.Feature.FilesPanel);
        // Each tuple pairs the text shown in the dropdown with the string stored in
        // FilesFolderSortMode. For example, choosing "Date Modified" stores "Date".
        Row(f2, "Sort Files By:", "Default sorting order when opening a folder in a Files panel.", Cmb(S, "FilesFolderSortMode", [("Recently Used", "Recent"), ("Name", "Name"), ("Date Modified", "Date"), ("Size", "Size"), ("Type", "Type")]));
        // The numeric box accepts values from 0 to 1000000. The row's text says 0 means no limit.
        Row(f2, "Max Files per Folder:", "Limit the maximum number of files shown per folder to prevent UI lag. Set to 0 for infinite.", Num(S, "FilesFolderMaxItems", 0, 1000000));
        Row(f2, "Hover Folder → Files:", "Hovering a folder icon in a user panel populates the Files panel.", Chk(S, "HoverFolderOpensFiles", "Hovering a folder icon in a user panel populates the Files panel."));
        Row(f2, "Hide Files panel When Not Hovering Over Folder Icons in User Apps:", "Hides the Files panel when you stop hovering over a folder in User Apps.", Chk(S, "HideFilesWhenNotHoveringFolder", "Hides the Files panel when you stop hovering over a folder in a user panel."));
        // The resize step accepts 1 to 30 percent per wheel notch. The settle time on the next row
        // accepts 0 to 400 ms, and per its text, 0 turns the settle filter off.
        Row(f2, "Ctrl + Wheel Resize Step (%):", "Mouse scroll wheel speed for resizing icons: how much an icon grows or shrinks per wheel notch while holding Ctrl over User Apps, Open Apps or the Files panel. Windows CymeRex uses 10. Turn it down if one flick of the wheel resizes too far.", Num(S, "WheelResizeStepPct", 1, 30));
        Row(f2, "Wheel Settle Time (ms):", "Mouse scroll wheel settle time: after one wheel step, further wheel events within this many milliseconds are ignored. A fast or high-resolution wheel sends several notches per flick; raise this (150-300) so one flick counts once when resizing icons, changing the Files view or zooming a preview. 0 = off.", Num(S, "WheelSettleMs", 0, 400));
        Row(f2, "Fetch Site Icons for Web Links:", "When you drop a web link onto User Apps, CymeRex contacts that website once to download its icon. Off (the default): CymeRex makes no connection and the shortcut keeps a generic icon.", Chk(S, "FetchWebShortcutIcons", "When you drop a web link onto User Apps, CymeRex contacts that website once to download its icon. Off (the default): CymeRex makes no connection and the shortcut keeps a generic icon."));

        // The Note call adds a free-text hint at font size 10 with a small left inset, above the
        // switches.
        var tp = Sec(t, "Tooltips", "#7B1FA2", 8);
        Note(tp, "Right-click any panel to toggle tooltips for that panel individually.", 10, new Thickness(3, 0, 0, 2));
        Row(tp, "Show Tooltips (Global):", "Master switch — disabling this hides all tooltips everywhere.", Chk(S, "ShowTooltips", "Master switch — disabling this hides all tooltips everywhere."));
        Row(tp, "Menu Tooltips:", "Show tooltips on CymeRex context menus.", Chk(S, "ShowMenuTooltips", "Show tooltips on CymeRex context menus."));
        // This row and the next work as a pair. MenuSubmenusOpenLeftFirst matters only while
        // MenuSubmenusAlternate is on, as the row text explains. Both are independent checkboxes,
        // and neither disables the other.
        Row(tp, "Alternate Submenu Sides:", "Off (default): submenus open the normal way, each level to the right. On: every context menu opens its fly-outs on alternating sides per level — first level toward the side chosen below, the next back the other way — so nested menus stack over each other and the mouse barely moves.", Chk(S, "MenuSubmenusAlternate", "Alternate the side each submenu level opens toward. Off = normal cascading menus."));
        Row(tp, "Submenus Start Left:", "Only with Alternate Submenu Sides on. Checked: the first fly-out level opens to the LEFT and the next level back to the RIGHT. Unchecked: the first level opens to the right and the next back to the left.", Chk(S, "MenuSubmenusOpenLeftFirst", "Which side the first submenu level opens toward when alternation is on. Deeper levels alternate back and forth from there."));
        Row(tp, "Show Help Icons:", "Show the '?' help icons on panels.", Chk(S, "ShowHelpIcons", "Show the '?' help icons on panels."));
        // Here Gate wraps a single Row rather than a section, so only this one row depends on the
        // OpenAppsPanel feature while the rest of the Tooltips section stays.
        Gate(Row(tp, "Open Apps Tooltips:", "Tooltips on Open Apps panel icons. Disable to stop blinking when the preview is visible.", Chk(S, "ShowOappsTooltips", "Tooltips on Open Apps panel icons. Disable to stop blinking when the preview is visible.")), Platform.Feature.OpenAppsPanel);
        Row(tp, "Expandable Tooltips:", new TT("Two-Tier Hover Tooltips", "When enabled, a control's tooltip shows a short label first, then expands to the full description after you keep hovering — or immediately while you hold Shift. When disabled, only the short label is shown.", null), Chk(S, "ExpandableTooltips", "Expand tooltips to full detail on longer hover or while holding Shift. When off, only the short label is shown."));
        // The stored values are milliseconds: 2000, 4000, 8000 and 15000. The value 0 is the "Only
        // when Shift is pressed" choice, so code that reads TooltipExpandDelayMs has to treat 0 as
        // the shift-only mode, not as an instant expand.
        Row(tp, "Tooltip Expand Delay:", new TT("Tooltip Expand Delay", "How long a tooltip waits before expanding to its full description on its own. Pick 'Only when Shift is pressed' to never auto-expand — the details then only show while you hold Shift.", null), Cmb(S, "TooltipExpandDelayMs", [("2 seconds", 2000), ("4 seconds", 4000), ("8 seconds (default)", 8000), ("15 seconds", 15000), ("Only when Shift is pressed", 0)], "Dwell time before a tooltip expands to full detail on its own. 'Only when Shift is pressed' disables auto-expand entirely.", 200));
        Gate(Row(tp, "Show Floater Tooltip:", new TT("Floater Dot Tooltip", "When enabled, hovering over the tiny main floater dot displays a tooltip helper. Disable this for a cleaner minimal look.", null), Chk(S, "ShowFloaterTooltip", "Show a tooltip when hovering over the Floater dot.")), Platform.Feature.FloaterDot);
        // This row passes a third, non-null argument to TT, which holds an extra recommendation
        // line. The other TT uses in this file pass null there.
        Gate(Row(tp, "Long Tooltips (Full Path):", new TT("Show Full File Paths in Tooltips", "When enabled, tooltips will display the complete absolute directory path of files and folders in the Files panel. When disabled, only the short file or folder name is shown.", "This is highly recommended if you work with projects containing duplicate file names across different folders."), Chk(S, "LongTooltips", "Show full file path in tooltips. When off, only the display name is shown.")), Platform.Feature.FilesPanel);

        // The panel list is built in its own StackPanel, with a top margin of 8, and added to the
        // tab after all the sections.
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        t.Children.Add(list);
        // The list is filled once now, while the tab is being built.
        RebuildPanelList(list);
        // The closure captures this same StackPanel instance, so calling _refreshPanelList later
        // rebuilds the list in place, without building the tab again. Each call to BuildPanelsTab
        // replaces the closure with one aimed at the newest list.
        _refreshPanelList = () => RebuildPanelList(list);
    }

    /// <summary>
    /// Lays out the Appearance tab: the floater look and background, the panel background and RGB
    /// cycling, per-panel colour differentiation, floater colours, and a reset button at the end.
    /// </summary>
    private void BuildAppearanceTab()
    {
        var t = Tab("Appearance", "#7B1FA2");
        // Capture which tab this Appearance tab was built into, so the
        // Reset button below can reset *this* tab's defaults — not
        // whichever tab happens to be visible when it's clicked.
        int appearanceTab = _buildTab;

        // The floater section is gated on the FloaterDot feature. Every row below that goes into
        // flo, including the heading and the background rows, lives inside that gated container.
        var flo = Gate(Sec(t, "Floater Appearance", "#1976D2", 4), Platform.Feature.FloaterDot);
        Row(flo, "Floater Size:", "Size of the floater dot. Larger = easier to hit; smaller = less obtrusive.", Sld(S, "DotSize", 7.5, 100, 1, false, null, "Size of the floater dot. Larger = easier to hit; smaller = less obtrusive."));
        Row(flo, "Opacity:", "Overall transparency of CymeRex panels.", Sld(S, "Opacity", 0.1, 1, 0.01, false, null, "Overall transparency of CymeRex panels."));
        Row(flo, "Grabber Opacity:", "Transparency of the resize corner grabbers.", Sld(S, "GrabberOpacity", 0, 1, 0.01, false, null, "Transparency of the resize corner grabbers."));
        // The checkbox maps the numeric CornerRadius onto a true or false value. It shows as
        // ticked for any radius above 0. Ticking it sets the radius to 50, and unticking sets it
        // to 0, so a radius of 12 shows as ticked, and after unticking and ticking again it
        // becomes 50, not 12.
        Row(flo, "Round Floater:", "Whether the floater dot and panels should be round or square.",
            ChkF(() => S.CornerRadius > 0, v => S.CornerRadius = v ? 50 : 0, S, ["CornerRadius"], "Whether the floater dot and panels should be round or square."));
        Row(flo, "Use App Icon for Floater:", "Replace the solid dot with the CymeRex application icon.", Chk(S, "UseAppIconAsFloater", "Replace the solid dot with the CymeRex application icon."));
        Row(flo, "Visualize Hover Buffer:", "Draw a green outline around the entire CymeRex hover boundary.", Chk(S, "VisualizeHoverBuffer", "Draw a green outline around the entire CymeRex hover boundary."));
        Row(flo, "Border Thickness:", "Width of the panel borders in pixels.", Sld(S, "BorderThickness", 0, 10, 1, false, null, "Width of the panel borders in pixels."));
        Row(flo, "Label Font Size:", "Size of the text labels under icons in the Open Apps and user panels.", Sld(S, "LabelFontSize", 6, 24, 1, false, null, "Size of the text labels under icons in the Open Apps and user panels."));
        Row(flo, "Bold Labels:", "Make the text labels bold for better readability.", Chk(S, "LabelFontBold", "Make the text labels bold for better readability."));
        // The stored theme strings drop the spaces from the display names. For example, "High
        // Contrast Dark" is stored as "HighContrastDark".
        Row(flo, "Theme:", "Overall color theme for all CymeRex panels.", Cmb(S, "Theme", [("Dark", "Dark"), ("Light", "Light"), ("High Contrast Dark", "HighContrastDark"), ("High Contrast Light", "HighContrastLight")], "Overall color theme for all CymeRex panels."));
        // A plain bold sub-heading is added straight into the section's Children, without using
        // Row, to separate the background rows below it.
        flo.Children.Add(new TextBlock { Text = "Floater Background", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 10, 0, 6), Foreground = Brush("#4FA3E8"), FontSize = 10 });
        // BackgroundRows receives the "Floater" prefix, then a list of gradient directions, then a
        // list of image stretch modes, each list paired as display text and stored value. The
        // stored values match the Panel call further down, but the display text differs.
        BackgroundRows(flo, "Floater", [("Horizontal", "Horizontal"), ("Vertical", "Vertical"), ("Diagonal Down", "DiagonalDown"), ("Diagonal Up", "DiagonalUp")], [("UniformToFill (cover)", "UniformToFill"), ("Uniform (contain)", "Uniform"), ("Fill (stretch)", "Fill"), ("None (original)", "None")]);

        var pb = Sec(t, "Panel Background", "#1976D2", 10);
        Row(pb, "Use Rounded Corners:", "Toggle between fully rounded corners or fully square corners for all panels.", Chk(S, "UseRoundCorners", "Toggle between fully rounded corners or fully square corners for all panels."));
        Row(pb, "Borders Around Icons:", "Draw a thin themed border around icons in the Open Apps, User, and Files panels.", Chk(S, "BordersAroundIcons", "Draw a thin themed border around icons in the Open Apps, User, and Files panels."));
        // Same stored values as the floater background rows, but here the directions are shown
        // with arrow glyphs and the stretch modes with shorter labels.
        BackgroundRows(pb, "Panel", [("Horizontal →", "Horizontal"), ("Vertical ↓", "Vertical"), ("Diagonal ↘", "DiagonalDown"), ("Diagonal ↗", "DiagonalUp")], [("Uniform To Fill", "UniformToFill"), ("Uniform", "Uniform"), ("Fill", "Fill"), ("None", "None")]);
        Row(pb, "Rotate Colors (RGB):", "Cycle panel backgrounds through the full color spectrum continuously. Overrides the background style above while active.", Chk(S, "PanelRgbRotate", "Cycle panel backgrounds through the full color spectrum continuously."));
        // The speed slider's tooltip defines the value as hue degrees per second. At 360 the
        // colour completes one full cycle per second. At the maximum of 720 it completes two
        // cycles per second. At 1 it takes 360 seconds per cycle.
        Row(pb, "  ↳ Rotation Speed:", "How fast panels cycle through colors. Slow = gentle drift; fast = rapid rainbow.", Sld(S, "PanelRgbSpeed", 1, 720, 1, false, null, "Hue degrees advanced per second (1 = very slow drift, 720 = two full cycles per second)."));
        Row(pb, "Panel Border Width:", "Width of the border for all panels in pixels.", Sld(S, "PanelBorderWidth", 0, 10, 1, false, null, "Width of the border for all panels in pixels."));
        Row(pb, "RGB Panel Border:", "Cycle the borders of all panels through the full color spectrum continuously.", Chk(S, "PanelBorderRgbRotate", "Cycle the borders of all panels through the full color spectrum continuously."));
        Row(pb, "  ↳ Border Speed:", "How fast the panel borders cycle through colors.", Sld(S, "PanelBorderRgbSpeed", 1, 720, 1, false, null, "Hue degrees advanced per second (1 = very slow drift, 720 = two full cycles per second)."));
        Row(pb, "  ↳ Color Rotation on Idle:", "Automatically start color rotation when you haven't touched the mouse or keyboard for the specified time. Rotation stops and reverts to your previous setting when you return.", Chk(S, "IdleColorRotate", "Enable idle color rotation screensaver effect on panels."));
        // A DockPanel places the minutes box on the left and lets the " min" label fill the rest.
        // The combined row is then passed to Row as a single editor.
        var idleRow = new DockPanel();
        // The idle timeout accepts 0.01 to 1440 minutes, which is 0.6 seconds up to 24 hours. The
        // "G" format keeps decimals visible, so 0.5 shows as "0.5" and means 30 seconds.
        var idleBox = Num(S, "IdleColorRotateMinutes", 0.01, 1440, "Idle time in minutes (e.g. 5). Decimals allowed (0.5 = 30 seconds).", 46, false, "G");
        DockPanel.SetDock(idleBox, Dock.Left);
        idleRow.Children.Add(idleBox);
        idleRow.Children.Add(new TextBlock { Text = " min", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), Foreground = Brush("#888888") });
        Row(pb, "  ↳ Idle Timeout (minutes):", "Minutes of mouse/keyboard inactivity before color rotation begins.", idleRow);
        var pcd = Sec(t, "Panel Color Differentiation", "#1976D2", 10);
        // The stored mode strings are "Off", "PerPanel", "PerType" and "Groups". The click handler
        // below compares against "Off" exactly, so that value and this entry have to stay the
        // same.
        Row(pcd, "Differentiate Panels By:", "Give panels their own colors so you can tell them apart at a glance — either every panel its own color, every panel type its own color, or custom groups you define yourself.", Cmb(S, "PanelColorMode", [
            ("Off (use normal panel background)", "Off"),
            ("Unique color per panel", "PerPanel"),
            ("One color per panel type", "PerType"),
            ("Custom groups", "Groups"),
        ]), 175);
        Row(pcd, "  ↳ Color Style:", "How each panel/type/group's distinct color is rendered: a flat solid color, a two-color gradient, or a custom image.", Cmb(S, "PanelColorStyle", [
            ("Solid Color", "Solid"),
            ("Gradient", "Gradient"),
            ("Image", "Image"),
        ]), 175);
        // The Manage Colors button is built by hand, not with Btn, because its click handler is
        // asynchronous and has to check a setting before it opens anything.
        var colBtn = new Button
        {
            Content = "🎨 Manage Colors...",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 3),
        };
        Tip(colBtn, "Auto-generated colors are spread evenly so every panel/type/group is distinct. Open this to override any color, or to create/edit custom groups.");
        // The setting is read when the button is clicked, not when the tab is built, so changing
        // the mode dropdown above takes effect at once, without rebuilding the tab.
        colBtn.Click += async (_, _) =>
        {
            // While differentiation is Off, the handler shows a message and returns without
            // opening the manager.
            if (S.PanelColorMode == "Off")
            {
                await ZaldeDor.Net.NetworkDialogs.MessageAsync("Panel Color Manager",
                    "Turn on panel color differentiation above first.");
                return;
            }
            // The manager is opened with a null argument. The handler awaits it, but nothing
            // further happens after it returns.
            await ZaldeDor.Layouts.PanelColors.OpenManagerAsync(null);
        };
        Row(pcd, "  ↳ Colors / Groups:", "Colors are auto-generated and spread evenly so every panel/type/group looks distinct. Open the manager to override any of them, or to create and edit custom groups.", colBtn, 175);

        // A second FloaterDot-gated section holds the floater colours and RGB cycling. The colour
        // pickers write the setting values named DotColour and BorderColor.
        var fd = Gate(Sec(t, "Floater Button", "#1976D2", 10), Platform.Feature.FloaterDot);
        Row(fd, "Background Color:", "Floater dot background color. Click the swatch to pick.", Colour(S, "DotColour", "Floater dot background color (ARGB hex)."));
        Row(fd, "Border Color:", "Floater dot border color. Click the swatch to pick.", Colour(S, "BorderColor", "Floater dot border color (ARGB hex)."));
        // The row text says that while this is on, the background colour picker is ignored. The
        // picker stays on screen and still writes DotColour.
        Row(fd, "Rotate Colors (RGB):", "Cycle the floater dot through the full color spectrum continuously. When on, the background color picker is ignored.", Chk(S, "FloaterRgbRotate", "Cycle the floater dot through the full color spectrum continuously."));
        Row(fd, "  ↳ Background Speed:", "How fast the floater background cycles through colors.", Sld(S, "FloaterRgbSpeed", 1, 720, 1, false, null, "Hue degrees advanced per second (1 = very slow drift, 720 = two full cycles per second)."));
        Row(fd, "RGB Border:", "Cycle the floater border through the full color spectrum continuously.", Chk(S, "FloaterBorderRgbRotate", "Cycle the floater border through the full color spectrum continuously."));
        Row(fd, "  ↳ Border Speed:", "How fast the floater border cycles through colors (independent of background speed).", Sld(S, "FloaterBorderRgbSpeed", 1, 720, 1, false, null, "Hue degrees advanced per second (1 = very slow drift, 720 = two full cycles per second)."));

        // The reset action uses appearanceTab, which was captured when the tab was built, not the
        // live value of _buildTab, so it resets this tab's settings whichever tab is showing when
        // it is clicked.
        var appearanceReset = Btn("↺ Reset Appearance Defaults",
            "Reset all Appearance settings to factory defaults.",
            () => ResetTabToDefaults(appearanceTab));
        // The reset button is added directly to t.Children after all the sections, left-aligned,
        // with a top margin of 12 to set it apart from the last section.
        appearanceReset.HorizontalAlignment = HorizontalAlignment.Left;
        appearanceReset.Margin = new Thickness(0, 12, 0, 2);
        t.Children.Add(appearanceReset);
    }
}
