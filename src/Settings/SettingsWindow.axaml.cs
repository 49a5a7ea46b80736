using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Net;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    // One row in the search index: the tab it belongs to, its label, its searchable
    // text and the control it was built from.
    private sealed class SearchEntry
    {
        public int Tab;
        public string Label = "";
        public string Text = "";
        public Control? Row;
        /// <summary>
        /// Invariant culture keeps the key the same across locales. Entries sharing a tab and a
        /// label share a key.
        /// </summary>
        public string Key => Tab.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Label;
    }

    private sealed record TT(string Title, string Body, string? Extra = null)
    {
        /// <summary>
        /// The three parts are joined with spaces. A null Extra leaves a trailing space.
        /// </summary>
        public override string ToString() => Title + " " + Body + " " + Extra;
    }

    // A bound control, the settings properties it edits, its tab and an optional refresher.
    private sealed class Bound
    {
        public object Target = null!;
        public string[] Props = [];
        public int Tab;
        public System.Action? Refresh;
    }

    /// <summary>
    /// Setting MinHeight to 0 overrides the theme's minimum heights so rows can shrink to their
    /// content.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "CymeRex Settings";
        Width = 680;
        Height = 600;
        MinWidth = 560;
        MinHeight = 420;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = new ImmutableSolidColorBrush(0xFF0B1016);
        FontSize = 12;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFD6E2F0)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("note"))
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF8FA3B8)),
                new Setter(TextBlock.FontSizeProperty, 11d),
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("flash"))
        {
            Setters =
            {
                new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x3354A0E0)),
            }
        });
    }

    private sealed class SearchRanking
    {
        public static readonly SearchRanking Instance = new SearchRanking();
        public SearchRanking() { }
        /// <summary>
        /// Only scores above zero count as matches.
        /// </summary>
        internal bool HasScore(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item2 > 0;
        internal int ScoreOf(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item2;
        internal int TabOf(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item1.Tab;
    }

    private sealed class MenusScope
    {
        public SettingsWindow owner = null!;
        public Avalonia.Controls.WrapPanel move = null!;
        public MenusScope() { }

        internal void OnMenuSelectionChanged(object a, Avalonia.Controls.SelectionChangedEventArgs b)
        {
            // The rebuild is posted so it runs after the selection change completes, and it is
            // skipped while the window is loading values.
            if (!owner._loading) Avalonia.Threading.Dispatcher.UIThread.Post(owner.RebuildMenuTree);
        }

        internal Avalonia.Controls.Button AddMoveButton(string text, double width, string tip, System.Action act)
        {
            var b = new Avalonia.Controls.Button { Content = text, Width = width, Margin = new Avalonia.Thickness(0, 0, 4, 4) };
            Tip(b, tip);
            // Move failures become status text instead of escaping the click handler.
            b.Click += (_, _) => { try { act(); } catch (System.Exception ex) { owner.SetStatus("Menus: " + ex.Message); } };
            move.Children.Add(b);
            return b;
        }

        internal void MoveUp() { owner.MoveSelected(-1); }

        internal void MoveDown() { owner.MoveSelected(1); }

        internal Avalonia.Controls.Button AddPresetButton(Avalonia.Controls.Panel into, string text, double width, System.Func<Task> act)
        {
            var b = new Avalonia.Controls.Button { Content = text, Width = width, Margin = new Avalonia.Thickness(0, 0, 4, 0) };
            // The handler is async void, so exceptions are caught here and shown as status text.
            b.Click += async (_, _) => { try { await act(); } catch (System.Exception ex) { owner.SetStatus("Menu Presets: " + ex.Message); } };
            into.Children.Add(b);
            return b;
        }

        /// <summary>
        /// These wrap synchronous calls as completed tasks to fit AddPresetButton's
        /// Func&lt;Task&gt;.
        /// </summary>
        internal Task LoadPreset() { owner.MenuPresetLoad(); return Task.CompletedTask; }

        internal Task DeletePreset() { owner.MenuPresetDelete(); return Task.CompletedTask; }
    }

    private sealed class SystemScope
    {
        public Avalonia.Controls.TextBlock pathStatus = null!;
        public SettingsWindow owner = null!;
        public SystemScope() { }

        internal void UpdatePathStatus()
        {
            var dir = System.IO.Path.GetDirectoryName(CommandPath);
            // PATH is split on ':' and trailing slashes are trimmed on both sides, so "/a/bin/"
            // matches "/a/bin". The comparison is ordinal and case-sensitive, and an unset PATH
            // never matches.
            bool onPath = (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(p => string.Equals(p.TrimEnd('/'), dir!.TrimEnd('/'), System.StringComparison.Ordinal));
            // The text stays empty while the command file does not exist, whatever PATH holds.
            pathStatus.Text = !System.IO.File.Exists(CommandPath) ? "" : onPath ? "Type 'cymerex' in any terminal to start CymeRex (" + CommandPath + ")." : $"Installed as {CommandPath}, but {dir} is not on your PATH yet - most distributions add it at your next login.";
        }

        internal string GetFavoritePath() => owner.S.FavoriteSettingsPath;

        internal void SetFavoritePath(string v) => owner.S.FavoriteSettingsPath = v;

        internal void LoadFavorite() => owner.LoadFavoriteAsync();

        internal void ClearFavorite()
        {
            owner.S.FavoriteSettingsPath = "";
            owner.RefreshAll();
            // The order is clear, then refresh the controls, then commit the cleared value.
            owner.Commit(owner.S, "FavoriteSettingsPath");
        }

        internal System.Action? PowerAction(string verb)
        {
            // A null result means the host offers no power handler for this verb.
            if (owner._host.Power == null) return null;
            // Pending saves are flushed first so settings reach disk before the power action runs.
            return () => { owner.FlushSaves(); owner._host.Power!(verb); };
        }
    }

    private sealed class PanelsScope
    {
        public SettingsWindow owner = null!;
        public Avalonia.Controls.StackPanel list = null!;
        public PanelsScope() { }

        /// <summary>
        /// The box reads as checked only when both auto-fit flags are on, and setting it writes
        /// both.
        /// </summary>
        internal bool GetAutoFit() => owner.S.PrimaryUserAutoFit && owner.S.PrimaryFilesAutoFit;

        internal void SetAutoFit(bool v) { owner.S.PrimaryUserAutoFit = v; owner.S.PrimaryFilesAutoFit = v; }

        internal System.Action? AddPanelAction(string type)
        {
            if (owner._host.AddPanel == null) return null;
            return () => { owner._host.AddPanel!.Invoke(type); };
        }

        internal void ResetDefaults() { owner.ResetDefaultsAsync(); }

        internal void RebuildPanelList()
        {
            list.Children.Clear();
            if (owner._host.ListPanels == null) return;
            foreach (var (id, type) in owner._host.ListPanels())
            {
                string prefix = id, typeCopy = type;
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
                string shown = owner._host.TitleOf?.Invoke(prefix) ?? prefix;
                row.Children.Add(new TextBlock { Text = shown + " (" + typeCopy + ")", VerticalAlignment = VerticalAlignment.Center });
                // The delete button needs a DeletePanel handler. A missing CanDelete counts as
                // allowed.
                if (owner._host.DeletePanel != null && (owner._host.CanDelete?.Invoke(prefix) ?? true))
                {
                    var del = new Button { Content = "Delete", Width = 60, Foreground = Avalonia.Media.Brushes.IndianRed, Margin = new Thickness(5, 0, 0, 0) };
                    string captured = prefix;
                    del.Click += async (_, _) =>
                    {
                        // Confirmation is asked only when ConfirmPanelDelete is set. Cancelling
                        // returns before anything is deleted.
                        if (owner.S.ConfirmPanelDelete && !await NetworkDialogs.ConfirmAsync("Confirm Delete", "Are you sure you want to delete panel '" + shown + "'?")) return;
                        owner._host.DeletePanel!(captured);
                        // The whole list is cleared and rebuilt so the deleted panel's row
                        // disappears.
                        RebuildPanelList();
                    };
                    Grid.SetColumn(del, 1);
                    row.Children.Add(del);
                }
                list.Children.Add(row);
            }
        }
    }

    private sealed class BackgroundScope
    {
        public string prefix = null!;
        public SettingsWindow owner = null!;
        public Avalonia.Controls.Grid solid = null!;
        public Avalonia.Controls.Grid g1 = null!;
        public Avalonia.Controls.Grid g2 = null!;
        public Avalonia.Controls.Grid dir = null!;
        public Avalonia.Controls.Grid img = null!;
        public Avalonia.Controls.Grid stretch = null!;
        public BackgroundScope() { }

        /// <summary>
        /// With prefix "Panel", Key("Type") gives "PanelBgType".
        /// </summary>
        internal string Key(string suffix) => prefix + "Bg" + suffix;

        internal string GetImagePath() => (string?)GetV(owner.S, Key("ImagePath")) ?? "";

        internal void SetImagePath(string v) => SetV(owner.S, Key("ImagePath"), v);

        internal void UpdateVisibility()
        {
            // A missing type counts as "Theme". Theme or any unknown value hides every option row.
            var t = (string?)GetV(owner.S, Key("Type")) ?? "Theme";
            solid.IsVisible = t == "Solid";
            g1.IsVisible = g2.IsVisible = dir.IsVisible = t == "Gradient";
            img.IsVisible = stretch.IsVisible = t == "Image";
        }

        internal void OnTypeChanged(object a, SelectionChangedEventArgs b) => UpdateVisibility();
    }

    // Shows the hint when any widget is enabled but there is no Widgets panel.
    private sealed partial class WidgetsHintScope
    {
        public SettingsWindow owner = null!;
        public Avalonia.Controls.Border hint = null!;
        public Avalonia.Controls.TextBlock info = null!;
        public WidgetsHintScope() { }

        internal void OnAddWidgetsPanel(object a, RoutedEventArgs b)
        {
            // With no AddPanel handler this adds nothing, but the hint is still recomputed.
            owner._host.AddPanel?.Invoke("Widgets");
            UpdateHint();
        }

        internal void UpdateHint()
        {
            // The hint stays hidden when the host cannot list or add panels, since its button
            // could not act.
            if (owner._host.ListPanels == null || owner._host.AddPanel == null) { hint.IsVisible = false; return; }
            bool anyWidget = owner.W.ShowClock || owner.W.ShowBandwidthMonitor || owner.W.ShowCpuWidget || owner.W.ShowMemoryWidget || owner.W.ShowDiskWidgets;
            // Showing widgets in Oapps counts as having a widgets panel.
            bool hasPanel = owner.S.ShowWidgetsInOapps || System.Linq.Enumerable.Any(owner._host.ListPanels(), p => p.Item2 == "Widgets");
            hint.IsVisible = anyWidget && !hasPanel;
        }

        internal Avalonia.Controls.CheckBox WidgetCheck(string prop, string tip)
        {
            var c = owner.Chk(owner.W, prop, tip, false);
            c.IsCheckedChanged += (_, _) => UpdateHint();
            return c;
        }

        internal void OnWidgetToggled(object a, RoutedEventArgs b) => UpdateHint();

        internal void OnOtherToggled(object a, RoutedEventArgs b) => UpdateHint();

        internal object GetAdapter() => owner.W.BandwidthNetworkAdapter ?? "";

        /// <summary>
        /// Null or empty input is stored as null.
        /// </summary>
        internal void SetAdapter(object v) => owner.W.BandwidthNetworkAdapter = string.IsNullOrEmpty(Inv(v)) ? null : Inv(v);
    }
}
