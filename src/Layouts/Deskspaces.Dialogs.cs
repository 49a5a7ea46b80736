/*
 * Runs the three Deskspaces dialogs (add a space, edit one space's options, remove a space) as
 * small Avalonia windows. Each dialog reads the deskspaces file through LayoutStore, builds a
 * StackPanel with the shared helpers below, wraps it in a window and awaits
 * NetworkDialogs.ShowAsync. The add and options handlers reload the file, change the matching
 * space and save it back, so the saved file is the state they share. Remove instead works on the
 * copy it loaded before its window opened. Slow desktop and file work (seeding, system icons,
 * removal) runs inside Task.Run, and a new space is switched to only after the add window has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZaldeDor.Tools;
using ZaldeDor.Net;

namespace ZaldeDor.Layouts;

/// <summary>
/// The Deskspaces dialogs: add, options and remove. Each dialog is a ToolUi.Dress window
/// shown through NetworkDialogs.ShowAsync.
/// </summary>
public static class DeskspaceDialogs
{
    /// <summary>
    /// Shared brushes: muted caption text, plus the fill and darker border used by the primary
    /// action button.
    /// </summary>
    private static readonly IBrush MutedLabel = new SolidColorBrush(Color.FromRgb(170, 170, 204));
    private static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(0, 120, 215));
    private static readonly IBrush AccentBorder = new SolidColorBrush(Color.FromRgb(0, 90, 158));

    /// <summary>
    /// Small wrapped caption. The top argument adds space above it, and the fixed 5 below keeps it
    /// close to the control it labels.
    /// </summary>
    private static TextBlock Label(string text, double top = 0)
    {
        var tb = new TextBlock { Text = text, Foreground = MutedLabel, FontSize = 11 };
        tb.Margin = new Thickness(0, top, 0, 5);
        tb.TextWrapping = TextWrapping.Wrap;
        return tb;
    }

    /// <summary>
    /// Right-aligned primary button in the accent colours. Callers attach their own Click handlers.
    /// </summary>
    private static Button AccentButton(string text)
    {
        var b = new Button();
        b.Content = text;
        b.HorizontalAlignment = HorizontalAlignment.Right;
        b.Padding = new Thickness(18, 5, 18, 5);
        b.Background = Accent;
        b.Foreground = Brushes.White;
        b.BorderBrush = AccentBorder;
        b.BorderThickness = new Thickness(1);
        b.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        return b;
    }

    /// <summary>
    /// Fixed-width window whose height follows its content. It cannot be resized, stays on top and
    /// is kept out of the taskbar. ToolUi.Dress is called after Content is set and is given the
    /// same width.
    /// </summary>
    private static Window ToolWindow(string title, double width, Control content)
    {
        var win = new Window();
        win.Width = width;
        win.SizeToContent = SizeToContent.Height;
        win.CanResize = false;
        win.Topmost = true;
        win.ShowInTaskbar = false;
        win.Content = content;
        ToolUi.Dress(win, title, width);
        return win;
    }

    /// <summary>
    /// The dialogs read their results after awaiting this, so they depend on it completing once the
    /// window closes.
    /// </summary>
    private static Task ShowAsync(Window win, Control? focus = null)
        => NetworkDialogs.ShowAsync(win, focus);

    /// <summary>
    /// The Tag carries the value the handlers read back through SelectedItem, and the text is
    /// display only. A tooltip is attached only when tip is non-null.
    /// </summary>
    private static ComboBoxItem ComboItem(string text, string tag, string? tip = null)
    {
        var item = new ComboBoxItem { Content = text, Tag = tag };
        if (tip != null) ToolTip.SetTip(item, tip);
        return item;
    }

    /// <summary>
    /// Confirms the very first space, builds the add form, and lets DoCreate create, seed and save
    /// the space. It switches to the new space only after the window has closed.
    /// </summary>
    public static async Task AddAsync()
    {
        // First deskspace: explain how the move works before anything happens.
        var file = LayoutStore.LoadDeskspaces();
        // The explanation appears only when no spaces exist yet. Declining returns before any
        // window is built.
        if (file.Spaces.Count == 0)
        {
            bool ok = await NetworkDialogs.ConfirmAsync("Deskspaces",
                "Deskspaces gives you separate desktops' worth of icons — one for work, one for gaming, whatever you like.\n\n" +
                "Your CURRENT desktop icons become the \"Default\" deskspace. When you switch to a new space, they're MOVED (never copied, never deleted) into:\n\n" +
                Deskspaces.StoreRoot + "\n\n" +
                "and your desktop starts clean. Switching back to Default brings them all home. Each space also remembers its own wallpaper.\n\nCreate your first deskspace?");
            if (!ok) return;
        }

        var nameBox = ToolUi.Input(12, false);
        nameBox.Margin = new Thickness(0, 0, 0, 10);

        // Tag scheme: "" means no icons, "space:<name>" copies from an existing space, and
        // "seed:*" entries appear only when the matching DeskspaceSeeds flag is true. Index 0 is
        // therefore always the clean desktop.
        var sourceCombo = new ComboBox { FontSize = 12, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        sourceCombo.Items.Add(ComboItem("No icons (clean desktop)", ""));
        foreach (var d in file.Spaces)
            sourceCombo.Items.Add(ComboItem($"Copy icons from \"{d.Name}\"", "space:" + d.Name));
        if (DeskspaceSeeds.RecentAvailable)
            sourceCombo.Items.Add(ComboItem("Recent files & folders (last 20)", "seed:recent",
                "Shortcuts to what you've opened most recently — files and folders."));
        if (DeskspaceSeeds.MostUsedAvailable)
            sourceCombo.Items.Add(ComboItem("Most used apps", "seed:mostused",
                "Shortcuts to the apps your desktop's own usage history says you use most."));
        if (DeskspaceSeeds.PinnedAvailable)
            sourceCombo.Items.Add(ComboItem("Pinned taskbar apps", "seed:pinned",
                "Shortcuts to everything currently pinned to your dock."));
        if (DeskspaceSeeds.RunningAvailable)
            sourceCombo.Items.Add(ComboItem("Apps open right now", "seed:running",
                "Shortcuts to every app that has a window open at this moment."));
        sourceCombo.SelectedIndex = 0;

        var wallCombo = new ComboBox { FontSize = 12, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        // This call is only a probe, and its result is discarded. When it returns an empty path
        // the random entry is left out, so index 0 becomes "keep".
        if (DeskspaceDesktop.PickRandomStockWallpaper(null) != "")
            wallCombo.Items.Add(ComboItem("Random desktop wallpaper", "random",
                "Pick a random stock wallpaper from /usr/share/backgrounds so the new space is instantly recognizable."));
        wallCombo.Items.Add(ComboItem("Keep current wallpaper", "keep",
            "The new space starts with the wallpaper you have right now."));
        wallCombo.Items.Add(ComboItem("Pick an image file...", "pick",
            "Choose any image on your computer as this space's wallpaper."));
        wallCombo.SelectedIndex = 0;

        var create = AccentButton("Create & Switch");
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(Label("Desk space name (Work, Gaming, Social...):"));
        panel.Children.Add(nameBox);
        panel.Children.Add(Label("Start with:"));
        panel.Children.Add(sourceCombo);
        // DoCreate checks the same flag, so a hidden wallpaper combo is never read.
        if (DeskspaceDesktop.WallpaperAvailable)
        {
            panel.Children.Add(Label("Wallpaper:"));
            panel.Children.Add(wallCombo);
        }
        panel.Children.Add(create);

        var win = ToolWindow("Add Deskspace", 320, panel);
        // createdName is set only after a successful save. busy blocks re-entry, because both
        // Enter and the button can start DoCreate while an earlier call is still awaiting.
        string? createdName = null;
        bool busy = false;

        async Task DoCreate()
        {
            // A blank name does nothing and gives no feedback.
            if (busy) return;
            var raw = nameBox.Text?.Trim() ?? "";
            if (raw.Length == 0) return;
            busy = true;
            try
            {
                // Reloads the file instead of reusing the copy loaded at the top, so the saved
                // result includes whatever was stored while the dialog was open.
                var f = LayoutStore.LoadDeskspaces();
                // Create changes f in memory only. On failure its message is shown, nothing is
                // saved and the window stays open.
                if (!Deskspaces.Create(f, raw, out string err))
                {
                    await NetworkDialogs.MessageAsync("Add Deskspace", err);
                    return;
                }
                string clean = Deskspaces.SanitizeName(raw);
                // Relies on Create having added a space under the sanitized name; First throws if
                // it did not.
                var space = f.Spaces.First(d => d.Name == clean);

                if (DeskspaceDesktop.WallpaperAvailable)
                {
                    // A missing Tag falls back to "keep", which leaves WallpaperUri untouched. For
                    // "random", the current wallpaper's Light value is passed to the picker. For
                    // "pick", cancelling leaves the space unchanged.
                    string mode = (wallCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "keep";
                    if (mode == "random") space.WallpaperUri = DeskspaceDesktop.PickRandomStockWallpaper(DeskspaceDesktop.GetWallpaper().Light);
                    else if (mode == "pick")
                    {
                        var picked = await PickImageAsync(win, "Choose a wallpaper for this deskspace");
                        if (picked != null) space.WallpaperUri = picked;
                    }
                }

                // For example, the tag "space:Work" slices to "Work" for CopyContentsFrom. The
                // recent and most-used seeds are capped at 20 and 12. The work runs on the thread
                // pool, and seedErrors is read only after the await.
                string source = (sourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
                var seedErrors = new List<string>();
                int copied = await Task.Run(() =>
                    source switch
                    {
                        string s when s.StartsWith("space:", StringComparison.Ordinal) =>
                            Deskspaces.CopyContentsFrom(f, source["space:".Length..], clean, seedErrors),
                        "seed:recent" => DeskspaceSeeds.SeedRecentItems(clean, seedErrors, 20),
                        "seed:mostused" => DeskspaceSeeds.SeedMostUsedApps(clean, seedErrors, 12),
                        "seed:pinned" => DeskspaceSeeds.SeedPinnedTaskbarApps(clean, seedErrors),
                        "seed:running" => DeskspaceSeeds.SeedRunningApps(clean, seedErrors),
                        _ => 0
                    });
                // The toast appears only when something went wrong and lists at most three
                // problems. For example, 5 errors show the count 5 followed by the first three
                // joined with "; ".
                if (seedErrors.Count > 0)
                    LayoutToast.Show("Deskspace seeding",
                        $"{copied} icon(s) added; {seedErrors.Count} problem(s): {string.Join("; ", seedErrors.Take(3))}", 3000);

                // Saves only after seeding and wallpaper have both finished. An early return or
                // exception before this point saves nothing, and the finally block still clears
                // busy.
                LayoutStore.SaveDeskspaces(f);
                createdName = clean;
                // Closing the window lets the awaited ShowAsync finish so the switch below can
                // run.
                win.Close();
            }
            finally { busy = false; }
        }

        create.Click += async (_, __) => await DoCreate();
        nameBox.KeyDown += async (_, e) =>
        {
            // Enter submits. Escape closes without creating, which leaves createdName null so no
            // switch follows. Handled keeps the key from being processed further.
            if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; await DoCreate(); }
            else if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; win.Close(); }
        };

        // Focuses the name box. The switch afterwards runs only if DoCreate succeeded; closing by
        // Escape or the title bar skips it.
        await ShowAsync(win, nameBox);

        // Create & Switch: the new space takes over the desktop right away.
        if (createdName != null)
            await Deskspaces.SwitchAsync(createdName, true);
    }

    /// <summary>
    /// Asks for one image, with an "All files" fallback filter. Returns the first selection's local
    /// path, or null on cancel, when the item has no local path, or when the picker throws (the
    /// exception message is written to the console).
    /// </summary>
    private static async Task<string?> PickImageAsync(Window owner, string title)
    {
        try
        {
            var picker = owner.StorageProvider;
            var sel = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Images") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" } },
                    new Avalonia.Platform.Storage.FilePickerFileType("All files") { Patterns = new[] { "*" } }
                }
            });
            return sel.Count > 0 ? sel[0].TryGetLocalPath() : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[deskspaces] image picker failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Per-space settings: which system icons show, plus wallpaper.</summary>
    public static async Task OptionsAsync(string spaceName)
    {
        // An unknown space name returns silently without opening a window.
        var f = LayoutStore.LoadDeskspaces();
        var space = f.Spaces.FirstOrDefault(s => s.Name == spaceName);
        if (space == null) return;

        // Pairs each available system icon with a checkbox pre-set from the space's matching Show
        // flag. The save handler walks the same list, so icons not offered here keep their stored
        // values.
        var iconChecks = new List<(DeskspaceDesktop.SystemIcon icon, CheckBox box)>();
        foreach (var (icon, label) in DeskspaceDesktop.SystemIconsAvailable())
        {
            bool isChecked = icon switch
            {
                DeskspaceDesktop.SystemIcon.RecycleBin => space.ShowRecycleBin,
                DeskspaceDesktop.SystemIcon.ThisPC => space.ShowThisPC,
                DeskspaceDesktop.SystemIcon.UserFiles => space.ShowUserFiles,
                DeskspaceDesktop.SystemIcon.Network => space.ShowNetwork,
                _ => false
            };
            // An icon outside the four known kinds starts unchecked and is ignored on save.
            iconChecks.Add((icon, Check(label, isChecked)));
        }

        var autoCheck = Check("Discrete desktop (remember everything automatically)", space.AutoRememberLayouts);
        ToolTip.SetTip(autoCheck, "Every switch away saves this deskspace's entire CymeRex world — settings, theme, panels and their layout, Workspaces/Panel Layouts/Snapshots libraries, and window positions — and switching back recalls it all. Network identity/chat history and clipboard history stay shared. Windows are only repositioned, never launched or closed.");

        // ── Links: library items restored on every switch to this space ──
        var wsCombo = Combo(LayoutStore.LoadWorkspaces().Select(w => w.Name), space.LinkedWorkspace);
        // Each link combo pre-selects the stored name; see Combo for how missing names are shown.
        var plCombo = Combo(LayoutStore.LoadPanelLayouts().Select(l => l.Name), space.LinkedPanelLayout);
        // Unavailable returns null when snapshots can be used. Otherwise the snapshot combo is
        // built but never shown, and LinkedSnapshot is not overwritten on save.
        bool snapsOk = WindowSnapshots.Unavailable() == null;
        var snapCombo = Combo(LayoutStore.LoadSnapshots().Select(s => s.Name), space.LinkedSnapshot);

        var ok = AccentButton("Save Links");
        var panel = new StackPanel { Margin = new Thickness(14) };
        // The section heading is added only when at least one system icon is available.
        if (iconChecks.Count > 0)
        {
            panel.Children.Add(Label("System icons shown on this deskspace:"));
            foreach (var (_, box) in iconChecks) panel.Children.Add(box);
        }
        panel.Children.Add(Label("Layouts:"));
        panel.Children.Add(autoCheck);

        // Wallpaper picker for this space.
        string newWallpaper = space.WallpaperUri;
        // The wallpaper section needs WallpaperAvailable, as in the add dialog.
        if (DeskspaceDesktop.WallpaperAvailable)
        {
            // Shows only the file name, with a placeholder when the space has no wallpaper of its
            // own.
            var wallName = new TextBlock
            {
                Text = string.IsNullOrEmpty(space.WallpaperUri) ? "(follows whatever you set in your desktop settings)"
                     : DeskspaceDesktop.FileNameOf(space.WallpaperUri),
                Foreground = MutedLabel, FontSize = 10, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 4)
            };
            var wallBtn = new Button
            {
                Content = "🖼 Change Wallpaper...",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 11,
                Background = ToolUi.ButtonBg,
                Foreground = Brushes.White,
                BorderBrush = ToolUi.InputBorder,
                BorderThickness = new Thickness(1),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(Label("Wallpaper for this deskspace:"));
            panel.Children.Add(wallName);
            panel.Children.Add(wallBtn);

            // Unlike the other settings, a picked wallpaper is saved to the file at once, with the
            // dark variant cleared, and then applied with SetWallpaper on a background thread.
            // Save Links is not needed for it.
            wallBtn.Click += async (_, __) =>
            {
                // The owner for the picker is the window hosting the button. Without one, the
                // click does nothing.
                if (TopLevel.GetTopLevel(wallBtn) is not Window owner) return;
                // A null result from the picker (cancel or failure) leaves everything unchanged.
                if (await PickImageAsync(owner, $"Choose a wallpaper for \"{space.Name}\"") is not { } picked) return;
                newWallpaper = picked;
                wallName.Text = Path.GetFileName(picked);
                // Store the wallpaper right away and apply it.
                var df = LayoutStore.LoadDeskspaces();
                // Looks the space up again in a fresh load, so the save writes the newest file
                // contents.
                var ds = df.Spaces.FirstOrDefault(s => s.Name == space.Name);
                if (ds != null) { ds.WallpaperUri = picked; ds.WallpaperUriDark = ""; LayoutStore.SaveDeskspaces(df); }
                await Task.Run(() => DeskspaceDesktop.SetWallpaper(picked, ""));
            };
        }

        // ── Library links panel ──
        panel.Children.Add(new TextBlock
        {
            Text = $"Applied automatically every time you switch to \"{space.Name}\":",
            Foreground = MutedLabel, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        });
        panel.Children.Add(Label("🗂 Workspace (panels + open apps):"));
        panel.Children.Add(wsCombo);
        panel.Children.Add(Label("📐 Panel Layout:"));
        panel.Children.Add(plCombo);
        // The snapshot row is shown only when snapshots are usable.
        if (snapsOk)
        {
            panel.Children.Add(Label("💾 Window Snapshot:"));
            panel.Children.Add(snapCombo);
        }
        panel.Children.Add(ok);

        // The title names the space being edited.
        var win = ToolWindow($"Deskspace Options — {space.Name}", 340, panel);

        // Reloads the file and finds the space by the name passed in. If it has vanished, the
        // window closes without saving.
        ok.Click += async (_, __) =>
        {
            var f2 = LayoutStore.LoadDeskspaces();
            var s = f2.Spaces.FirstOrDefault(x => x.Name == spaceName);
            if (s == null) { win.Close(); return; }

            // Each offered icon's flag is written from its checkbox; an indeterminate box counts
            // as unchecked.
            foreach (var (icon, box) in iconChecks)
            {
                bool isChecked = box.IsChecked == true;
                switch (icon)
                {
                    case DeskspaceDesktop.SystemIcon.RecycleBin: s.ShowRecycleBin = isChecked; break;
                    case DeskspaceDesktop.SystemIcon.ThisPC: s.ShowThisPC = isChecked; break;
                    case DeskspaceDesktop.SystemIcon.UserFiles: s.ShowUserFiles = isChecked; break;
                    case DeskspaceDesktop.SystemIcon.Network: s.ShowNetwork = isChecked; break;
                }
            }
            s.AutoRememberLayouts = autoCheck.IsChecked == true;
            // Turning automatic remembering off also discards the stored AutoLayout.
            if (!s.AutoRememberLayouts) s.AutoLayout = null;

            // Library links (Save Links): empty → (none).
            s.LinkedWorkspace = (wsCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // The "(none)" entry has the tag "", so choosing it clears the link.
            s.LinkedPanelLayout = (plCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Guarded by snapsOk so a hidden combo cannot clear an existing snapshot link.
            if (snapsOk) s.LinkedSnapshot = (snapCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            // The wallpaper button has already stored its choice, so this changes the space only
            // when the values differ. An empty value never clears a stored wallpaper.
            if (newWallpaper != s.WallpaperUri && !string.IsNullOrEmpty(newWallpaper)) s.WallpaperUri = newWallpaper;
            // Saved before the system icons are applied, so the file is written even if that step
            // fails.
            LayoutStore.SaveDeskspaces(f2);

            // If this is the active space, refresh its system icons right away —
            // off the UI thread.
            if (s.Name == f2.Active) await Task.Run(() => DeskspaceDesktop.ApplySystemIcons(s));

            // Closes only after the icons for an active space have been applied.
            win.Close();
        };

        // No focus control is passed here.
        await ShowAsync(win);
    }

    /// <summary>
    /// White checkbox with a small gap below, used for the icon and auto-remember options.
    /// </summary>
    private static CheckBox Check(string text, bool isChecked)
    {
        var c = new CheckBox { Content = text, IsChecked = isChecked, FontSize = 12, Foreground = Brushes.White };
        c.Margin = new Thickness(0, 0, 0, 4);
        return c;
    }

    /// <summary>
    /// Builds a link picker with "(none)" at index 0 (tag ""), then one item per name. Names match
    /// current case-insensitively, and a later match overrides an earlier one. For example, names
    /// Work and Home with current "home" selects index 2. With current "Old", an "Old (missing)"
    /// item is appended and selected, and its tag keeps the stored name.
    /// </summary>
    private static ComboBox Combo(IEnumerable<string> names, string current)
    {
        var combo = new ComboBox { FontSize = 12, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.Items.Add(ComboItem("(none)", ""));
        bool found = false;
        foreach (var n in names)
        {
            combo.Items.Add(ComboItem(n, n));
            if (string.Equals(n, current, StringComparison.OrdinalIgnoreCase))
            { combo.SelectedIndex = combo.Items.Count - 1; found = true; }
        }
        if (!found && !string.IsNullOrEmpty(current))
        {
            combo.Items.Add(ComboItem(current + " (missing)", current));
            combo.SelectedIndex = combo.Items.Count - 1;
        }
        // An empty current value leaves nothing selected, so this falls back to "(none)".
        if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// Picks a non-active space and a destination, then removes the space off the UI thread. In
    /// per-monitor mode it first rewrites the monitor slots, and it reports the result in a toast.
    /// </summary>
    public static async Task RemoveAsync()
    {
        var f = LayoutStore.LoadDeskspaces();
        // The active space is never offered for removal; if it is the only one, a message is shown
        // instead.
        var choices = f.Spaces.Select(d => d.Name).Where(n => n != f.Active).ToList();
        if (choices.Count == 0)
        {
            await NetworkDialogs.MessageAsync("CymeRex — Deskspaces", "Only the active deskspace exists — there is nothing else to remove.");
            return;
        }

        // ItemsSource holds plain strings, so SelectedItem is the space name itself.
        var combo = new ComboBox { Margin = new Thickness(0, 4, 0, 12), ItemsSource = choices, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Remove which deskspace?", FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        panel.Children.Add(combo);
        panel.Children.Add(new TextBlock { Text = "Move its icons into:", FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        var dest = new ComboBox { Margin = new Thickness(0, 4, 0, 12), HorizontalAlignment = HorizontalAlignment.Stretch };
        // The destination list follows the selection — never offer the space being removed.
        void RefreshDest()
        {
            // Lists every space except the selected one and pre-selects the active space when
            // present. For example, with Default active plus Work and Games, selecting Work offers
            // Default and Games with Default chosen.
            string? sel = combo.SelectedItem as string;
            var destChoices = f.Spaces.Select(d => d.Name).Where(n => n != sel).ToList();
            dest.ItemsSource = destChoices;
            dest.SelectedItem = destChoices.Contains(f.Active) ? f.Active : destChoices.FirstOrDefault();
        }
        // Runs once immediately, so the destination list is filled before the window appears.
        combo.SelectionChanged += (_, __) => RefreshDest();
        RefreshDest();
        panel.Children.Add(dest);
        panel.Children.Add(new TextBlock
        {
            Text = "Nothing is deleted except the empty folder: every file the space holds is moved into the deskspace you pick (onto the desktop if that space is out right now). A file that can't be moved stops the removal and is reported.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        // IsCancel and IsDefault let Escape trigger Cancel and Enter trigger Remove.
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        var remove = new Button { Content = "Remove", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
        row.Children.Add(cancel); row.Children.Add(remove);
        panel.Children.Add(row);

        var dlg = new Window
        {
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Topmost = true,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Content = panel
        };
        ToolUi.Dress(dlg, "CymeRex — Remove Deskspace", 460);
        // The dark background is set again after Dress, so this fill is the one that remains.
        dlg.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));

        // Only the Remove button sets this. Any other way of closing the window leaves it false
        // and removes nothing.
        bool confirmed = false;
        remove.Click += (_, __) => { confirmed = true; dlg.Close(); };
        cancel.Click += (_, __) => dlg.Close();

        await ShowAsync(dlg, combo);
        // Continues only when the removal was confirmed and both combos hold a name.
        if (!confirmed || combo.SelectedItem is not string name || dest.SelectedItem is not string destName) return;

        // Per-monitor mode: drop every monitor slot that shows the removed space, then
        // leave per-monitor mode if at most one slot remains, or re-apply the rest.
        // All of it, and the removal itself, runs off the UI thread.
        var removeMonitors = f.DeskspacesPerMonitorMode
            ? DeskspaceMultiMonitor.EnumerateMonitors()
            : new List<DeskspaceMonitor>();
        // Filled on the background thread and read only after the await.
        var removeErrors = new List<string>();
        int moved = 0;
        bool removed = false;
        // Monitors are enumerated before this point, on the calling thread. For example, map
        // {A:Work, B:Work, C:Games} with Work removed leaves {C:Games}, a single slot, so
        // per-monitor mode is exited. {A:Work, B:Games, C:Home} leaves two slots, which are
        // re-applied.
        await Task.Run(() =>
        {
            if (f.DeskspacesPerMonitorMode)
            {
                // Monitor slots change only when one of them shows the space being removed.
                if (f.DeskspaceMonitorSlots.Any(s => s.SpaceName == name))
                {
                    var mapAfter = DeskspaceMultiMonitor.CurrentMap(f);
                    foreach (var monKey in mapAfter.Where(kv => kv.Value == name).Select(kv => kv.Key).ToList())
                        mapAfter.Remove(monKey);
                    if (mapAfter.Count <= 1)
                        DeskspaceMultiMonitor.Exit(f, removeMonitors, removeErrors);
                    else
                        DeskspaceMultiMonitor.Apply(f, mapAfter, null, removeMonitors, removeErrors);
                }
            }
            // Runs after the monitor rewrite, whether or not that step reported errors.
            removed = Deskspaces.Remove(f, name, destName, removeErrors, out moved);
        });
        // The file is saved even when removal failed, so monitor-slot changes made above are kept.
        LayoutStore.SaveDeskspaces(f);
        // The toast reports the moved count on success or "Not removed.", plus at most three error
        // lines.
        string msg = removed ? $"{moved} item(s) moved into \"{destName}\". Folder removed." : "Not removed.";
        if (removeErrors.Count > 0) msg += "\n" + string.Join("\n", removeErrors.Take(3));
        LayoutToast.Show(removed ? $"Deskspace \"{name}\" removed" : "Remove Deskspace", msg, 3000);
    }
}
