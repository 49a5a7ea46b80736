using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ZaldeDor.Licensing
{
    /// <summary>
    /// Free vs. Full, per feature.
    ///
    /// Free CymeRex is not a demo. It is a complete CymeRex at small scale: a few
    /// panels of each type, a few deskspaces, a few monitor profiles, and some
    /// tools reserved for the full version.
    ///
    /// Free never takes anything away. Dropping back to Free is handled in
    /// <see cref="ComputeParked"/>: it goes through the same quota a new free user
    /// gets, so saving with too many panels of a type un-adds the extras (recoverably).
    ///
    /// The useful panels are limited per TYPE, not overall, by design.
    /// </summary>
    public static class FeatureTier
    {
        /// <summary>How many panels of a free-included type free users may have when
        /// no per-type override applies.</summary>
        private const int DefaultFreeCap = 1;

        /// <summary>Stands in for "no real limit" in the places that need a number,
        /// e.g. telling the Panel Loader it may add this many.</summary>
        public const int UnlimitedCap = int.MaxValue;

        /// <summary>How many distinct panel-access spaces free users get.</summary>
        public const int DeskspacesFreeCap = 3;

        /// <summary>How many distinct monitor setups a saved Deskspace free users may
        /// capture. Same spirit as the Deskspace count.</summary>
        public const int DeskspaceMonitorsFreeCap = 3;

        /// <summary>The panel types that always have a primary panel, which counts
        /// against the free quota when parking extras.</summary>
        private static bool HasPrimary(string type) =>
            type == "Oapps" || type == "User" || type == "Files" || type == "Notepad";

        /// <summary>The free tier is more generous than "one of everything":
        /// three of each of these panel types.</summary>
        private static readonly Dictionary<string, int> FreeCapOverrides =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Oapps"] = 3,
                ["User"] = 3,
                ["Files"] = 3,
                ["Messenger"] = 3,
                ["Notepad"] = 3,
                ["WhoIsOnline"] = 3,
                ["Clipboard"] = 3,
                ["Volume"] = 3,
                ["InputViz"] = 3,
                ["Magnifier"] = 3,
                ["Widgets"] = 3,
                ["Obs"] = 3,
            };

        /// <summary>FORCE-FREE TESTING MARKER. If <c>CymeRex_force_free.txt</c>
        /// exists in the home folder when CymeRex STARTS, this session runs as
        /// free regardless of license/trial state — a knob for testing the
        /// limits without deactivating or reinstalling. Read once per session
        /// (so toggling mid-run does nothing). Remove the file and restart to
        /// be a full user.</summary>
        private static bool ProbeForceFreeMarker()
        {
            // Any failure while probing, such as a permissions error, counts as no marker, so the
            // type initializer never throws and a missing file never forces free.
            try
            {
                // UserProfile can come back empty, so HOME is tried next. If both are empty the
                // marker is treated as absent rather than looked for relative to the working
                // folder.
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrWhiteSpace(home))
                    home = Environment.GetEnvironmentVariable("HOME") ?? "";
                return home.Length > 0 && File.Exists(Path.Combine(home, "CymeRex_force_free.txt"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Read once, in the static initializer, so creating or deleting the marker while running
        /// has no effect until the next start.
        /// </summary>
        private static readonly bool _forceFreeForTesting = ProbeForceFreeMarker();

        /// <summary>True when the free-tier testing marker forced this session to
        /// free.</summary>
        public static bool IsForcedFreeForTesting => _forceFreeForTesting;

        /// <summary>True when the running copy is fully unlocked (licensed or in trial).
        ///
        /// MUST be a non-throwing read: cap checks run on every single panel add,
        /// including while the app is still building its first window.</summary>
        public static bool IsUnlimited
        {
            get
            {
                // The testing marker wins over everything: it simulates a free
                // install (panel caps, hidden menus) without touching the license.
                if (_forceFreeForTesting) return false;
                // Either a license or an active trial unlocks everything. Any exception falls
                // through to true, so a failed read never shows caps or gate dialogs to a paying
                // user.
                try { return ZaldeDor.Licensing.LicenseManager.IsLicensed()
                         || ZaldeDor.Licensing.LicenseManager.IsTrialActive(); }
                catch { return true; } // never lie free after a transient read error
            }
        }

        /// <summary>True when the copy is running as free.</summary>
        public static bool IsFree => !IsUnlimited;

        /// <summary>"full" or "free" for the debug report.</summary>
        public static string TierName => IsUnlimited ? "full" : "free";

        /// <summary>How many panels of <paramref name="type"/> free users may have.
        /// Zero means the panel type is not part of the free version at all.</summary>
        /// <remarks>Derived from the registry: any panel type whose Panel.X feature
        /// is free-included gets its override or DefaultFreeCap, anything else gets 0.
        /// Declaring it in the registry IS the decision.</remarks>
        public static int FreeCapFor(string type)
        {
            // A null or empty type is treated as not part of the free version, so adding it is
            // blocked for free users.
            if (string.IsNullOrEmpty(type)) return 0;
            var f = Find("Panel." + type);
            // Types absent from the registry get 0 here, unlike Includes, which lets unknown ids
            // through.
            if (f == null || !f.FreeIncluded) return 0;
            // Per-type overrides beat the default. Types without an override get
            // DefaultFreeCap.
            return FreeCapOverrides.TryGetValue(type, out var cap) ? cap : DefaultFreeCap;
        }

        /// <summary>How many more panels of the given type may be added.</summary>
        public static int RemainingFor(string type, int existingOfType)
            => IsUnlimited ? UnlimitedCap : Math.Max(0, FreeCapFor(type) - existingOfType);

        /// <summary>
        /// Which panels to suppress when free users save with more than fits:
        /// they go through the same quota a new free user gets, item by item,
        /// with the primary panel of a type counting against that quota.
        /// What's suppressed is NOT deleted, only not added.
        /// </summary>
        public static List<(string Name, string Type)> ComputeParked(
            IEnumerable<(string Name, string Type)> added)
        {
            var parked = new List<(string, string)>();
            // A full copy never parks anything, so the result is an empty list, never null.
            if (IsUnlimited) return parked;
            // Type lookups ignore case here, matching FreeCapOverrides and Find, so "files" and
            // "Files" share one quota.
            var remaining = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, type) in added)
            {
                // The quota for a type is computed only the first time that type is seen; later
                // items of the same type draw down the stored remainder, so input order decides
                // which panels are kept and which are parked.
                if (!remaining.TryGetValue(type, out var left))
                    left = Math.Max(0, FreeCapFor(type) - (HasPrimary(type) ? 1 : 0));
                // Once a type reaches zero it stays at zero, so every later item of that type is
                // parked. Types not free-included start at zero and are parked in full.
                if (left > 0) remaining[type] = left - 1;
                else { remaining[type] = 0; parked.Add((name, type)); }
            }
            return parked;
        }

        /// <summary>"   • 2 User Apps panels" lines for the confirmation dialog.</summary>
        public static string DescribeParked(IEnumerable<(string Name, string Type)> parked)
        {
            var lines = new List<string>();
            // Largest groups are listed first. Grouping ignores case, so the group key is the
            // spelling of the first item seen in that group.
            foreach (var g in parked.GroupBy(p => p.Type, StringComparer.OrdinalIgnoreCase)
                                    .OrderByDescending(g => g.Count()))
                lines.Add(g.Count() == 1
                    ? $"   • 1 {FriendlyTypeName(g.Key)} panel"
                    : $"   • {g.Count()} {FriendlyTypeName(g.Key)} panels");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Names are matched case-sensitively here, unlike the cap lookups; an unmatched type,
        /// including one with different case, is shown as it is.
        /// </summary>
        public static string FriendlyTypeName(string type) => type switch
        {
            "Oapps" => "Open Apps",
            "User" => "User Apps",
            "Files" => "Files",
            "Notepad" => "Notepad",
            "Messenger" => "Chat Channel",
            "WhoIsOnline" => "Who's Online",
            "Obs" => "OBS Control",
            "Clipboard" => "Clipboard History",
            "Volume" => "Volume Mixer",
            "InputViz" => "Input Visualizer",
            "Magnifier" => "Magnifier",
            "Widgets" => "Widgets",
            _ => type,
        };

        /// <summary>A sentence describing what free CymeRex includes, in terms a
        /// non-technical person can follow. Used in the blocked-action wording so
        /// the same description appears everywhere a wall is met.</summary>
        public static string FreeTierSummary
        {
            get
            {
                // Group free-tier panels by their per-type cap, then speak it:
                //   • "as many Files panels as you like" for anything unlimited
                //   • "3 each of Notepad, User Apps and Files" for the shared caps
                // Derived from the registry + FreeCapFor so it cannot drift out
                // of sync with the real limits.
                var byCap = new SortedDictionary<int, List<string>>();
                foreach (var f in Registry)
                {
                    if (!f.FreeIncluded) continue;
                    // Only Panel.* rows become panel counts; the capture and tool rows are covered
                    // by the fixed tail of the sentence.
                    if (!f.Id.StartsWith("Panel.", StringComparison.Ordinal)) continue;
                    var type = f.Id.Substring("Panel.".Length);
                    // Going through FreeCapFor rather than reading FreeCapOverrides keeps the
                    // summary equal to the limits that are actually enforced.
                    var cap = FreeCapFor(type);
                    if (cap <= 0) continue;
                    if (!byCap.TryGetValue(cap, out var names)) byCap[cap] = names = new List<string>();
                    names.Add(FriendlyTypeName(type));
                }
                var sentences = new List<string>();
                // Largest caps first, registry order within a cap.
                foreach (var kv in byCap.Reverse())
                {
                    var list = JoinWithAnd(kv.Value);
                    if (kv.Key == UnlimitedCap)
                        sentences.Add($"as many {list} panels as you like");
                    else
                        sentences.Add(kv.Value.Count == 1
                            ? $"{(kv.Key == 1 ? "one" : kv.Key.ToString())} {list} panel{(kv.Key == 1 ? "" : "s")}"
                            : $"{(kv.Key == 1 ? "one" : kv.Key.ToString())} each of {list}");
                }
                // If no panel type is free the join is empty and the sentence begins "Free CymeRex
                // includes , plus"; the registry currently always has free panels.
                return $"Free CymeRex includes {JoinWithAnd(sentences)}, plus the capture toolkit, the accessibility tools and the Color Picker.";
            }
        }

        /// <summary>
        /// Oxford comma is not used: three items join as "a, b and c".
        /// </summary>
        private static string JoinWithAnd(List<string> items) => items.Count switch
        {
            0 => "",
            1 => items[0],
            2 => items[0] + " and " + items[1],
            _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
        };

        // ── The registry ───────────────────────────────────────────────

        /// <summary>One row per gateable feature. Add a feature here and gate it,
        /// then decide whether it is free.</summary>
        public sealed record FeatureInfo(
            string Id, string Category, string DisplayName, bool FreeIncluded);

        // Panel-type entries carry the Panel.* ids that FreeCapFor reads, so the
        // free tier and FreeTierSummary are derived from this list.
        public static readonly FeatureInfo[] Registry = new[]
        {
            // ── FREE: a complete, real CymeRex at modest scale ──────────────
            new FeatureInfo("Panel.Oapps", "Panels", "Open Apps panel (the floating task switcher)", true),
            new FeatureInfo("Panel.User", "Panels", "User Apps shortcut panels", true),
            new FeatureInfo("Panel.Files", "Panels", "Files panels", true),
            new FeatureInfo("Panel.Notepad", "Panels", "Notepad panel", true),
            new FeatureInfo("Panel.Messenger", "Panels", "Chat Channel (peer-to-peer messaging)", true),
            new FeatureInfo("Panel.WhoIsOnline", "Panels", "Who's Online presence panel", true),
            new FeatureInfo("Panel.Clipboard", "Panels", "Clipboard History panel", true),
            new FeatureInfo("Panel.Volume", "Panels", "Volume Mixer panel", true),
            new FeatureInfo("Panel.InputViz", "Panels", "Input Visualizer panel", true),
            new FeatureInfo("Panel.Magnifier", "Accessibility", "Magnifier panel", true),
            new FeatureInfo("Panel.Obs", "Panels", "OBS Control panel", true),
            new FeatureInfo("Panel.Widgets", "Panels", "Widgets panel", true),
            new FeatureInfo("Capture.Region", "Capture", "Capture Region (screenshot to PNG)", true),
            new FeatureInfo("Capture.Gif", "Capture", "Record Region (animated GIF)", true),
            new FeatureInfo("Capture.Video", "Capture", "Record Video (MP4 with audio)", true),
            new FeatureInfo("Capture.Webcam", "Capture", "Webcam photos and video (with camera settings)", true),
            new FeatureInfo("Capture.Ocr", "Accessibility", "Capture Text (OCR to clipboard)", true),
            new FeatureInfo("Tool.ColorPicker", "Capture", "Color Picker with screen eyedropper", true),

            new FeatureInfo("Tool.CommandPalette", "Tools", "Command Palette (type-to-find)", false),
            new FeatureInfo("Tool.VoiceToText", "Accessibility", "Voice to Text dictation", true),
            new FeatureInfo("Tool.ScreenRuler", "Tools", "Screen Ruler", false),
            new FeatureInfo("Tool.FittsOverlay", "Tools", "Fitts's Law Overlay (live time-to-target readout)", true),
            new FeatureInfo("Tool.FittsInsights", "Tools", "Fitts's Law Insights (legend + workflow graphs)", true),
            new FeatureInfo("Tool.SnapZones", "Tools", "Snap Zones window tiling", false),
            new FeatureInfo("Tool.Calculator", "Tools", "Programmer's Calculator", false),
            new FeatureInfo("Tool.UnitConverter", "Tools", "Unit Converter", false),
            new FeatureInfo("Tool.TextSnippets", "Tools", "Text Snippets", false),
            new FeatureInfo("Tool.FileShelf", "Tools", "File Shelf", false),
            new FeatureInfo("Tool.Grep", "Tools", "Grep (search inside files)", false),
            new FeatureInfo("Tool.AudioSwitcher", "Tools", "Audio Device Switcher", false),
            new FeatureInfo("Tool.MixSaviour", "Tools", "MixSaviour mixer profiles", false),
            new FeatureInfo("Tool.PortPeek", "Tools", "Port / Process Peek", false),
            new FeatureInfo("Tool.WhoIs", "Tools", "WhoIs Lookup", false),
            new FeatureInfo("Layout.Workspaces", "Layouts", "Workspaces", false),
            new FeatureInfo("Layout.PanelLayouts", "Layouts", "Panel Layouts", false),
            new FeatureInfo("Layout.Snapshots", "Layouts", "Window Snapshots", false),
            new FeatureInfo("Layout.Deskspaces", "Layouts", "Deskspaces (multiple desktop icon sets)", true),
            new FeatureInfo("Layout.DeskspaceMonitors", "Layouts", "Per-monitor Deskspaces (a different space on each monitor) — monitors", true),
            new FeatureInfo("Layout.WindowLayout", "Layouts", "Window Layout (tile / cascade)", false),
            new FeatureInfo("Layout.QuickSave", "Layouts", "Quick Panels / Quick Apps save and load", true),
            new FeatureInfo("Layout.PanelLoader", "Layouts", "Panel Loader (bulk-fill a panel)", true),
            new FeatureInfo("Tool.VNote", "Layouts", "VNote visual sticky notes", true),
            new FeatureInfo("Tool.DetachExplorer", "Layouts", "Detach an anchored file manager window", true),
        };

        /// <summary>
        /// Linear search over the registry; it is small, and this runs on every panel add and gate
        /// check. Matching ignores case.
        /// </summary>
        private static FeatureInfo? Find(string id) =>
            Array.Find(Registry, f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>True when the feature is available right now. Check this before
        /// doing the work, not after. Unknown ids are treated as available.</summary>
        public static bool Includes(string id)
        {
            if (IsUnlimited) return true;
            var f = Find(id);
            // Unknown ids are allowed, so a feature that is gated but never added to the registry
            // stays usable in free.
            return f == null || f.FreeIncluded;
        }

        /// <summary>
        /// Returns true when the feature is available. When it is not, shows the one
        /// gate dialog and returns false.
        /// </summary>
        /// <remarks>
        /// The dialog is shown without waiting for it to close.
        /// </remarks>
        public static bool Require(string id)
        {
            // A full copy returns here before any dialog work, so Require costs one license read
            // when unlocked.
            if (Includes(id)) return true;
            var info = Find(id);
            var name = info?.DisplayName ?? "This feature";
            // The task is discarded on purpose so the caller gets its answer at once; the caller
            // must not assume the user has seen or closed the dialog when this returns.
            _ = ZaldeDor.Net.NetworkDialogs.MessageAsync("CymeRex - Free Version",
                $"{name} comes with the full version of CymeRex.\n\n" +
                FreeTierSummary +
                "\n\nNothing you have already made is affected.");
            return false;
        }

        /// <summary>A ready-made reason when adding would exceed the free cap, or
        /// null when the add is allowed. Caps are per panel TYPE.</summary>
        public static string? BlockReasonForAdding(string type, int existingOfType)
        {
            if (IsUnlimited) return null;
            var cap = FreeCapFor(type);
            var typeName = FriendlyTypeName(type);
            if (cap == 0)
                return $"{typeName} panels are part of the full version.\n\n" + FreeTierSummary;
            // With a cap of 3 and 3 already present, RemainingFor gives 0 and the add is blocked;
            // with 2 present it gives 1 and the add goes through.
            if (RemainingFor(type, existingOfType) <= 0)
                return $"Free CymeRex includes {cap} {typeName} panel{(cap == 1 ? "" : "s")}, " +
                       $"and you are using {cap} already.\n\nThe full version removes the limit.";
            return null;
        }
    }
}
