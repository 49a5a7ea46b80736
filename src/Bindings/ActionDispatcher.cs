/*
 * Maps string action ids to runners with optional availability checks, so bound shortcuts can be
 * run by id. The default set is registered lazily on the first query or run, and Register raises
 * Changed after each entry. Run moves itself onto the Avalonia UI thread, turns
 * "RepeatLastOperation" into the last id run, checks availability, logs, then runs the action and
 * logs any exception. The runner table is locked on every access; the last-id and defaults fields
 * are not.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using ZaldeDor.Layouts;
using ZaldeDor.Licensing;
using ZaldeDor.Platform;
using ZaldeDor.Tools;

namespace ZaldeDor.Bindings
{
    public static class ActionDispatcher
    {
        /// <summary>
        /// Keyed by action id; registering an id again replaces its runner and check, and a null
        /// check means always available.
        /// </summary>
        private static readonly Dictionary<string, (Action Run, Func<bool>? Available)> _runners = new();

        /// <summary>
        /// Set by Run for every id except RepeatLastOperation, so repeating never records itself;
        /// it is recorded even when the id proves unregistered or unavailable.
        /// </summary>
        private static string? _lastBoundActionId;
        /// <summary>
        /// Set before registering, so a Changed handler that calls IsAvailable or Run during
        /// default registration returns early instead of registering again.
        /// </summary>
        private static bool _defaults;
        public static event Action? Changed;
        public static void Register(string id, Action run, Func<bool>? available = null)
        {
            lock (_runners) _runners[id] = (run, available);
            // Raised outside the lock, once per call, including once per default entry.
            Changed?.Invoke();
        }

        public static bool IsAvailable(string id)
        {
            EnsureDefaults();
            (Action Run, Func<bool>? Available) entry;
            lock (_runners)
                if (!_runners.TryGetValue(id, out entry!)) return false;
            return Passes(entry.Available);
        }

        private static bool Passes(Func<bool>? check)
        {
            // A check that throws counts as unavailable instead of propagating.
            try { return check?.Invoke() ?? true; }
            catch { return false; }
        }

        internal static bool HasAny
        {
            // Defaults are registered first, so this is true from then on.
            get { EnsureDefaults(); lock (_runners) return _runners.Count > 0; }
        }

        public static void Run(string actionId)
        {
            // Calls from other threads are re-posted and return at once; the caller never sees the
            // outcome.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => Run(actionId));
                return;
            }
            EnsureDefaults();
            // Example: Run("UndoLastOperation") then Run("RepeatLastOperation") undoes again and
            // keeps UndoLastOperation as the last id; with nothing run yet, repeat does nothing.
            if (actionId == "RepeatLastOperation")
            {
                if (_lastBoundActionId == null) return;
                actionId = _lastBoundActionId;
            }
            else _lastBoundActionId = actionId;
            (Action Run, Func<bool>? Available) entry;
            lock (_runners)
            {
                // The entry is copied out so the check and runner execute without holding the
                // lock.
                if (!_runners.TryGetValue(actionId, out entry!))
                {
                    Console.WriteLine($"[actions] '{actionId}' has no runner on this build");
                    return;
                }
            }
            if (!Passes(entry.Available))
            {
                Console.WriteLine($"[actions] '{actionId}' is not available on this desktop");
                return;
            }
            Console.WriteLine($"[actions] {CymeRexActions.DisplayNameFor(actionId)}");
            // Tasks the async runners start are discarded, so their later failures are not caught
            // here.
            try { entry.Run(); }
            catch (Exception ex) { Console.WriteLine($"[actions] '{actionId}' failed: {ex.GetType().Name}: {ex.Message}"); }
        }
        private static void EnsureDefaults()
        {
            if (_defaults) return;
            _defaults = true;

            Register("UndoLastOperation", UndoService.UndoLastOperation);
            Register("RedoLastOperation", UndoService.RedoLastOperation);
            // No availability check, so IsAvailable reports true; FeatureTier.Require decides
            // inside the runner whether anything opens.
            Register("CommandPalette", () =>
            {
                if (FeatureTier.Require("Tool.CommandPalette")) CommandPalette.Show();
            });
            Register("TextSnippets", () =>
            {
                if (FeatureTier.Require("Tool.TextSnippets")) CommandPalette.ShowSnippetPicker();
            });
            Register("ScreenRuler", () =>
            {
                ToolsMenu.Open("Tool.ScreenRuler");
            }, () => FeatureGate.IsAvailable(Feature.ScreenRuler));
            // SnapZones and both window actions are gated on Feature.OpenAppsPanel.
            Register("SnapZones", () => ToolsMenu.Open("Tool.SnapZones"),
                () => FeatureGate.IsAvailable(Feature.OpenAppsPanel));
            Register("PullWindowToMouse", Behaviour.PullToMouse.PullActiveWindowToMouse,
                () => FeatureGate.IsAvailable(Feature.OpenAppsPanel));
            Register("PushWindowBack", Behaviour.PullToMouse.PushActiveWindowBack,
                () => FeatureGate.IsAvailable(Feature.OpenAppsPanel));
            Register("RotateDeskspaces", () =>
            {
                _ = Deskspaces.RotateDeskspacesAsync(1);
            }, () => Deskspaces.DesktopPath != null && DeskspaceDesktop.IconPlacementAvailable);
            // The capture actions run on the surface's CaptureService, gated like the Capture menu;
            // a recording shortcut pressed while a recording runs stops it.
            Register("CaptureRegion", () => _ = Capture.CaptureService.Current?.CaptureRegionToFileAsync(),
                () => FeatureGate.IsAvailable(Feature.ScreenRecorder));
            // With no current CaptureService the action does nothing, though its check may still
            // report available.
            Register("RecordRegion", () =>
            {
                if (Capture.CaptureService.Current is { } c) _ = c.IsRecording ? c.StopActiveRecordingAsync() : c.StartScreenRecordingAsync();
            }, () => FeatureGate.IsAvailable(Feature.ScreenRecorder));
            Register("RecordVideo", () =>
            {
                if (Capture.CaptureService.Current is { } c) _ = c.IsRecording ? c.StopActiveRecordingAsync() : c.StartVideoRecordingAsync();
            }, () => FeatureGate.IsAvailable(Feature.ScreenRecorder));
            Register("CaptureText", () => _ = Capture.CaptureService.Current?.CaptureTextToClipboardAsync(),
                () => FeatureGate.IsAvailable(Feature.ScreenRecorder));
        }
    }
}
