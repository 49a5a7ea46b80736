/*
 * Builds parts of the settings window with Avalonia controls: a reusable set of background-style
 * rows, a reset for one tab, and the whole Widgets & Extras page. BackgroundRows creates every
 * background row for a prefix up front and then shows or hides them from the stored type value.
 * ResetTabToDefaults walks the bindings recorded in _bound and copies values from a fresh
 * AppSettings.Default() into S by reflection. It then refreshes the controls and commits the
 * changed names. BuildWidgetsTab fills three sections, feature-gated where needed, and uses the
 * Suffixed and PhotoList helpers for compound editors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Settings
{
    public partial class SettingsWindow : Window
    {
        #region AppearanceTab

        /// <summary>
        /// This builds the background-style rows for one settings prefix. Properties are found by
        /// the prefix, "Bg" and a fixed suffix, such as prefix + "BgType", and only the rows that
        /// apply to the chosen type stay visible.
        /// </summary>
        private void BackgroundRows(Panel parent, string prefix, (string Label, string Value)[] dirs, (string Label, string Value)[] stretches)
        {
            // With prefix "Panel", Key("Type") gives "PanelBgType", the name the surface reads.
            string Key(string suffix) => prefix + "Bg" + suffix;
            // The type combo is kept in a variable because its SelectionChanged event drives
            // Refresh below. The other rows only need the Control returned by Row so they can be
            // hidden.
            var typeCb = Cmb(S, Key("Type"), BgTypes, null, double.NaN);
            Row(parent, "Background Style:", "Choose Theme (follows selected theme), Solid color, Gradient, or Image.", typeCb, 160);

            // Each optional row is captured as the whole Row control, so Refresh hides the label
            // together with the editor.
            Control solidRow = Row(parent, "Color:", null, Colour(S, Key("SolidColor"), null, double.NaN), 160);

            Control g1, g2;
            // For "Floater", both gradient colours share one row with two 90-wide pickers side by
            // side. g2 is set to the same row as g1 so Refresh's combined assignment still works.
            // Other prefixes get separate Start and End rows.
            if (prefix == "Floater")
            {
                var palette = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
                palette.Children.Add(Colour(S, Key("GradientColor1"), null, 90));
                var pal2 = Colour(S, Key("GradientColor2"), null, 90);
                // The 6-unit left margin separates the second swatch from the first.
                pal2.Margin = new Thickness(6, 0, 0, 0);
                palette.Children.Add(pal2);
                g1 = Row(parent, "Colors:", null, palette, 160);
                g2 = g1;
            }
            else
            {
                g1 = Row(parent, "Gradient Start:", null, Colour(S, Key("GradientColor1"), null, double.NaN), 160);
                g2 = Row(parent, "Gradient End:", null, Colour(S, Key("GradientColor2"), null, double.NaN), 160);
            }

            // The direction tuples are recast to (Label, object) because Cmb takes object values;
            // the string Value is what gets stored. The stretch list below works the same way.
            Control dir = Row(parent, "Gradient Direction:", null, Cmb(S, Key("GradientDir"),
                dirs.Select(d => (d.Label, (object)d.Value)).ToArray(), null, double.NaN), 160);

            // The getter turns a null stored path into an empty string before PathPick sees it,
            // and the setter writes back through SetV under the same key.
            Control img = Row(parent, prefix == "Floater" ? "Image Path:" : "Image File:", null,
                PathPick(() => (string?)GetV(S, Key("ImagePath")) ?? "",
                    v => SetV(S, Key("ImagePath"), v),
                    S, new[] { Key("ImagePath") }, "Choose a background image", false, false, null, "...", 24), 160);

            Control stretch = Row(parent, "Image Stretch:", null, Cmb(S, Key("ImageStretch"),
                stretches.Select(s => (s.Label, (object)s.Value)).ToArray(), null, double.NaN), 160);

            // Refresh reads the stored value through GetV rather than the combo's selected item.
            // It therefore relies on the setting already holding the new choice when the
            // SelectionChanged handler runs.
            void Refresh()
            {
                // A missing type, Theme or any unknown value hides every optional row.
                string t = (string?)GetV(S, Key("Type")) ?? "Theme";
                // Example: with type "Gradient", grad is true, so the gradient rows (or the single
                // Floater palette row) and the direction row show, while the colour, image and
                // stretch rows hide.
                bool solid = t == "Solid", grad = t == "Gradient", image = t == "Image";
                solidRow.IsVisible = solid;
                g1.IsVisible = g2.IsVisible = grad;
                dir.IsVisible = grad;
                img.IsVisible = image;
                stretch.IsVisible = image;
            }
            // One call up front makes the initial visibility match the saved type before the user
            // touches the combo.
            Refresh();
            typeCb.SelectionChanged += (_, _) => Refresh();
        }

        #endregion

        #region AppearanceTab reset

        // Resets every control recorded under this tab (for the targeted settings object) back to
        // its AppSettings.Default() value.
        private void ResetTabToDefaults(int tab)
        {
            // A fresh default settings object is the source of every value copied back.
            var defaults = AppSettings.Default();
            var changed = new List<string>();
            // Only entries for this tab whose Target is S itself (compared by reference through
            // the object cast) are reset. Bindings on the same tab that target another object are
            // left as they are.
            foreach (var b in _bound)
            {
                if (b.Tab != tab || b.Target != (object)S) continue;
                foreach (var p in b.Props)
                {
                    // Each name is looked up on AppSettings by reflection. Names with no matching
                    // readable and writable public property are skipped instead of throwing.
                    var prop = typeof(AppSettings).GetProperty(p);
                    if (prop == null || !prop.CanRead || !prop.CanWrite) continue;
                    prop.SetValue(S, prop.GetValue(defaults));
                    // The same name can be added several times when more than one binding lists
                    // it; Distinct below sends each name once.
                    changed.Add(p);
                }
            }
            // RefreshAll runs only after every property has been written. Commit then receives the
            // deduplicated names in a single call.
            RefreshAll();
            Commit(S, changed.Distinct().ToArray());
            SetStatus("Appearance settings reset to factory defaults.");
        }

        #endregion

        #region WidgetsTab

        /// <summary>
        /// Three sections are built in order: Clock &amp; Bandwidth, Idle Floater Animation (gated
        /// on IdleAnimations) and Notifications (gated on FloaterDot). Single rows inside them are
        /// also gated on OpenAppsPanel, GpuCounters or GpuMemoryCounters.
        /// </summary>
        private void BuildWidgetsTab()
        {
            var page = Tab("Widgets & Extras", "#43A047");
            var clockSec = Sec(page, "Clock & Bandwidth Widgets", "#43A047", 10);

            // The warning box starts hidden. RefreshWidgetsHint decides its visibility and is
            // rerun after a panel is added, whenever ShowWidgetsInOapps toggles, and once more at
            // the end of the section.
            var hint = new Border { IsVisible = false, Background = Brush("#33FFB300"), BorderBrush = Brush("#FFB300"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6), Margin = new Thickness(0, 2, 0, 8) };
            var hintBody = new StackPanel();
            hintBody.Children.Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11, Text = "These widgets have nowhere to show yet. They live in a Widgets panel, and you have none (and 'Also in Open Apps panels' is off)." });
            var addPanelBtn = new Button { Content = "Add a Widgets Panel now", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 3) };
            addPanelBtn.Click += (_, _) =>
            {
                // Without an AddPanel callback from the host, the click does nothing: no panel, no
                // status message and no hint refresh.
                if (_host.AddPanel == null) return;
                _host.AddPanel("Widgets");
                SetStatus("Added a Widgets panel.");
                // The hint is re-evaluated right after adding, so it can hide once a Widgets panel
                // exists.
                RefreshWidgetsHint(hint);
            };
            hintBody.Children.Add(addPanelBtn);
            hint.Child = hintBody;
            clockSec.Children.Add(hint);

            // Widget toggles are built through WidgetChk with the hint passed in. The Open Apps
            // option below uses plain Chk and wires its hint refresh explicitly.
            Row(clockSec, "Show Clock:", "Display the current time in the Widgets panel.",
                WidgetChk(hint, "ShowClock", "Display the current time in the Widgets panel."), 160);
            Row(clockSec, "Show Bandwidth Monitor:", "Show download (red) and upload (green) bars in the Widgets panel.",
                WidgetChk(hint, "ShowBandwidthMonitor", "Show download (red) and upload (green) bars in the Widgets panel."), 160);
            var showInOappsChk = Chk(S, "ShowWidgetsInOapps", "Also show every enabled widget inside every Open Apps panel, next to the app tiles.", false);
            showInOappsChk.IsCheckedChanged += (_, _) => RefreshWidgetsHint(hint);
            Gate(Row(clockSec, "Also in Open Apps panels:",
                "Also show every enabled widget (clock, bandwidth, CPU, memory, disk, GPU, VRAM) inside every Open Apps panel, next to the app tiles — the way they worked before the Widgets panel existed.",
                showInOappsChk, 160), Platform.Feature.OpenAppsPanel);
            // Placement is stored as the int value of the OappsWidgetPlacement enum on S, while
            // the scale mode below is stored as a string on W.
            Gate(Row(clockSec, "Widget Position:", "Only used with Also in Open Apps panels. Where the widgets sit relative to the open-app icons. Auto puts them at the end normally, but switches to the front once enough running apps wrap the panel past 2 rows.",
                Cmb(S, "OappsWidgetPlacement", new (string, object)[] { ("Auto", (int)OappsWidgetPlacement.Auto), ("Front (before icons)", (int)OappsWidgetPlacement.Front), ("Back (after icons)", (int)OappsWidgetPlacement.Back) },
                    null, double.NaN), 160), Platform.Feature.OpenAppsPanel);
            Row(clockSec, "Bandwidth Scale:", "Auto: scales to peak. Raw: fixed 1 MB/s. Manual: enter ceiling below.",
                Cmb(W, "BandwidthScaleMode", new (string, object)[] { ("Auto Scale", "Auto"), ("Raw (1 MB/s ceiling)", "Raw"), ("Manual Scale", "Manual") },
                    "Auto: scales to peak. Raw: fixed 1 MB/s. Manual: enter ceiling below.", double.NaN), 160);
            // The final factor is 1/1048576, which matches the MB/s label against the BytesPerSec
            // property name. A stored 104857600 would therefore read as 100.00 under the F2
            // format.
            Row(clockSec, "Manual Ceiling (MB/s):", "Used when scale is Manual. MB/s value that equals a full bar (e.g. 100).",
                Num(W, "BandwidthManualScaleBytesPerSec", 0.01, 100000,
                    "Used when scale is Manual. MB/s value that equals a full bar (e.g. 100).", double.NaN, false, "F2", 1.0 / (1024 * 1024)), 160);
            Row(clockSec, "Show CPU Monitor:", "Live CPU usage widget in the open apps — bar plus percentage.",
                WidgetChk(hint, "ShowCpuWidget", "Live CPU usage widget in the open apps — bar plus percentage."), 160);
            Row(clockSec, "Show Memory Monitor:", "Live RAM usage widget — bar plus percentage; tooltip shows used/total GB.",
                WidgetChk(hint, "ShowMemoryWidget", "Live RAM usage widget — bar plus percentage; tooltip shows used/total GB."), 160);
            Row(clockSec, "Show Disk Space Monitors:", "One widget per mounted drive (/, /home, ...) — used-space bar plus free space remaining.",
                WidgetChk(hint, "ShowDiskWidgets", "One widget per mounted drive (/, /home, ...) — used-space bar plus free space remaining."), 160);
            Gate(Row(clockSec, "Show GPU Monitor:", "Live GPU usage widget (3D engine). Needs GPU performance counters — shows -- where unavailable.",
                WidgetChk(hint, "ShowGpuWidget", "Live GPU usage widget (3D engine). Needs GPU performance counters — shows -- where unavailable."), 160), Platform.Feature.GpuCounters);
            Gate(Row(clockSec, "Show GPU Memory Monitor:", "Dedicated GPU memory (VRAM) in use — bar scaled to your card's total where detectable.",
                WidgetChk(hint, "ShowGpuMemoryWidget", "Dedicated GPU memory (VRAM) in use — bar scaled to your card's total where detectable."), 160), Platform.Feature.GpuMemoryCounters);
            // This uses the same Num signature with factor 1 and the "0.#" format, so 0.5 shows as
            // 0.5 and 2 shows as 2.
            Row(clockSec, "Graph Hover Delay (sec):", "Hold the mouse over any monitor widget (CPU, memory, disk, GPU, bandwidth) this many seconds to pop up its live history graph.",
                Num(W, "WidgetGraphHoverSeconds", 0.1, 30, "Hold the mouse over any monitor widget (CPU, memory, disk, GPU, bandwidth) this many seconds to pop up its live history graph.", double.NaN, false, "0.#", 1), 160);

            // Network adapter picker.
            var netOpts = new List<(string, object)> { ("Auto-detect", "") };
            // info sits below the adapter row and shows either the enumeration error text or what
            // UpdateAdapterInfo writes.
            var info = new TextBlock { Margin = new Thickness(3, 1, 3, 0), FontSize = 10, Foreground = Brush("#FFAAAAAA"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // GetAllNetworkInterfaces can throw. The catch keeps the Auto-detect entry (stored as
            // the empty string), so the combo still has an option.
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skip the loopback interface.
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    // The label adds the operational status, but the stored value is the bare
                    // name, so the saved setting does not change with the adapter's state.
                    netOpts.Add(($"{ni.Name} ({ni.OperationalStatus})", ni.Name));
                }
            }
            catch (Exception ex) { info.Text = "Could not list network adapters: " + ex.Message; }
            // The getter maps a null adapter to "" to match the Auto-detect value. The setter
            // turns null or any non-string value into "".
            var netCb = CmbF(() => W.BandwidthNetworkAdapter ?? "", v => W.BandwidthNetworkAdapter = v as string ?? "",
                W, new[] { "BandwidthNetworkAdapter" }, netOpts.ToArray(),
                "Adapter to monitor. Auto-detect picks the highest-traffic internet-facing adapter.", double.NaN);
            netCb.SelectionChanged += (_, _) => UpdateAdapterInfo(info);
            // One call up front fills info for the saved adapter before any selection change.
            UpdateAdapterInfo(info);
            Row(clockSec, "Network Adapter:", "Adapter to monitor. Auto-detect picks the highest-traffic internet-facing adapter.", netCb, 160);

            // info is added after the adapter row so it appears directly beneath it.
            clockSec.Children.Add(info);
            // The final hint check runs once every widget checkbox and the Open Apps toggle exist.
            RefreshWidgetsHint(hint);

            // ---- Idle floater animation -------------------------------------------------
            var animSec = Gate(Sec(page, "Idle Floater Animation", "#1976D2", 10), Platform.Feature.IdleAnimations);

            Row(animSec, "Bounce When Idle:",
                "When enabled, the floater bounces around the screen — every edge including the ceiling — leaving a fading color-streak trail and bursting into fireworks every couple seconds, once you've left the mouse/keyboard alone for the idle timeout below. Any input stops it instantly and puts the floater back exactly where it was.",
                Chk(S, "IdleFloaterAnimationEnabled", null, false), 160);
            // Each style is stored as the int value of IdleAnimMode; the list order only controls
            // the display order.
            Row(animSec, "  ↳ Animation Style:", IdleStyleTip, Cmb(S, "IdleFloaterAnimationMode", new (string, object)[]
            {
                ("Bounce", (int)IdleAnimMode.Bounce),
                ("Insane", (int)IdleAnimMode.Insane),
                ("Geometric (Spirals & Vortexes)", (int)IdleAnimMode.Geometric),
                ("Fractals (Hilbert, Dragon, Gosper, Tree, Plant & more)", (int)IdleAnimMode.Fractal),
                ("Draw a Photo (Stippled Sketch)", (int)IdleAnimMode.Draw),
                ("Comet (Long Fast Sweeping Dashes)", (int)IdleAnimMode.Comet),
                ("Orbit (Drifting, Breathing Loop)", (int)IdleAnimMode.Orbit),
                ("Screen Melt (Melting Screenshot)", (int)IdleAnimMode.Melt),
                ("Letter Fall (Screenshot Tiles Pile Up)", (int)IdleAnimMode.LetterFall),
                ("Matrix (Code Rain, Fades In/Out)", (int)IdleAnimMode.Matrix),
                ("Pendulum (Chaotic 3D Swing)", (int)IdleAnimMode.Pendulum),
                ("Minority Report (Window Sorting Board)", (int)IdleAnimMode.MinorityReport),
                ("Broken Monitor (Busted CRT Gag)", (int)IdleAnimMode.Broken),
                ("Mixed (Cycles All)", (int)IdleAnimMode.Mixed)
            }, null, double.NaN), 160);

            // PhotoList edits S.IdleImageTracePaths with its own add and remove buttons instead of
            // a single bound editor.
            Row(animSec, "  ↳ Photos to Draw:", "Only used by the \"Draw a Photo\" style — add one or more image files. Each time a fresh drawing pass starts (in Mixed mode or selected standalone), the floater randomly picks one of these to sketch as a stippled halftone drawing.", PhotoList(), 160);

            // The timeout is split into a minutes box (0–1440) and a seconds box (0–59). Suffixed
            // places them side by side as, for example, "2 min 30 sec".
            Row(animSec, "  ↳ Idle Timeout:", "How long to wait with no mouse/keyboard input at all before the floater starts bouncing.", Suffixed(
                (Num(S, "IdleFloaterAnimationMinutes", 0, 1440, null, 36, false, "0", 1), " min"),
                (Num(S, "IdleFloaterAnimationSeconds", 0, 59, null, 36, false, "0", 1), " sec")), 160);
            Row(animSec, "  ↳ Switch Pattern Every:", "In Geometric mode, how often the floater swaps to a different shape (spiral, vortex, circle, or a twisty Lissajous curve) — a fresh center point and size too, not just a different curve type.",
                Suffixed((Num(S, "IdleGeometricPatternSwitchSeconds", 1, 3600, null, 36, false, "0", 1), " sec")), 160);
            Row(animSec, "  ↳ Switch Style Every:", "In Mixed mode, how often the floater swaps to a different animation style entirely (Bounce/Pachinko/Insane/Geometric).",
                Suffixed((Num(S, "IdleMixedStyleSwitchSeconds", 1, 3600, null, 36, false, "0", 1), " sec")), 160);

            // Marquee "light show" mode — randomly overlays a colored-chase effect across whatever
            // trail the current animation has already drawn on screen.
            Row(animSec, "  ↳ Marquee Light Show:", "While an idle animation is drawing its trail, randomly kick off a marquee chase — the existing trail dots' colors chase along the trail like a light strip (forward, backward, ping-pong, or chaotic) for a little while before settling back to normal.", Chk(S, "MarqueeEnabled", null, false), 160);
            // Each interval box shares the same 1–3600 range, 36-unit width and whole-number
            // format.
            Row(animSec, "    ↳ Triggers Roughly Every:", "How often marquee mode randomly kicks in — the actual gap between bursts is randomized within this window, not a fixed metronome.",
                Suffixed((Num(S, "MarqueeTriggerSeconds", 1, 3600, null, 36, false, "0", 1), " sec")), 160);
            // The range is 0.25–30 with the "G" format, so fractional values such as 0.25 display
            // as typed rather than rounded.
            Row(animSec, "    ↳ Max Burst Length:", "Ceiling for how long a single marquee burst lasts — actual length each time is randomized between 0.25 seconds and this value, anywhere up to 30. Draw a Photo mode ignores this and instead runs the burst until the current drawing pass finishes.",
                Suffixed((Num(S, "MarqueeMaxDurationSeconds", 0.25, 30, null, 46, false, "G", 1), " sec (0.25-30)")), 160);

            // "Test This Animation" button — plays whatever mode is currently selected above for
            // about 10s without needing to actually sit idle. Hidden when the host doesn't support it.
            var testBtn = new Button { Content = "▶ Test This Animation", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Padding = new Thickness(10, 4) };
            Tip(testBtn, "Plays the Animation Style selected above for about 10 seconds, right now — no need to actually sit idle to see what a mode looks like. Click again to stop early.");
            // The button is hidden when the host offers no TestIdleAnimation callback, so its
            // click handler is attached only in the else branch.
            if (_host.TestIdleAnimation == null)
                testBtn.IsVisible = false;
            else
                testBtn.Click += (_, _) =>
                {
                    // The null-forgiving operator is backed by the check above. The returned bool
                    // chooses both the caption and the status text, so the button toggles between
                    // start and stop.
                    bool running = _host.TestIdleAnimation!.Invoke();
                    testBtn.Content = running ? "■ Stop Preview" : "▶ Test This Animation";
                    SetStatus(running ? "Previewing the selected animation for about 10 seconds..." : "Animation preview stopped.");
                };
            Row(animSec, "", null, testBtn, 160);

            // ---- Notifications ----------------------------------------------------------
            var notifSec = Gate(Sec(page, "Notifications", "#7E57C2", 10), Platform.Feature.FloaterDot);

            // The duration slider runs 1–30 seconds in steps of 1, and the rate slider runs
            // 100–1000 ms in steps of 50. Both format the value as a whole number with its unit.
            Row(notifSec, "Floater Blink Duration:", "When a message/file notification arrives while the floater is hidden, it moves to the center of its current monitor and blinks on/off to catch your eye, then fades back to invisible after blinking for this many seconds.", Sld(S, "FloaterNotificationFlashSeconds", 1, 30, 1, true, v => $"{v:F0}s", null, 120, 1), 160);
            Row(notifSec, "Floater Blink Rate:", "How fast the floater blinks on/off during a notification. Drag left for faster blinking, right for slower.", Sld(S, "FloaterNotificationBlinkRateMs", 100, 1000, 50, true, v => $"{v:F0}ms", null, 120, 1), 160);
        }

        /// <summary>
        /// Each box and then its label are docked left in order, so two parts lay out as [box]["
        /// min"][box][" sec"]. LastChildFill is false, so the last label is not stretched across
        /// the leftover width.
        /// </summary>
        private static Control Suffixed(params (TextBox box, string text)[] parts)
        {
            var dock = new DockPanel { LastChildFill = false };
            foreach (var (box, text) in parts)
            {
                DockPanel.SetDock(box, Avalonia.Controls.Dock.Left);
                dock.Children.Add(box);
                var lbl = new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(3, 0, 8, 0), Foreground = Brush("#888888") };
                DockPanel.SetDock(lbl, Avalonia.Controls.Dock.Left);
                dock.Children.Add(lbl);
            }
            return dock;
        }

        /// <summary>
        /// The list is never edited item by item. Fill rebuilds it from S.IdleImageTracePaths, and
        /// it is passed to Track for that property name so the list follows later changes to the
        /// setting.
        /// </summary>
        private Control PhotoList()
        {
            var l = new ListBox { Height = 90, SelectionMode = SelectionMode.Multiple };
            Tip(l, "The photos Draw a Photo picks from.");
            void Fill() { l.Items.Clear(); foreach (var p in S.IdleImageTracePaths) l.Items.Add(p); }
            Fill();
            Track(S, new[] { nameof(AppSettings.IdleImageTracePaths) }, Fill);

            var add = new Button { Content = "+ Add Photo...", Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 6, 0) };
            add.Click += async (_, _) =>
            {
                // The file picker is seeded with the first saved path when one exists, otherwise
                // with null.
                var f = await PickFile("Choose a photo to draw", false, null, S.IdleImageTracePaths.Count > 0 ? S.IdleImageTracePaths[0] : null);
                if (f == null) return;
                // A new list is built and assigned rather than changing the existing one, and then
                // committed by name. A path already present is ignored with no commit and no
                // status message.
                var cur = new List<string>(S.IdleImageTracePaths);
                if (!cur.Contains(f))
                {
                    cur.Add(f);
                    S.IdleImageTracePaths = cur;
                    Commit(S, new[] { nameof(AppSettings.IdleImageTracePaths) });
                    SetStatus($"Added: {System.IO.Path.GetFileName(f)}");
                }
            };
            var rm = new Button { Content = "Remove Selected", Padding = new Thickness(8, 3) };
            rm.Click += (_, _) =>
            {
                // The selection is copied into a new list first, so the removal works from a
                // snapshot; a null SelectedItems counts as nothing selected.
                var toRemove = l.SelectedItems == null ? new List<object>() : new List<object>(l.SelectedItems.Cast<object>());
                if (toRemove.Count == 0) return;
                var cur = new List<string>(S.IdleImageTracePaths);
                // Items are matched by their string form. List.Remove drops only the first match,
                // which is enough because adding keeps the entries unique.
                foreach (var item in toRemove) cur.Remove(item!.ToString()!);
                S.IdleImageTracePaths = cur;
                Commit(S, new[] { nameof(AppSettings.IdleImageTracePaths) });
                // The count reported is the number of selected items, not the number actually
                // removed from the list.
                SetStatus($"Removed {toRemove.Count} photo(s).");
            };
            var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            btns.Children.Add(add); btns.Children.Add(rm);
            var pane = new StackPanel();
            pane.Children.Add(l); pane.Children.Add(btns);
            return pane;
        }

        #endregion
    }
}
