/*
 * Defines the fixed set of action ids a saved shortcut can refer to, and pairs each id with a
 * display name and a description in one ordered catalog. The catalog's list order, not the order
 * of the constants, sets what the action dropdown shows. All filters that catalog through
 * ActionDispatcher at the moment it is enumerated, so the result can change between calls.
 * DisplayNameFor goes the other way, from a persisted id back to a label for the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Bindings;

/// <summary>
/// The actions a rebindable shortcut can run.
///
/// A <see cref="GlobalShortcuts"/> binding's <c>Action</c> is one of these ids, stored verbatim in
/// the saved custom shortcuts — so the strings must stay EXACTLY as they are now:
/// existing shortcut configs depend on these ids, not on the display names.
/// </summary>
public static class CymeRexActions
{
    /// <summary>
    /// Every constant's string equals its own field name, and each one appears exactly once in
    /// Catalog. Renaming a field is harmless as long as its string literal stays the same, because
    /// the literal is what is persisted.
    /// </summary>
    public const string VizCymeRex                 = "VizCymeRex";
    public const string HideEverything            = "HideEverything";
    public const string ToggleLockOpen            = "ToggleLockOpen";
    public const string ToggleDormantFloater      = "ToggleDormantFloater";
    public const string ToggleAnchorPanels        = "ToggleAnchorPanels";
    /// <summary>
    /// CaptureRegion, RecordRegion, RecordVideo and CaptureText are separate ids even though all
    /// four begin with the same rectangle drag. A binding therefore chooses the output (PNG, GIF,
    /// video or OCR text) through its id alone.
    /// </summary>
    public const string CaptureRegion             = "CaptureRegion";
    public const string RecordRegion              = "RecordRegion";
    public const string RecordVideo               = "RecordVideo";
    /// <summary>
    /// Its catalog description names a fixed backup file on the Desktop, so changing that file name
    /// also means updating this entry's text.
    /// </summary>
    public const string LoadSettingsBackup        = "LoadSettingsBackup";
    public const string StartupLayout             = "StartupLayout";
    public const string ForceCloseAllWindows      = "ForceCloseAllWindows";
    public const string PullWindowToMouse         = "PullWindowToMouse";
    public const string PushWindowBack            = "PushWindowBack";
    /// <summary>
    /// All treats this id as a special case: it is offered when ActionDispatcher.HasAny is true,
    /// instead of when IsAvailable reports it. The other 28 ids go through IsAvailable.
    /// </summary>
    public const string RepeatLastOperation       = "RepeatLastOperation";
    /// <summary>
    /// Undo and redo are two separate ids, so each one can get its own binding. According to the
    /// catalog text, any new operation empties the redo list.
    /// </summary>
    public const string UndoLastOperation         = "UndoLastOperation";
    public const string RedoLastOperation         = "RedoLastOperation";
    public const string OpenSettings              = "OpenSettings";
    public const string CommandPalette            = "CommandPalette";
    public const string CaptureText               = "CaptureText";
    public const string VoiceToText               = "VoiceToText";
    public const string TextSnippets              = "TextSnippets";
    public const string ScreenRuler               = "ScreenRuler";
    public const string SnapZones                 = "SnapZones";
    public const string CopyHoveredItem           = "CopyHoveredItem";
    /// <summary>
    /// PinPreview is declared between CopyHoveredItem and UndoWindowOverrides, but it is the last
    /// entry in Catalog, so the dropdown lists it last. Moving the constant has no effect on that
    /// order.
    /// </summary>
    public const string PinPreview                = "PinPreview";
    public const string UndoWindowOverrides       = "UndoWindowOverrides";
    public const string RotateDeskspaces          = "RotateDeskspaces";
    /// <summary>
    /// FittsOverlay and FittsInsights are declared after RotateDeskspaces, but in Catalog they come
    /// straight after ScreenRuler and before SnapZones. The dropdown follows the Catalog position.
    /// </summary>
    public const string FittsOverlay              = "FittsOverlay";
    public const string FittsInsights             = "FittsInsights";

    /// <summary>
    /// Id is the persisted key, and DisplayNameFor matches it with string ==, which is an ordinal,
    /// case-sensitive comparison. For example, DisplayNameFor("PinPreview") returns "Pin Preview",
    /// while DisplayNameFor("pinpreview") finds no entry and returns "pinpreview" unchanged. Being
    /// a record, ActionInfo compares by value, so two entries with the same three strings are
    /// equal.
    /// </summary>
    public sealed record ActionInfo(string Id, string DisplayName, string Description);

    /// <summary>The catalog, in the order the Settings window dropdown shows them.</summary>
    public static readonly IReadOnlyList<ActionInfo> Catalog = new List<ActionInfo>
    {
        new(VizCymeRex,            "Open / Close CymeRex",       "Opens CymeRex if it's closed, or closes it if it's already open."),
        new(HideEverything,       "Close Everything Now",      "Instantly closes the Floater and every panel, same as double-tapping Esc."),
        new(ToggleLockOpen,       "Toggle Lock Open",          "Keeps CymeRex visible indefinitely until toggled off again."),
        new(ToggleDormantFloater, "Toggle Dormant Floater",    "Keeps the floater dot visible but hides all panels."),
        new(ToggleAnchorPanels,   "Toggle Anchor Panels",      "Locks/unlocks whether panels can be dragged to a new position."),
        new(CaptureRegion,        "Capture Region",            "Drag a rubber-band rectangle to capture part of the screen as a PNG."),
        new(RecordRegion,         "Record Region (GIF)",       "Drag a rubber-band rectangle to record an animated GIF."),
        new(RecordVideo,          "Record Video",              "Drag a rubber-band rectangle to record a video — MP4 (H.264/HEVC) per the Capture settings, encoded with ffmpeg, with an optional audio track (system audio or microphone, asked-first)."),
        new(LoadSettingsBackup,   "Load Settings Backup",      "Loads CymeRex_Settings_Backup.json from the Desktop, if present."),
        new(StartupLayout,        "Startup Layout",            "Puts every panel back to the size/position it had when CymeRex started."),
        new(ForceCloseAllWindows, "Force Close All Windows",   "Immediately terminates every open window (possible data loss) — asks for confirmation first."),
        new(PullWindowToMouse,    "Pull Window to Mouse",      "Pulls the active window to your mouse cursor and maximizes it on that monitor. Hold Alt while triggering to size it to the configured percentage instead of maximizing. Press again to re-pull to wherever the mouse is now."),
        new(PushWindowBack,       "Push Window Back",          "Pushes the active window — if it's currently pulled — back to its original position, size, and minimized/maximized state."),
        new(RepeatLastOperation,  "Repeat Last Operation",     "Runs whichever of these actions fired most recently — capture another region, re-pull a window, toggle again — without re-entering its own combo."),
        new(UndoLastOperation,    "Undo Last CymeRex Operation","Reverses the most recent CymeRex operation: a deleted/renamed/moved/resized/detached panel, a removed or reordered shortcut, a hidden task icon, a workspace apply, or a Settings-window visit. (Notepad text keeps its own normal Ctrl+Z.)"),
        new(RedoLastOperation,    "Redo Last CymeRex Operation","Does again the operation that Undo Last CymeRex Operation just reversed. Anything new you do in between empties the redo list. (Applying a workspace is redone by undoing its undo.)"),
        new(OpenSettings,         "Open Settings",              "Opens the CymeRex Settings window, or brings it to the front if it's already open (only one Settings window ever exists)."),
        new(CommandPalette,       "Command Palette",            "Opens a type-to-find box at your cursor that matches open windows, User Apps shortcuts, CymeRex actions, workspaces, and recent captures — Enter runs the top match."),
        new(CaptureText,          "Capture Text (OCR)",         "Drag a rubber-band rectangle and the text inside it is copied to the clipboard — local OCR (Tesseract), nothing leaves your machine."),
        new(VoiceToText,          "Voice to Text",              "Starts listening immediately: speak, and your words are typed into a small window and copied to the clipboard as each phrase is recognized. Fully local (no audio recorded, nothing leaves your machine)."),
        new(TextSnippets,         "Text Snippets",              "Opens a picker of your saved text snippets — choose one and it's typed into whatever app you were in. Manage them in Tools › Text Snippets."),
        new(ScreenRuler,          "Screen Ruler",               "A screen overlay with a crosshair, live cursor X/Y and the color under it, and drag-to-measure distances in pixels, metric, or imperial (U cycles units). C copies the color; releasing a drag-measurement copies its length to the clipboard automatically. Esc closes."),
        new(FittsOverlay,         "Fitts's Law Overlay",        "Toggles the waste notice: invisible until you take the long way, then a card appears beside the cursor with what that trip cost and what the same target would have cost in CymeRex."),
        new(FittsInsights,        "Fitts's Law Insights",       "Opens the Insights window: a legend for every symbol in the formula, and graphs of the last 30 days."),
        new(SnapZones,            "Snap Window to Zone",        "Shows snap zones over the monitor under your cursor — click one and the active window jumps to fill it (FancyZones-style). Pick the layout in Tools › Snap Zone Layout."),
        new(CopyHoveredItem,      "Copy Item Under Cursor",     "Hover any CymeRex icon or list row and press this key to copy what it points at — a User Apps shortcut's full path, a file or folder's full path, an open window's program path. Falls back to the item's tooltip text when it isn't a path."),
        new(UndoWindowOverrides,   "Undo Topmost / Opacity",    "Instantly puts every window you changed from the Open Apps Ctrl+Right-Click menu back to normal: Always on Top off, Opacity restored. CymeRex also does this when it exits."),
        new(RotateDeskspaces,     "Rotate Deskspaces Across Monitors", "Per-monitor Deskspaces mode only: shifts every monitor's deskspace one monitor to the right (wrapping around) — icons re-flow into their new monitor and each monitor's wallpaper follows its space. The space that lands on the Floater's monitor becomes the active one."),
        new(PinPreview,           "Pin Preview",                "Pins the preview that's currently showing into its own floating window — same as the preview's right-click → 📌 Pin in Place, but without having to move the mouse to the preview panel. A toast confirms what was pinned. Does nothing (with a hint) if no preview is showing."),
    };

    /// <summary>The catalog, minus anything currently unavailable: each action is kept only when
    /// <c>ActionDispatcher.IsAvailable</c> says so, and <c>RepeatLastOperation</c> only when
    /// <c>ActionDispatcher.HasAny</c> is true. Used to populate the action dropdown.</summary>
    public static IEnumerable<ActionInfo> All => Catalog.Where(a => a.Id == RepeatLastOperation ? ActionDispatcher.HasAny : ActionDispatcher.IsAvailable(a.Id));

    /// <summary>Human-readable name for a persisted <c>Action</c> id, for the "what's currently
    /// bound here" display next to each combo. Falls back to the raw id if somehow unknown.</summary>
    public static string DisplayNameFor(string actionId)
        => Catalog.FirstOrDefault(a => a.Id == actionId)?.DisplayName ?? actionId;
}
