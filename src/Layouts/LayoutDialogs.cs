/*
 * Builds two modal card dialogs from Avalonia controls: one asks for two different strings from
 * two dropdowns, and one manages saved workspaces across Save and Load tabs. Each dialog builds
 * its control tree, wraps it with PanelLoaderUi.MakeCard and passes the window, with one of its
 * controls, to NetworkDialogs.ShowAsync. Button handlers are local closures that share the
 * method's locals, such as the combo boxes, the result tuple or the cached workspace list. The
 * workspace dialog re-reads LayoutStore on every save, delete and reload, and leaves capturing and
 * applying sections to LayoutFeatures.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Net;
using ZaldeDor.Panels;

namespace ZaldeDor.Layouts;

public static class LayoutDialogs
{
    /// <summary>
    /// Shared caption style for the text above each input: muted, size 11, wrapping, with a 5px gap
    /// below.
    /// </summary>
    static TextBlock Label(string text) => new()
    {
        Text = text, Foreground = PanelLoaderUi.Muted, FontSize = 11,
        Margin = new Avalonia.Thickness(0, 0, 0, 5), TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };

    // two-dropdown modal: "Title" card with pick 1, pick 2
    public static async Task<(string, string)?> PickTwoAsync(string title,
        string label1, System.Collections.Generic.List<string> items1,
        string label2, System.Collections.Generic.List<string> items2, string okText)
    {
        (string, string)? result = null;
        // Declared up front so the button closures can close the window; it is assigned by
        // MakeCard before any handler is attached.
        Window? win;

        // The first dropdown starts on its first item, while the second starts empty and gets its
        // value from Sync.
        var c1 = new ComboBox { ItemsSource = items1, SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        var c2 = new ComboBox { ItemsSource = items2, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        // Keeps the second pick different from the first: if c2 is empty or equals c1, it takes
        // the first item of items2 that is not c1's value. Example: both lists [A,B,C] with c1=A
        // gives c2=B; switching c1 to B makes c2 equal, so it becomes A. If items2 has no other
        // value, FirstOrDefault yields null and c2 is cleared.
        void Sync()
        {
            string? a = c1.SelectedItem as string, b = c2.SelectedItem as string;
            if (b == null || b == a)
                c2.SelectedItem = items2.FirstOrDefault(i => i != a);
        }
        // Only changes to c1 trigger Sync, so a user can still set c2 equal to c1, which is why OK
        // checks again.
        c1.SelectionChanged += (_, _) => Sync();
        Sync();

        var okBtn = PanelLoaderUi.CardButton(okText, true);
        var cancel = PanelLoaderUi.CardButton("Cancel");
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        row.Children.Add(cancel); row.Children.Add(okBtn);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 10) });
        stack.Children.Add(Label(label1)); stack.Children.Add(c1);
        stack.Children.Add(Label(label2)); stack.Children.Add(c2);
        stack.Children.Add(row);

        win = PanelLoaderUi.MakeCard(title, stack, 380);

        // OK only accepts two non-null, different picks; otherwise the click does nothing and the
        // dialog stays open.
        okBtn.Click += (_, _) =>
        {
            string? a = c1.SelectedItem as string, b = c2.SelectedItem as string;
            if (a != null && b != null && a != b) { result = (a, b); win.Close(); }
        };
        cancel.Click += (_, _) => win.Close();

        // result is still null unless OK was accepted, so Cancel or any other close returns null.
        await NetworkDialogs.ShowAsync(win, c1);
        return result;
    }

    // full Workspaces manager (Save / Load / Delete)
    public static Task ShowWorkspacesAsync(LayoutFeatures features)
    {
        Window? win;

        // ----- Save tab -----
        var saveName = new TextBox { Text = $"Workspace {System.DateTime.Now:M/d h:mm tt}",
            Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        // Display order is FL, WL, FC, WC, but the flags reach CaptureWorkspace in the order FL,
        // FC, WL, WC.
        var sFL = new CheckBox { Content = "CymeRex Layout  — panel positions, sizes & attributes", IsChecked = true };
        var sWL = new CheckBox { Content = "Apps Layout  — app window positions & sizes", IsChecked = true };
        var sFC = new CheckBox { Content = "CymeRex Contents  — items & folders loaded in CymeRex panels", IsChecked = true };
        var sWC = new CheckBox { Content = "Apps Contents  — which apps are running", IsChecked = true };
        var saveBtn = PanelLoaderUi.CardButton("Save Workspace", true);

        var saveTab = new StackPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        saveTab.Children.Add(Label("Name:")); saveTab.Children.Add(saveName);
        saveTab.Children.Add(Label("What to save:"));
        foreach (var c in new[] { sFL, sWL, sFC, sWC })
        {
            c.Foreground = Brushes.White;
            saveTab.Children.Add(c);
        }
        saveBtn.HorizontalAlignment = HorizontalAlignment.Right;
        saveBtn.Margin = new Avalonia.Thickness(0, 10, 0, 0);
        saveTab.Children.Add(saveBtn);

        // ----- Load tab -----
        var workspaces = new System.Collections.Generic.List<WorkspaceEntry>();
        var list = new ListBox { Height = 160, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        var lFL = new CheckBox { Content = "CymeRex Layout" };
        var lWL = new CheckBox { Content = "Apps Layout" };
        var lFC = new CheckBox { Content = "CymeRex Contents" };
        var lWC = new CheckBox { Content = "Apps Contents" };
        var loadBtn = PanelLoaderUi.CardButton("Load Workspace", true);
        var deleteBtn = PanelLoaderUi.CardButton("Delete");

        var loadTab = new StackPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        loadTab.Children.Add(list);
        loadTab.Children.Add(Label("What to apply  (uncheck to skip a section):"));
        foreach (var c in new[] { lFL, lWL, lFC, lWC })
        {
            c.Foreground = Brushes.White;
            loadTab.Children.Add(c);
        }
        var loadRow = new DockPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(deleteBtn, Dock.Left);
        loadRow.Children.Add(deleteBtn);
        loadBtn.HorizontalAlignment = HorizontalAlignment.Right;
        loadRow.Children.Add(loadBtn);
        loadTab.Children.Add(loadRow);

        // Re-reads all workspaces from the store, rebuilds the row strings, and resets the Load
        // controls to the no-selection state.
        void Reload()
        {
            workspaces = LayoutStore.LoadWorkspaces();
            list.ItemsSource = workspaces.Select(w =>
                $"{w.Name}    {w.Saved:M/d/yy h:mm tt}    {w.SectionsSummary}").ToList();
            UpdateLoadState(null);
        }
        // The bounds check covers SelectedIndex -1 and any index left over after the list shrinks.
        WorkspaceEntry? Selected() =>
            list.SelectedIndex >= 0 && list.SelectedIndex < workspaces.Count
                ? workspaces[list.SelectedIndex] : null;

        // Each Load checkbox is enabled and checked only if the selected workspace holds that
        // section; with null, every checkbox and both buttons are disabled.
        void UpdateLoadState(WorkspaceEntry? ws)
        {
            SetHas(lFL, ws?.CymerexLayout != null);
            SetHas(lWL, ws?.WindowsLayout != null);
            SetHas(lFC, ws?.CymerexContents != null);
            SetHas(lWC, ws?.WindowsContents != null);
            loadBtn.IsEnabled = deleteBtn.IsEnabled = ws != null;
        }
        static void SetHas(CheckBox cb, bool has)
        {
            cb.IsEnabled = has;
            cb.IsChecked = has;
        }
        list.SelectionChanged += (_, _) => UpdateLoadState(Selected());

        // Checks run in order: a non-blank trimmed name first, then at least one checked section;
        // either failure shows a message and saves nothing.
        saveBtn.Click += async (_, _) =>
        {
            string name = saveName.Text?.Trim() ?? "";
            if (name.Length == 0)
            {
                await NetworkDialogs.MessageAsync("Workspaces", "Please enter a name.");
                return;
            }
            bool wFL = sFL.IsChecked == true, wFC = sFC.IsChecked == true,
                 wWL = sWL.IsChecked == true, wWC = sWC.IsChecked == true;
            if (!wFL && !wFC && !wWL && !wWC)
            {
                await NetworkDialogs.MessageAsync("Workspaces", "Select at least one section to save.");
                return;
            }
            var entry = features.CaptureWorkspace(name, wFL, wFC, wWL, wWC);
            // Appends to a fresh copy from the store, not the cached list, and does not reject an
            // existing name; entries are told apart by Name plus Saved.
            var all = LayoutStore.LoadWorkspaces();
            all.Add(entry);
            LayoutStore.SaveWorkspaces(all);
            LayoutToast.Show("Workspaces", $"\"{name}\" saved.", 3000);
            Reload();
        };

        loadBtn.Click += async (_, _) =>
        {
            var ws = Selected();
            if (ws == null) return;
            // A section is applied only if its box is checked and the workspace actually holds it,
            // so a stale checkbox cannot request a missing section.
            bool wFL = lFL.IsChecked == true && ws.CymerexLayout != null;
            bool wFC = lFC.IsChecked == true && ws.CymerexContents != null;
            bool wWL = lWL.IsChecked == true && ws.WindowsLayout != null;
            bool wWC = lWC.IsChecked == true && ws.WindowsContents != null;
            if (!wFL && !wFC && !wWL && !wWC)
            {
                await NetworkDialogs.MessageAsync("Workspaces", "No sections selected to load.");
                return;
            }
            // Both buttons stay disabled while the apply runs, so Load or Delete cannot start
            // again mid-apply.
            loadBtn.IsEnabled = deleteBtn.IsEnabled = false;
            await features.ApplyWorkspaceAsync(ws, wFL, wFC, wWL, wWC);
            loadBtn.IsEnabled = deleteBtn.IsEnabled = true;
        };

        deleteBtn.Click += async (_, _) =>
        {
            var ws = Selected();
            if (ws == null) return;
            if (!await NetworkDialogs.ConfirmAsync("Workspaces", $"Delete workspace \"{ws.Name}\"?")) return;
            var all = LayoutStore.LoadWorkspaces();
            // Removes every entry matching both name and saved time, so duplicates that match on
            // both are deleted together.
            all.RemoveAll(x => x.Name == ws.Name && x.Saved == ws.Saved);
            LayoutStore.SaveWorkspaces(all);
            Reload();
        };

        var closeBtn = PanelLoaderUi.CardButton("Close");
        closeBtn.HorizontalAlignment = HorizontalAlignment.Right;

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Save", Content = saveTab });
        tabs.Items.Add(new TabItem { Header = "Load", Content = loadTab });

        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "Workspaces", Foreground = Brushes.White, FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.SemiBold });
        root.Children.Add(tabs);
        root.Children.Add(closeBtn);

        win = PanelLoaderUi.MakeCard("Workspaces", root, 460);
        closeBtn.Click += (_, _) => win.Close();

        // Fills the Load list before showing, so the Load tab is populated on first view.
        Reload();
        return NetworkDialogs.ShowAsync(win, saveName);
    }
}
