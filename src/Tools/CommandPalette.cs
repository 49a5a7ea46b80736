/*
 * Builds the command palette's item list from several providers in a fixed order: open windows
 * (when the feature gate allows), user apps, CymeRexActions entries, actions registered here,
 * added sources, up to 15 recent clipboard texts, text snippets and up to 10 recent captures. It
 * then shows the list in a CommandPaletteWindow at the pointer. The registered actions, sources,
 * CaptureHistory and the currently open palette are static state shared by every call. Each risky
 * provider is wrapped in its own try/catch, so one failing provider drops only its own items.
 * Dynamic separately builds items from the typed query: a calculator result, a unit conversion and
 * dev transforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using ZaldeDor.Clipboard;

namespace ZaldeDor.Tools;

/// <summary>
/// One palette row; Icon, Title and Subtitle start as empty strings, and Execute is what runs when
/// the row is chosen.
/// </summary>
public sealed class PaletteItem
{
    public string Icon = "";
    public string Title = "";
    public string Subtitle = "";
    public Action Execute;
}

/// <summary>Where the palette's recent captures come from.</summary>
public interface ICaptureHistory
{
    IEnumerable<string> RecentCaptureFiles(int max);
}

/// <summary>Extra palette items an area contributes (see AddSource).</summary>
public interface IPaletteSource
{
    IEnumerable<PaletteItem> GetItems();
}

/// <summary>
/// Adapts a delegate to ICaptureHistory, passing max through unchanged.
/// </summary>
public sealed class DelegateCaptureHistory : ICaptureHistory
{
    private readonly Func<int, IEnumerable<string>> _recent;
    public DelegateCaptureHistory(Func<int, IEnumerable<string>> recent) => _recent = recent;
    public IEnumerable<string> RecentCaptureFiles(int max) => _recent(max);
}

public static class CommandPalette
{
    private sealed record ActionInfo(string Id, string DisplayName, string Description, Action Run);
    /// <summary>
    /// Holds at most one entry per Id, because RegisterAction removes any earlier entry with the
    /// same Id.
    /// </summary>
    private static readonly List<ActionInfo> _actions = new();
    private static readonly List<IPaletteSource> _sources = new();

    /// <summary>
    /// When null, Show adds no recent-capture items.
    /// </summary>
    public static ICaptureHistory CaptureHistory { get; set; }

    public static void RegisterAction(string id, string displayName, string description, Action run)
    {
        // Re-registering an id replaces the old entry and moves it to the end: registering "a",
        // then "b", then "a" again leaves the order b, a.
        _actions.RemoveAll(a => a.Id == id);
        _actions.Add(new ActionInfo(id, displayName, description, run));
    }

    public static void AddSource(IPaletteSource source)
    {
        // Adding the same source twice is ignored, so its items are not listed twice.
        if (!_sources.Contains(source)) _sources.Add(source);
    }

    /// <summary>
    /// The palette currently on screen; Show clears it only when that same window closes.
    /// </summary>
    private static CommandPaletteWindow _open;

    public static void Show()
    {
        // If a palette is already open, bring it forward instead of stacking a second one.
        if (_open is not null)
        {
            // If Activate throws, the reference is treated as stale and a fresh palette is built
            // below.
            try { _open.Activate(); return; }
            catch { _open = null; } // it was closed without us hearing about it
        }

        SnippetService.CaptureTarget();
        // Must run before the _actions loop further down, so the tools' actions are present when
        // the list is read.
        ToolsMenu.EnsureToolActionsRegistered();

        var items = new List<PaletteItem>();

        // Open windows first (when WM support is available) so the palette doubles
        // as an Alt-Tab equivalent. Each entry switches to that window.
        if (ZaldeDor.Platform.FeatureGate.IsAvailable(ZaldeDor.Platform.Feature.OpenAppsPanel))
        {
            try
            {
                var snap = ZaldeDor.Platform.X11Windows.ListWindows();
                foreach (var win in snap.Windows)
                {
                    // Windows with blank titles are skipped because they would give empty rows.
                    if (string.IsNullOrWhiteSpace(win.Title)) continue;
                    // Copies the id into a local so the closure captures only this window's id.
                    var id = win.Id;
                    items.Add(new PaletteItem
                    {
                        Icon = "🪟", Title = win.Title, Subtitle = "Switch to window",
                        Execute = () => ZaldeDor.Platform.X11Windows.Activate(id)
                    });
                }
            }
            catch (Exception ex) { Console.WriteLine("[palette] window list failed: " + ex.Message); }
        }

        try
        {
            foreach (var it in ZaldeDor.Panels.UserAppsSource.LoadAll())
            {
                items.Add(new PaletteItem
                {
                    Icon = "🚀",
                    Title = it.Name,
                    Subtitle = it.Detail.Length > 0 ? it.Detail : (it.Path ?? ""),
                    Execute = () =>
                    {
                        // A desktop Entry is preferred over a plain Path; if neither is set,
                        // choosing the row does nothing.
                        if (it.Entry is { } e) ZaldeDor.Panels.AppLauncher.Launch(e, false);
                        else if (it.Path is { } p) ZaldeDor.Panels.UserAppsSource.Open(p);
                    }
                });
            }
        }
        catch (Exception ex) { Console.WriteLine("[palette] user apps failed: " + ex.Message); }

        foreach (var a in ZaldeDor.Bindings.CymeRexActions.All)
        {
            string id = a.Id;
            items.Add(new PaletteItem
            {
                Icon = "⚡",
                Title = a.DisplayName,
                Subtitle = a.Description,
                Execute = () => ZaldeDor.Bindings.ActionDispatcher.Run(id)
            });
        }

        // The tools' own actions (ToolsMenu.EnsureToolActionsRegistered above).
        foreach (var a in _actions)
            items.Add(new PaletteItem { Icon = "🛠", Title = a.DisplayName, Subtitle = a.Description, Execute = a.Run });

        foreach (var src in _sources)
        {
            // If a source throws, the error is logged and the remaining sources still contribute.
            try { items.AddRange(src.GetItems()); }
            catch (Exception ex) { Console.WriteLine("[palette] a source failed: " + ex.Message); }
        }

        // Recent clipboard text — a one-Enter copy.
        try
        {
            // Takes the first 15 text entries in Entries order, skipping images, and snapshots
            // them with ToList before any items are built.
            foreach (var h in ClipboardHistory.Instance.Entries.Where(e => !e.IsImage).Take(15).ToList())
            {
                string txt = h.Text;
                // The title is the first trimmed line, capped at 60 characters: a 75-character
                // first line shows its first 60 characters plus "…".
                string first = txt.Split('\n')[0].Trim();
                if (first.Length > 60) first = first.Substring(0, 60) + "…";
                items.Add(new PaletteItem
                {
                    Icon = "📋", Title = first, Subtitle = "Copy to clipboard",
                    Execute = () => _ = CopyAsync(txt)
                });
            }
        }
        catch { /* clipboard history unavailable — not fatal */ }

        // Text snippets — type into the app you were just in.
        foreach (var snippet in ToolsSettings.Current.TextSnippets)
        {
            items.Add(new PaletteItem
            {
                Icon = "✍",
                Title = string.IsNullOrWhiteSpace(snippet.Name) ? "(unnamed snippet)" : snippet.Name,
                Subtitle = "Type snippet into the active app",
                Execute = () => SnippetService.TypeIntoTarget(snippet.Content)
            });
        }

        // Recent captures
        try
        {
            // Reads the property once, so a concurrent reassignment cannot switch providers
            // partway through.
            var history = CaptureHistory;
            if (history is not null)
            {
                foreach (var path in history.RecentCaptureFiles(10))
                {
                    // Files that no longer exist are skipped, so fewer than 10 captures may
                    // appear.
                    if (!File.Exists(path)) continue;
                    items.Add(new PaletteItem
                    {
                        Icon = "📸", Title = Path.GetFileName(path), Subtitle = "Open recent capture",
                        Execute = () => ZaldeDor.Panels.UserAppsSource.Open(path)
                    });
                }
            }
        }
        catch { /* history provider unavailable — not fatal */ }

        var palette = new CommandPaletteWindow(items, dynamicResults: true);
        _open = palette;
        // The ReferenceEquals check stops an older palette's late close from clearing the
        // reference to a newer one.
        palette.Closed += (_, _) => { if (ReferenceEquals(_open, palette)) _open = null; };
        palette.ShowAtPointer();
    }

    /// <summary>
    /// Picker for typing a text snippet into the current window — the palette scoped to snippets.
    /// </summary>
    public static void ShowSnippetPicker()
    {
        // The target is captured before any picker or manager window appears.
        SnippetService.CaptureTarget();

        var snippets = ToolsSettings.Current.TextSnippets;
        if (snippets.Count == 0)
        {
            Console.WriteLine("[palette] No text snippets yet — add some in Tools › Text Snippets.");
            // With no snippets, the manager window opens instead of an empty picker.
            new SnippetManagerWindow().Show();
            return;
        }

        // Each subtitle is the first trimmed line of the snippet's content.
        var items = snippets.Select(sn => new PaletteItem
        {
            Icon = "✍",
            Title = string.IsNullOrWhiteSpace(sn.Name) ? "(unnamed snippet)" : sn.Name,
            Subtitle = sn.Content.Split('\n')[0].Trim(),
            Execute = () => SnippetService.TypeIntoTarget(sn.Content)
        }).ToList();

        // This picker is not stored in _open, so Show's single-instance check does not cover it.
        new CommandPaletteWindow(items, dynamicResults: false).ShowAtPointer();
    }

    private static async System.Threading.Tasks.Task CopyAsync(string text)
    {
        // Uses the first window of a classic desktop lifetime; if there is none, null is passed on
        // to ToolUi.CopyAsync.
        var win = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.FirstOrDefault();
        await ToolUi.CopyAsync(win, text);
    }

    // ── Live results for what's being typed ──────────────────────────────────────────────────

    /// <summary>
    /// Results that depend on the current query rather than on a list built in advance — the
    /// arithmetic result, unit conversion, and dev transforms.
    /// </summary>
    internal static List<PaletteItem> Dynamic(string query, string clipboardText)
    {
        var items = new List<PaletteItem>();

        // Calculator — only when there's actually an operator/number shape to evaluate, so a
        // plain app search for "calc" etc. doesn't sprout results.
        bool hasDigit = query.Any(char.IsDigit);
        // A query needs both a digit and an operator-like shape: "12+3" qualifies, "calc" has no
        // digit, and "0x1F" qualifies through its "0x" prefix.
        bool hasOp = query.IndexOfAny(new[] { '+', '-', '*', '/', '%', '&', '|', '^', '~', '<', '>', '(' }) >= 0
                     || query.Contains("0x", StringComparison.OrdinalIgnoreCase)
                     || query.Contains("0b", StringComparison.OrdinalIgnoreCase);
        if (hasDigit && hasOp && ExprEval.TryEval(query, out long v))
        {
            // Shows decimal, hex and binary forms: 10 gives "= 10   0xA   0b1010", and -1 shows 16
            // hex Fs and 64 binary ones because of its two's-complement bits.
            string text = $"= {v}   0x{(ulong)v:X}   0b{Convert.ToString(v, 2)}";
            items.Add(new PaletteItem
            {
                Icon = "🧮", Title = text, Subtitle = "Copy result",
                Execute = () => _ = CopyAsync(v.ToString())
            });
        }

        // Unit conversion (40c in f, 10kg in lb, 2gb in mb)
        if (UnitConvert.TryParse(query, out var conv, out var copyVal))
        {
            items.Add(new PaletteItem
            {
                Icon = "📐", Title = conv, Subtitle = "Copy result",
                Execute = () => _ = CopyAsync(copyVal)
            });
        }

        // Dev transforms
        foreach (var (label, copy) in DevTransforms.Build(query, clipboardText))
        {
            items.Add(new PaletteItem
            {
                Icon = "🔧", Title = label, Subtitle = "Copy result",
                Execute = () => { if (copy.Length > 0) _ = CopyAsync(copy); }
            });
        }

        return items;
    }
}
