using System.Collections.ObjectModel;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Bindings;

namespace ZaldeDor.Settings;

/// <summary>
/// The "Click bindings" window: one tab per panel kind, each listing that panel's
/// gesture/action bindings. Clicking a gesture swatch arms a capture; pressing the swatch
/// again with the wanted button and modifiers makes that press the row's gesture. Every
/// change is written straight into the <see cref="ClickBindings"/> instance this window was
/// handed.
/// </summary>
public partial class BindingsWindow : Window
{
    private readonly ClickBindings _bindings;
    private readonly Dictionary<PanelKind, IReadOnlyList<ActionOption>> _options = [];
    private readonly ObservableCollection<BindingsTab> _tabs = [];

    /// <summary>The row currently listening for its gesture, or <c>null</c>.</summary>
    private BindingRow? _capturing;

    /// <summary>True while the grid is being rebuilt, so combo-box changes that are really
    /// just the rebuild echoing back do not count as the user choosing an action.</summary>
    private bool _loading;

    /// <summary>True while a rebuild is posted but has not run yet. See <see cref="QueueRefresh"/>.</summary>
    private bool _refreshQueued;

    public BindingsWindow() : this(ClickBindings.Defaults()) { }

    public BindingsWindow(ClickBindings bindings)
    {
        _bindings = bindings;
        InitializeComponent();

        // There is one tab per PanelKind value, in enum order. The option lists are built once
        // here and shared by every row of that kind.
        foreach (var kind in Enum.GetValues<PanelKind>())
        {
            _options[kind] = BuildOptions(kind);
            _tabs.Add(new BindingsTab(kind, Spaced(kind.ToString())));
        }

        var tabs = this.FindControl<TabControl>("PanelTabs")!;
        tabs.ItemsSource = _tabs;
        tabs.SelectedIndex = 0;

        // Swatch clicks, rather than a named handler per control: the grid is rebuilt on
        // every change, so a handler wired to one template instance would die with it.
        tabs.AddHandler(PointerPressedEvent, OnTabsPointerPressed, RoutingStrategies.Tunnel);

        this.FindControl<Button>("ResetButton")!.Click += (_, _) => ResetToDefaults();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();

        KeyDown += OnKeyDown;

        Refresh();
        SetStatus("click a gesture swatch, then press the mouse button you want for it.");
    }

    /// <summary>The bindings this window edits, in place.</summary>
    public ClickBindings Bindings => _bindings;

    /// <summary>
    /// Raised after every change to the bindings, including Reset to defaults. Payload is the
    /// live instance.
    /// </summary>
    public event EventHandler<ClickBindings>? BindingsChanged;

    // -- mouse capture ---------------------------------------------------------

    /// <summary>
    /// One handler for every swatch, clear and add control, routed by the <see cref="Control.Tag"/>
    /// the XAML gives each one. The press that arms a capture is not itself captured; only the
    /// next press on the same swatch is.
    /// </summary>
    private void OnTabsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (RoleAt(e.Source) is not (var role, var target))
            return;

        if (role == "gesture" && target is BindingRow gestured)
        {
            e.Handled = true;
            // Handling the press in the tunnel phase stops it from also reaching the tagged
            // control further along its route.
            if (!ReferenceEquals(_capturing, gestured))
            {
                // Pressing a different swatch while one is armed moves the capture there; that
                // press is not taken as a gesture.
                BeginCapture(gestured);
                return;
            }

            CompleteCapture(gestured, e);
            return;
        }

        if (role == "clear" && target is BindingRow cleared)
        {
            e.Handled = true;
            ClearRow(cleared);
            return;
        }

        if (role == "add" && target is BindingsTab tab)
        {
            e.Handled = true;
            AddDraft(tab);
        }
    }

    /// <summary>
    /// The nearest ancestor of the press's source carrying a role tag, together with that
    /// element's <see cref="Control.DataContext"/>.
    /// </summary>
    private static (string Role, object Context)? RoleAt(object? source)
    {
        // The nearest tagged element wins. Its DataContext is the BindingRow or BindingsTab its
        // template was built for.
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
            if (visual is Control { Tag: string role } control)
                return (role, control.DataContext!);
        return null;
    }

    private void BeginCapture(BindingRow row)
    {
        // Only one row can be armed at a time; arming another quietly releases the previous one.
        CancelCapture(quiet: true);
        _capturing = row;
        row.Capturing = true;
        SetStatus("press the highlighted swatch with the button and modifiers you want. Esc cancels.");
    }

    private void CompleteCapture(BindingRow row, PointerPressedEventArgs e)
    {
        // The update kind names the one button whose state changed with this press, not every
        // button currently held.
        PanelButton? button = ButtonOf(e.GetCurrentPoint(this).Properties.PointerUpdateKind);
        Mods modifiers = ModsOf(e.KeyModifiers);

        // A press that is not one of the five buttons keeps the capture armed, so the
        // user's next press can land.
        if (button is null)
        {
            SetStatus("that press did not arrive as a mouse button this build recognises - still waiting for a gesture, Esc cancels.");
            return;
        }

        // The capture is cleared before committing. Otherwise the refresh that Commit queues would
        // find the armed row replaced and re-arm a capture on its rebuilt twin.
        CancelCapture(quiet: true);
        ApplyGesture(row, button.Value, modifiers);
    }

    private void CancelCapture(bool quiet)
    {
        if (_capturing is null)
            return;

        _capturing.Capturing = false;
        _capturing = null;
        if (!quiet)
            SetStatus("capture cancelled.");
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // While listening Esc abandons the capture (and keeps the row), otherwise it
            // closes the window.
            if (_capturing is not null)
            {
                CancelCapture(quiet: false);
                e.Handled = true;
            }
            else
                Close();
        }
    }

    // -- applying gestures and actions -----------------------------------------

    /// <summary>
    /// Move a row onto a captured gesture, removing the row's old binding first. If the new
    /// gesture already carried an action, the status line names the action it replaced.
    /// </summary>
    private void ApplyGesture(BindingRow row, PanelButton button, Mods modifiers)
    {
        // The old gesture is read before SetGesture overwrites it, because Commit needs it to
        // remove the previous binding.
        bool hadGesture = row.HasGesture;
        PanelButton? oldButton = row.Button;
        Mods oldModifiers = row.Modifiers;

        row.SetGesture(button, modifiers);
        // The action is unchanged by a capture, so it is also the action the old gesture carried.
        CommitResult result = Commit(row, hadGesture, oldButton, oldModifiers, row.Action);

        string status = row.Action == PanelAction.None
            ? $"{PanelName(row.Kind)}: {row.GestureText} captured - now pick an action for it."
            : $"{PanelName(row.Kind)}: {row.GestureText} is now {Sentence(row.Action)}.";
        SetStatus(status + Aside(result, row, modifiers));
    }

    /// <summary>
    /// A row's action combo reported a choice. Ignored while the grid is being rebuilt;
    /// otherwise it commits immediately: an empty draft becomes a real binding, a bound row
    /// changes meaning, and a choice back to "(not bound)" clears it.
    /// </summary>
    private void OnRowActionPicked(BindingRow row, BindingRow.ActionPick pick)
    {
        if (_loading)
            return;

        PanelAction picked = pick.Current;

        // A pick leaves the gesture unchanged, so the old and new gestures are the same and Commit
        // re-writes that gesture with the new action.
        var result = Commit(row, row.HasGesture, row.Button, row.Modifiers, pick.Previous);

        string status;
        if (!row.HasGesture)
            status = $"{PanelName(row.Kind)}: {Sentence(picked)} chosen - now click the swatch and press a button for it.";
        else if (picked == PanelAction.None)
            status = $"{PanelName(row.Kind)}: {row.GestureText} is no longer bound.";
        else
            status = $"{PanelName(row.Kind)}: {row.GestureText} is now {Sentence(picked)}.";
        SetStatus(status + Aside(result, row, row.Modifiers));
    }

    /// <summary>
    /// Remove a row. A bound row is also removed from the model; a draft row was never in the
    /// model, so it only leaves the grid.
    /// </summary>
    private void ClearRow(BindingRow row)
    {
        int dropped = 0;
        if (!row.IsDraft)
        {
            // The count is taken before Set changes the model.
            dropped = CountBoundTo(row.Kind, row.Button!.Value, row.Modifiers);
            _bindings.Set(row.Kind, row.Button.Value, row.Modifiers, PanelAction.None);
        }

        // Dead keeps RebuildTab from carrying this row over if it is a draft. Bound rows are
        // regenerated from the model anyway.
        row.Dead = true;
        if (ReferenceEquals(_capturing, row))
            CancelCapture(quiet: true);

        SetStatus(dropped > 1
            ? $"{PanelName(row.Kind)}: removed all {dropped} bindings that shared {row.GestureText}."
            : dropped == 1
                ? $"{PanelName(row.Kind)}: {row.GestureText} is no longer bound."
                : $"{PanelName(row.Kind)}: dropped an unfinished row (nothing was bound).");

        // The rebuild is posted rather than run here because this press is still routing through
        // the row being torn down.
        QueueRefresh();
        BindingsChanged?.Invoke(this, _bindings);
    }

    /// <summary>Add a new, empty row to a tab and put the window straight into capture.</summary>
    private void AddDraft(BindingsTab tab)
    {
        if (!tab.CanAdd)
        {
            SetStatus($"{tab.Title} has no bindable actions yet, so there is nothing to add.");
            return;
        }

        // Index 0 is always the "(not bound)" option that BuildOptions puts first, and CanAdd
        // guarantees the panel has actions.
        var row = NewRow(tab.Kind, _options[tab.Kind][0], button: null, Mods.None);
        tab.Rows.Add(row);
        BeginCapture(row);
        SetStatus("new row added - press its highlighted swatch with the button you want, then pick an action for it. Esc cancels.");
    }

    /// <summary>
    /// Empty the model and load <see cref="ClickBindings.Defaults"/>, dropping every row,
    /// drafts included.
    /// </summary>
    private void ResetToDefaults()
    {
        CancelCapture(quiet: true);

        // Snapshot through ToList: Set changes the collection being enumerated.
        foreach (var stale in _bindings.All.ToList())
            _bindings.Set(stale.Panel, stale.Button, stale.Modifiers, PanelAction.None);

        foreach (var binding in ClickBindings.Defaults().All)
            _bindings.Set(binding.Panel, binding.Button, binding.Modifiers, binding.Action);

        // Every row is marked Dead so that drafts are dropped; bound rows come back from the
        // defaults.
        foreach (var tab in _tabs)
            foreach (var row in tab.Rows)
                row.Dead = true;

        // This runs synchronously because the capture is already cancelled and a click handler
        // does not sit inside a row being rebuilt.
        Refresh();
        SetStatus("reset to the built-in defaults.");
        BindingsChanged?.Invoke(this, _bindings);
    }

    // -- commit & refresh ------------------------------------------------------

    private readonly record struct CommitResult(PanelAction Displaced, int Removed);

    /// <summary>
    /// Write a row's current gesture/action to the model, first removing whatever the gesture
    /// was BEFORE this change so a rebind never leaves a ghost behind. Returns the action the
    /// new gesture replaced and how many bindings shared the old gesture.
    /// </summary>
    private CommitResult Commit(BindingRow row, bool hadGesture, PanelButton? oldButton,
        Mods oldModifiers, PanelAction previousAction)
    {
        int removed = 0;
        // Only a row that held a real binding is removed from the model first. A draft with a
        // gesture but no action was never written, so clearing that gesture here would delete a
        // binding that belongs to another row.
        if (hadGesture && oldButton is not null && previousAction is not PanelAction.None)
        {
            removed = CountBoundTo(row.Kind, oldButton.Value, oldModifiers);
            _bindings.Set(row.Kind, oldButton.Value, oldModifiers, PanelAction.None);
        }

        PanelAction displaced = PanelAction.None;
        // A gesture paired with "(not bound)" is never written, so such a row stays a draft and
        // owns nothing in the model.
        if (row.HasGesture && row.Action is not PanelAction.None)
        {
            // Read the action already on that gesture BEFORE overwriting it.
            displaced = _bindings.Resolve(row.Kind, row.Button!.Value, row.Modifiers);
            _bindings.Set(row.Kind, row.Button.Value, row.Modifiers, row.Action);
        }

        QueueRefresh();
        BindingsChanged?.Invoke(this, _bindings);
        return new CommitResult(displaced, removed);
    }

    private int CountBoundTo(PanelKind kind, PanelButton button, Mods modifiers) =>
        _bindings.All.Count(b => b.Panel == kind && b.Button == button && b.Modifiers == modifiers);

    private string Aside(CommitResult result, BindingRow row, Mods modifiers)
    {
        var aside = new StringBuilder();

        if (result.Displaced is not PanelAction.None)
            aside.Append($"  Replaced the old {Sentence(result.Displaced)} binding on that gesture.");

        if (result.Removed > 1)
            aside.Append($"  {result.Removed} bindings were sharing that gesture; the duplicates " +
                         "have been cleared.");

        // A press with either Alt or Super held triggers the note, even when other modifiers are
        // held too.
        if ((modifiers & (Mods.Alt | Mods.Super)) != 0)
            aside.Append("  Note: most Linux window managers grab Alt+click and Super+click for " +
                         "moving and resizing windows, so CymeRex may never see this one.");

        if (row.Action is not PanelAction.None && ClickBindings.RequiresWindowControl(row.Action))
            aside.Append("  That action needs a real desktop (X11 window control); under WSLg it will fail.");

        return aside.ToString();
    }

    /// <summary>
    /// Rebuild every tab and the conflict banner from the model, once, after the event that
    /// caused the change has finished routing.
    /// </summary>
    private void QueueRefresh()
    {
        // Several commits inside one event share a single posted rebuild.
        if (_refreshQueued)
            return;
        _refreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag drops before Refresh runs, so a change made during the rebuild can queue
            // another.
            _refreshQueued = false;
            Refresh();
        }, DispatcherPriority.Background);
    }

    private void Refresh()
    {
        // Rebuilt rows set their combo's selection, which raises ActionPicked. The flag makes
        // OnRowActionPicked ignore those echoes, and the finally block keeps an exception from
        // leaving every later pick ignored.
        _loading = true;
        try
        {
            foreach (var tab in _tabs)
                RebuildTab(tab);
            RefreshConflicts();
        }
        finally
        {
            _loading = false;
        }

        // A capture armed on a row the rebuild dropped moves to the rebuilt row with the same
        // gesture, or is cancelled if there is none.
        var armed = _capturing;
        // Bound rows are new instances after every rebuild, while drafts are carried over by
        // reference. So only a capture on a bound row, or on a dead draft, reaches the code below.
        if (armed is null || _tabs.Any(t => t.Rows.Contains(armed)))
            return;

        armed.Capturing = false;
        _capturing = null;

        // The match is by panel, button and modifiers. With duplicates on one gesture, the first
        // in button-then-modifier order gets the capture.
        BindingRow? survivor = armed.HasGesture
            ? _tabs.FirstOrDefault(t => t.Kind == armed.Kind)?.Rows
                .FirstOrDefault(r => r.HasGesture
                    && r.Button == armed.Button && r.Modifiers == armed.Modifiers)
            : null;

        if (survivor is not null)
            BeginCapture(survivor);
        else
            SetStatus("the row you were setting a gesture for is gone, so that capture was " +
                      "cancelled. Click a gesture swatch to start again.");
    }

    /// <summary>
    /// Rebuild one tab: a row per binding of its panel, ordered by button then modifiers,
    /// followed by the unfinished draft rows, and the tab's summary texts.
    /// </summary>
    private void RebuildTab(BindingsTab tab)
    {
        // Live drafts are taken out before the clear and appended after the model's rows. Rows
        // marked Dead are dropped here, which is how clear and reset get rid of drafts.
        var drafts = tab.Rows.Where(r => r.IsDraft && !r.Dead).ToList();
        tab.Rows.Clear();

        // ToList snapshots the query, and the ordering uses the enums' integer values. For
        // example, Left with no modifiers comes before Left with Shift.
        foreach (var binding in _bindings.All
                     .Where(x => x.Panel == tab.Kind)
                     .OrderBy(x => (int)x.Button)
                     .ThenBy(x => (int)x.Modifiers)
                     .ToList())
        {
            var options = OptionsForRow(tab.Kind, binding.Action, out var option);
            tab.Rows.Add(NewRow(tab.Kind, option, binding.Button, binding.Modifiers, options));
        }

        foreach (var draft in drafts)
            tab.Rows.Add(draft);

        var actions = ClickBindings.ActionsFor(tab.Kind);
        int bound = tab.Rows.Count(r => !r.IsDraft);
        tab.CanAdd = actions.Count > 0;
        tab.Summary = actions.Count != 0
            ? $"{bound} binding{(bound == 1 ? "" : "s")} in this panel."
            : "This panel has no bindable actions yet, so there is nothing to rebind here.";

        var unbound = _bindings.Unbound(tab.Kind);
        tab.UnboundText = actions.Count == 0
            ? ""
            : unbound.Count == 0
                ? "Every action this panel offers is bound."
                : "Not bound yet: " + string.Join(", ", unbound.Select(Sentence)) + ".";

        tab.Legend = actions.Any(ClickBindings.RequiresWindowControl)
            ? "Actions marked \"needs a real desktop\" drive other windows through X11 window control. " +
              "A stub window manager such as WSLg's does not provide it, and those clicks will report " +
              "a failure rather than do nothing."
            : "";
    }

    private void RefreshConflicts()
    {
        var conflicts = _bindings.Conflicts();
        var box = this.FindControl<Border>("ConflictBox");
        var text = this.FindControl<TextBlock>("ConflictText");
        // FindControl can return null, so each control is only touched when it was found.
        if (box is not null) box.IsVisible = conflicts.Count > 0;
        if (text is not null)
            text.Text = string.Join("\n", conflicts.Select(c =>
                $"{PanelName(c.A.Panel)}: {c.A.Gesture} is bound to both {Sentence(c.A.Action)} " +
                $"and {Sentence(c.B.Action)} - clear one of them."));
    }

    // -- building rows ---------------------------------------------------------

    private BindingRow NewRow(PanelKind kind, ActionOption option, PanelButton? button, Mods modifiers,
        IReadOnlyList<ActionOption>? options = null)
    {
        var row = new BindingRow(kind, options ?? _options[kind], option, button, modifiers);
        // Route the pick through the row that raised it.
        row.ActionPicked += (sender, pick) => OnRowActionPicked((BindingRow)sender!, pick);
        return row;
    }

    /// <summary>
    /// The options for a bound row and the option it starts on. An action its panel does not
    /// offer is appended to a copy of the shared, per-kind list, so other rows of the panel
    /// do not gain it.
    /// </summary>
    private IReadOnlyList<ActionOption> OptionsForRow(PanelKind kind, PanelAction action, out ActionOption option)
    {
        var options = _options[kind];
        var existing = options.FirstOrDefault(o => o.Action == action);
        if (existing is not null)
        {
            option = existing;
            return options;
        }

        option = new ActionOption(action, Sentence(action), "not valid in this panel");
        // A copy is used so the per-kind list shared by the other rows of the panel never gains
        // the foreign action.
        return new List<ActionOption>(options) { option };
    }

    /// <summary>Every action a panel can be asked to run, offered in a combo box.</summary>
    private static IReadOnlyList<ActionOption> BuildOptions(PanelKind kind)
    {
        // "(not bound)" must stay first, because AddDraft starts new rows on index 0.
        var list = new List<ActionOption> { new(PanelAction.None, "(not bound)", "") };
        foreach (var action in ClickBindings.ActionsFor(kind))
            list.Add(new ActionOption(action, Sentence(action),
                ClickBindings.RequiresWindowControl(action) ? "needs a real desktop" : ""));
        return list;
    }

    // -- small helpers ---------------------------------------------------------

    private void SetStatus(string text)
    {
        var status = this.FindControl<TextBlock>("Status");
        if (status is not null) status.Text = text;
        // Each status is also echoed to stdout, with newlines turned into " | " to keep it on one
        // log line.
        Console.WriteLine("[bindings] " + text.Replace("\n", " | "));
    }

    /// <summary>
    /// Map Avalonia's press classification to one of the five panel buttons; anything else
    /// is <c>null</c>.
    /// </summary>
    private static PanelButton? ButtonOf(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.LeftButtonPressed => PanelButton.Left,
        PointerUpdateKind.RightButtonPressed => PanelButton.Right,
        PointerUpdateKind.MiddleButtonPressed => PanelButton.Middle,
        PointerUpdateKind.XButton1Pressed => PanelButton.X1,
        PointerUpdateKind.XButton2Pressed => PanelButton.X2,
        _ => null,
    };

    /// <summary>Shift, Ctrl, Alt and Super (Avalonia's Meta), and nothing else.</summary>
    private static Mods ModsOf(KeyModifiers keys)
    {
        Mods mods = Mods.None;
        if (keys.HasFlag(KeyModifiers.Shift)) mods |= Mods.Shift;
        if (keys.HasFlag(KeyModifiers.Control)) mods |= Mods.Ctrl;
        if (keys.HasFlag(KeyModifiers.Alt)) mods |= Mods.Alt;
        if (keys.HasFlag(KeyModifiers.Meta)) mods |= Mods.Super;
        return mods;
    }

    private static string PanelName(PanelKind kind) => Spaced(kind.ToString());

    /// <summary>
    /// An <see cref="PanelAction"/> name, spaced and lower-cased after the first word:
    /// <c>ZoomIn</c> reads as "Zoom in".
    /// </summary>
    private static string Sentence(PanelAction action)
    {
        if (action is PanelAction.None)
            return "(not bound)";

        var words = Spaced(action.ToString()).Split(' ');
        for (int i = 1; i < words.Length; i++)
            if (words[i].Length > 0)
                words[i] = char.ToLowerInvariant(words[i][0]) + words[i][1..];
        return string.Join(' ', words);
    }

    /// <summary>Split a PascalCase name at its word boundaries with single spaces.</summary>
    private static string Spaced(string pascal)
    {
        var builder = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            // A space goes only where an upper-case letter follows a non-upper one, so runs of
            // capitals stay together. "ZoomIn" becomes "Zoom In", and "OpenURLList" becomes "Open
            // URLList".
            if (i > 0 && char.IsUpper(pascal[i]) && !char.IsUpper(pascal[i - 1]))
                builder.Append(' ');
            builder.Append(pascal[i]);
        }
        return builder.ToString();
    }
}
