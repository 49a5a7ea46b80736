using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Layouts;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels
{
    /// <summary>One bindable input gesture.</summary>
    public sealed class InputVizBinding
    {
        public InputVizGestureType Type { get; init; }

        /// <summary>VK code (KeyboardCombo / MouseButton) or wheel index (MouseWheel).</summary>
        public int PrimaryKey { get; init; }

        /// <summary>±1 for MouseWheel bindings.</summary>
        public int WheelDirection { get; init; }

        public List<int> ChordSequence { get; init; } = new List<int>();

        /// <summary>Display name for the captured key (e.g. "F3").</summary>
        public string KeyName { get; init; } = "";

        /// <summary>
        /// The keysym is turned into a VK code here; KeyName is kept only for display.
        /// </summary>
        public static InputVizBinding FromKeySym(long keysym, string keyName = "")
            => new() { Type = InputVizGestureType.KeyboardCombo,
                       PrimaryKey = InputVisualizerContent.KeySymToVk(keysym), KeyName = keyName };

        /// <summary>
        /// X button numbers map to Windows VK codes; 4/5 are vertical wheel (index 0, up = +1), 6/7
        /// horizontal (index 1, left = -1). Any other button gives null.
        /// </summary>
        public static InputVizBinding? FromXButton(int button) => button switch
        {
            1 => new() { Type = InputVizGestureType.MouseButton, PrimaryKey = 0x01 },  // left
            2 => new() { Type = InputVizGestureType.MouseButton, PrimaryKey = 0x04 },  // middle
            3 => new() { Type = InputVizGestureType.MouseButton, PrimaryKey = 0x02 },  // right
            8 => new() { Type = InputVizGestureType.MouseButton, PrimaryKey = 0x05 },  // X1
            9 => new() { Type = InputVizGestureType.MouseButton, PrimaryKey = 0x06 },  // X2
            4 => new() { Type = InputVizGestureType.MouseWheel, PrimaryKey = 0, WheelDirection = 1 },
            5 => new() { Type = InputVizGestureType.MouseWheel, PrimaryKey = 0, WheelDirection = -1 },
            6 => new() { Type = InputVizGestureType.MouseWheel, PrimaryKey = 1, WheelDirection = -1 },
            7 => new() { Type = InputVizGestureType.MouseWheel, PrimaryKey = 1, WheelDirection = 1 },
            _ => null
        };
    }

    /// <summary>
    /// Global <b>Alt+Shift+R</b>: toggles the remap that shows a forward press as <b>Tilt ▶</b>
    /// in the visualizer. Presses are read from the X11 raw key stream; the first press turns
    /// the remap on, the next turns it off. A toast announces the new state.
    /// </summary>
    public static class InputVisualizerHotkeys
    {
        static int _started;

        const long ShiftL = 0xFFE1, ShiftR = 0xFFE2;
        const long CtrlL  = 0xFFE3, CtrlR  = 0xFFE4;
        const long MetaL  = 0xFFE7, MetaR  = 0xFFE8;
        const long AltL   = 0xFFE9, AltR   = 0xFFEA;
        const long SuperL = 0xFFEB, SuperR = 0xFFEC;
        const long KeyR   = 0x0072;

        static readonly object _gate = new();
        static readonly HashSet<long> _heldMods = new();
        // The R key must be released before the chord can fire again, so key-repeat
        // doesn't toggle the remap over and over.
        static bool _remapChordArmed = true;

        /// <summary>When this returns true, the chord does not toggle the remap.</summary>
        public static Func<bool>? SuppressWhen { get; set; }

        public static void Start()
        {
            // Start runs its body at most once per process; later calls return here even if the
            // first call bailed out on the feature gate.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            if (!FeatureGate.IsAvailable(Feature.GlobalHotkeys))
            {
                Console.WriteLine("[inputviz] Alt+Shift+R not available: "
                    + FeatureGate.WhyUnavailable(Feature.GlobalHotkeys));
                return;
            }
            X11RawKeys.RawInput += OnRawInput;
            // The observer is set up after a fixed 3 second delay on a pool thread; presses before
            // it exists never reach OnRawInput.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                X11RawKeys.EnsureObserver();
            });
        }

        /// <summary>
        /// Two ranges cover Shift/Ctrl (0xFFE1..0xFFE4) and Meta/Alt/Super (0xFFE7..0xFFEC); Caps
        /// and Shift Lock (0xFFE5, 0xFFE6) are not modifiers here.
        /// </summary>
        static bool IsModifier(long sym) => sym is >= ShiftL and <= CtrlR
                                             or >= MetaL and <= SuperR;

        static void OnRawInput(RawInputEvent e)
        {
            if (e.Kind is not (RawInputKind.KeyDown or RawInputKind.KeyUp)) return;
            bool down = e.Kind == RawInputKind.KeyDown;
            bool fire = false;
            lock (_gate)
            {
                if (IsModifier(e.KeySym))
                {
                    // A release of a modifier never seen pressed just removes nothing; the set
                    // only holds keysyms whose latest event was a press.
                    if (down) _heldMods.Add(e.KeySym); else _heldMods.Remove(e.KeySym);
                    return;
                }
                if (e.KeySym != KeyR) return;
                if (!down)
                {
                    _remapChordArmed = true; // release re-arms
                    return;
                }
                // Meta counts as Alt, so Meta+Shift+R also fires the chord.
                bool alt = _heldMods.Contains(AltL) || _heldMods.Contains(AltR)
                        || _heldMods.Contains(MetaL) || _heldMods.Contains(MetaR);
                bool shift = _heldMods.Contains(ShiftL) || _heldMods.Contains(ShiftR);
                bool ctrl = _heldMods.Contains(CtrlL) || _heldMods.Contains(CtrlR);
                bool sup = _heldMods.Contains(SuperL) || _heldMods.Contains(SuperR);
                // Exact chord: Alt+Shift only — Ctrl/Super must NOT be held.
                if (!(alt && shift) || ctrl || sup) return;
                // Disarmed until the R release, so key-repeat KeyDowns while the chord is held
                // fire only once.
                if (_remapChordArmed)
                {
                    _remapChordArmed = false;
                    fire = true;
                }
            }
            // The toggle and the SuppressWhen callback run outside the lock, on whatever thread
            // delivered the raw event.
            if (!fire) return;
            // A throwing suppress callback is treated as "don't suppress".
            try { if (SuppressWhen?.Invoke() == true) return; } catch { }
            ToggleForwardTiltRemap();
        }

        /// <summary>Toggle the forward→Tilt remap and announce it.</summary>
        public static void ToggleForwardTiltRemap()
        {
            // Read-then-write with no lock; two concurrent callers could both flip from the same
            // value.
            InputVisualizerContent.RemapForwardToTilt = !InputVisualizerContent.RemapForwardToTilt;
            // Captured before posting so the toast reports the state this call set.
            bool on = InputVisualizerContent.RemapForwardToTilt;
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    LayoutToast.Show("Input Visualizer",
                        on ? "Forward press now shows as Tilt ▶ (Alt+Shift+R to turn off)"
                           : "Forward press shows normally again",
                        3000);
                }
                catch { /* toast is UX garnish */ }
            });
        }

        /// <summary>Flips the input visualizer setting, saves it and notifies listeners.</summary>
        public static void ToggleVisualizer()
            => Dispatcher.UIThread.Post(() =>
            {
                var s = AppSettings.Current;
                s.EnableInputVisualizer = !s.EnableInputVisualizer;
                // A failed save is only logged; the in-memory flag stays flipped and listeners are
                // still notified.
                var r = s.Save();
                if (!r.Ok)
                    Console.WriteLine($"[inputviz] could not save settings: {r.Message}");
                AppSettings.NotifyChanged(nameof(AppSettings.EnableInputVisualizer));
            });
    }
}
