using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using ZaldeDor.Bindings;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// Components that cannot work on this platform are hidden outright rather
    /// than left to fail or crash when touched.
    /// </summary>
    public static class FeatureGate
    {
        /// <summary>What a feature needs from the platform.</summary>
        private static readonly Dictionary<Feature, Capability[]> _needs = new()
        {
            // A feature is on when all of its capabilities are.
            [Feature.FloaterDot]        = new[] { Capability.Transparency, Capability.AlwaysOnTop },
            [Feature.UserAppsPanel]     = Array.Empty<Capability>(),
            [Feature.FilesPanel]        = Array.Empty<Capability>(),
            [Feature.NotepadPanel]      = Array.Empty<Capability>(),
            [Feature.OpenAppsPanel]     = new[] { Capability.WindowList },
            [Feature.LivePreviewPanel]  = new[] { Capability.WindowThumbnails },
            [Feature.Magnifier]         = new[] { Capability.ScreenCapture },
            [Feature.ColourPicker]      = new[] { Capability.ScreenCapture },
            [Feature.ScreenRuler]       = new[] { Capability.ScreenCapture },
            [Feature.ScreenRecorder]    = new[] { Capability.ScreenCapture },
            [Feature.ClipboardHistory]  = new[] { Capability.ClipboardMonitor },
            [Feature.MouseDistance]     = new[] { Capability.GlobalMouseHook },
            [Feature.GlobalHotkeys]     = new[] { Capability.GlobalHotkeys },
            // NEW capabilities, absent from the original.
            [Feature.TrayIcon]          = new[] { Capability.SystemTray },
            [Feature.ExtraMouseButtons] = new[] { Capability.ExtraMouseButtons },
            // Two toolkits away on Linux.
            [Feature.RichTextEditing]   = new[] { Capability.RichTextEditor },
            // Nothing can satisfy this on Linux.
            [Feature.VoiceDictation]    = new[] { Capability.VoiceDictation },
            [Feature.Webcam]            = new[] { Capability.VideoCapture },
            [Feature.HotCorners]        = new[] { Capability.PointerPosition },
            [Feature.PullToMouse]       = new[] { Capability.WindowList, Capability.WindowActivate },
            [Feature.NewItemPrompts]    = new[] { Capability.WindowList },
            [Feature.IdleAnimations]    = new[] { Capability.Transparency, Capability.AlwaysOnTop, Capability.PointerPosition },
            [Feature.GameMode]          = new[] { Capability.WindowList },
            [Feature.SummonSetup]       = new[] { Capability.GlobalHotkeys },
            [Feature.DoNotDisturb]      = Array.Empty<Capability>(),

            // The audience counter and the GPU gauges are not gated on the
            // platform capabilities. They are gated on a counter existing on
            // this machine instead, which is a different question.
            [Feature.AudienceMonitor]   = Array.Empty<Capability>(),
            [Feature.GpuCounters]       = Array.Empty<Capability>(),
            [Feature.GpuMemoryCounters] = Array.Empty<Capability>(),
        };

        /// <summary>
        /// Features that need more than a platform capability: they need a counter
        /// that is actually there to read.
        /// </summary>
        private static readonly Dictionary<Feature, (Func<bool> probe, string why)> _probes = new()
        {
            [Feature.DoNotDisturb] = (() => Behaviour.DoNotDisturb.IsSupported,
                "no Do Not Disturb switch CymeRex can drive on this desktop "
                + "(GNOME, Cinnamon, MATE, Xfce or dunst)"),
            [Feature.AudienceMonitor] = (() => Behaviour.AudienceMonitor.IsSupported,
                "no PulseAudio / PipeWire sound server (pactl, in pulseaudio-utils)"),
            [Feature.GpuCounters] = (() => Behaviour.GpuCounters.IsAvailable,
                "no readable GPU counter (nvidia-smi, amdgpu or Intel RC6 residency)"),
            [Feature.GpuMemoryCounters] = (() => Behaviour.GpuCounters.VramAvailable,
                "no dedicated GPU memory counter (NVIDIA or AMD only)"),
        };

        public static bool IsAvailable(Feature f)
        {
            // A feature missing from the table is never available.
            if (!_needs.TryGetValue(f, out var caps)) return false;
            // An empty requirement list passes here, so features that need no capability depend
            // only on their probe, if they have one.
            if (!caps.All(Capabilities.Has)) return false;
            // The counter probe runs only after the capability check passes. A feature with no
            // entry in _probes is available at this point.
            return !_probes.TryGetValue(f, out var p) || SafeProbe(p.probe);
        }

        private static bool SafeProbe(Func<bool> probe)
        {
            // A probe that throws counts as unavailable, so a broken counter only hides its own
            // feature.
            try { return probe(); } catch { return false; }
        }

        /// <summary>What is missing, for the diagnostics view.</summary>
        public static IEnumerable<Capability> Missing(Feature f) =>
            _needs.TryGetValue(f, out var caps) ? caps.Where(c => !Capabilities.Has(c))
                                                : Array.Empty<Capability>();

        /// <summary>
        /// One line for the feature room, saying why something is unavailable and
        /// on what grounds. "available" when it is available.
        /// </summary>
        public static string WhyUnavailable(Feature f)
        {
            var missing = Missing(f).ToList();
            // Missing capabilities take priority. The probe's reason is shown only when every
            // capability is present and the probe still fails.
            if (missing.Count == 0 && _probes.TryGetValue(f, out var p) && !SafeProbe(p.probe))
                return p.why;
            if (missing.Count == 0) return "available";
            return string.Join("; ", missing.Select(c => $"{c}: {Capabilities.Reason(c)}"));
        }

        public static IEnumerable<Feature> AllFeatures => Enum.GetValues<Feature>();
        public static IEnumerable<Feature> Available => AllFeatures.Where(IsAvailable);
        public static IEnumerable<Feature> Unavailable => AllFeatures.Where(f => !IsAvailable(f));

        /// <summary>Hides a control that this platform cannot support.</summary>
        public static void Gate(Control? control, Feature f)
        {
            // A null control is ignored, so rooms can pass optional controls without checking them
            // first.
            if (control != null) control.IsVisible = IsAvailable(f);
        }

        /// <summary>Applies the gate to a whole room in one call.</summary>
        public static void Gate(IEnumerable<(Control control, Feature f)> items)
        {
            foreach (var (control, f) in items) Gate(control, f);
        }

        /// <summary>
        /// The action-level counterpart to <see cref="IsAvailable"/>: is a
        /// context-menu or Pull To Mouse action offerable here?
        /// </summary>
        public static bool IsActionAvailable(PanelAction a) => a switch
        {
            PanelAction.ActivateWindow  => Capabilities.Has(Capability.WindowActivate),
            PanelAction.CloseWindow     => Capabilities.Has(Capability.WindowClose),
            PanelAction.MinimiseWindow or PanelAction.ToggleMinimise
                                        => Capabilities.Has(Capability.WindowMinimise),
            PanelAction.MaximiseWindow  => Capabilities.Has(Capability.WindowMaximise),
            _                           => true,
        };

        /// <summary>Why an action is greyed out, for the menu's tooltip.</summary>
        public static string ExplainAction(PanelAction a)
        {
            // An empty string means nothing needs explaining. Because of this early return, the
            // mapping below is only reached for the four window actions.
            if (IsActionAvailable(a)) return "";
            var cap = a switch
            {
                PanelAction.ActivateWindow  => Capability.WindowActivate,
                PanelAction.CloseWindow     => Capability.WindowClose,
                PanelAction.MinimiseWindow
                or PanelAction.ToggleMinimise => Capability.WindowMinimise,
                PanelAction.MaximiseWindow  => Capability.WindowMaximise,
                _                           => Capability.WindowList,
            };
            // The message reuses the capability's own probe reason, so the tooltip and the
            // diagnostics view say the same thing.
            return $"{a} is not possible on this desktop - {Capabilities.Reason(cap)}";
        }

        /// <summary>A one-line platform summary for the status area.</summary>
        public static string Summary()
        {
            // Counts features through IsAvailable, so every counter probe runs again each time the
            // summary is built.
            int on = AllFeatures.Count(IsAvailable);
            int total = AllFeatures.Count();
            return $"{Capabilities.Backend}: {on}/{total} features available";
        }
    }
}
