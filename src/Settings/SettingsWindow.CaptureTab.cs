#pragma warning disable CS0219
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Collections.Generic;
namespace ZaldeDor.Settings {
    public partial class SettingsWindow : Window {
        /// <summary>
        /// Builds the Capture tab from top to bottom. Each section comes from Sec, is passed
        /// through Gate with a platform feature, and gets Row calls that each pair a label, an
        /// optional tip and an editor. Editors are bound by property name to C, S or the tools
        /// settings T. Every Row call passes 160 as its last argument, so the label columns line up
        /// across sections.
        /// </summary>
        private void BuildCaptureTab()
        {
            var p = Tab("Capture", "#E64A19");

            // ---- Screenshots ----
            var sh = Gate(Sec(p, "Screenshots", "#43A047", 4), Platform.Feature.ScreenRecorder);
            // The getter shows C.ImageFolder(). The setter stores an empty string when the picked
            // path equals DefaultCaptureImageFolder(), so choosing the default folder saves ""
            // rather than a fixed path. For example, picking exactly the default folder writes "",
            // and any other folder writes its full path.
            Row(sh, "Save Images To:", null, PathPick(() => C.ImageFolder(), v => C.CaptureImageOutputDirectory = v == ZaldeDor.Capture.CaptureSettings.DefaultCaptureImageFolder() ? "" : v, C, new[] { "CaptureImageOutputDirectory" }, "Choose where screenshots are saved", true, true), 160);
            Row(sh, "Open Folder After:", null, Chk(C, "CaptureImageOpenFolder"), 160);
            Row(sh, "Open Image After:", null, Chk(C, "CaptureImageOpenFile"), 160);
            Row(sh, "Open in Editor After:", "After each capture saves, open it in the image editor below (the first image editor found if none is set). Also toggleable from the Capture Region menu.", Chk(C, "CaptureOpenInEditor"), 160);
            // Unlike the folder pickers, this setter writes the picked path unchanged, so an empty
            // value stays empty. The tooltip treats empty as "use the first image editor found".
            Row(sh, "  ↳ Image Editor:", "Editor used by 'Open in Editor After'. Leave empty to use the first image editor found.", PathPick(() => C.CaptureEditorPath, v => C.CaptureEditorPath = v, C, new[] { "CaptureEditorPath" }, "Choose an image editor"), 160);

            // ---- Recordings ----
            var rc = Gate(Sec(p, "Recordings", "#43A047", 10), Platform.Feature.ScreenRecorder);
            // Uses the same default-folder rule as the screenshot picker, but compares against
            // DefaultCaptureVideoFolder(). Picking that folder stores "" in
            // CaptureVideoOutputDirectory.
            Row(rc, "Save Videos To:", null, PathPick(() => C.VideoFolder(), v => C.CaptureVideoOutputDirectory = v == ZaldeDor.Capture.CaptureSettings.DefaultCaptureVideoFolder() ? "" : v, C, new[] { "CaptureVideoOutputDirectory" }, "Choose where recordings are saved", true, true), 160);
            Row(rc, "Open Folder After:", null, Chk(C, "CaptureVideoOpenFolder"), 160);
            Row(rc, "Open Video After:", null, Chk(C, "CaptureVideoOpenFile"), 160);
            // Each combo item pairs a display label with a value boxed to object, so mixed labels
            // and values fit one tuple array. The stored int is the frame rate itself: "30 fps
            // (default)" stores 30.
            Row(rc, "MP4 Frame Rate:", new TT("MP4 Frame Rate", "Frames per second for Record Video (MP4) only — the GIF recorder keeps its own low rate. Higher is smoother but works the machine harder; 30 is a good default for screen recording.", null), Cmb(C, "CaptureVideoFps", new[] { ("10 fps", (object)10), ("15 fps", (object)15), ("24 fps", (object)24), ("30 fps (default)", (object)30), ("60 fps", (object)60) }, null, 140), 160);
            // The value 0 selects Auto, and every other value is a percentage, so 0 never means a
            // zero-size output. For example, "200%" stores 200 and "50%" stores 50.
            Row(rc, "MP4 Scale:", new TT("MP4 Scale", "Output size of Record Video (MP4). Auto upscales small regions (whole-number factors, up to 4×) so a tiny clip doesn't play back postage-stamp sized; regions that are already big stay 1:1. Fixed percentages always apply exactly — under 100% shrinks (smaller files), over 100% upscales. Scaling now uses crisp nearest-neighbor pixel duplication, not blurry smoothing.", null), Cmb(C, "CaptureVideoScalePercent", new[] { ("Auto — upscale small clips", (object)0), ("50%", (object)50), ("75%", (object)75), ("100% (1:1 pixels)", (object)100), ("125%", (object)125), ("150%", (object)150), ("200%", (object)200), ("300%", (object)300), ("400%", (object)400) }, null, 200), 160);
            // The tier is stored as an int from 0 to 3: 0 Standard CBR, 1 High CBR, 2 Balanced
            // VBR, 3 Maximum VBR. Only the explicit pairs tie a label to its value, not the
            // position in the list.
            Row(rc, "MP4 Quality:", new TT("MP4 Quality", "Standard/High are constant-bitrate (CBR) — High doubles the target bitrate so uploads survive the re-encode sites like YouTube and Discord apply, still looking crisp. The two Quality VBR options instead ask the encoder to target a quality level directly, which tends to hold up better for screen content (sharp text/UI edges) than a flat bitrate cap at a similar file size — Maximum asks for the best the encoder can give, at the cost of a larger, more variable file size. All four are normal H.264/HEVC MP4s; VBR falls back to the High CBR behavior if the installed encoder doesn't support quality mode.", null), Cmb(C, "CaptureVideoQualityTier", new[] { ("Standard (CBR)", (object)0), ("High — 2× bitrate (CBR)", (object)1), ("Quality VBR — Balanced", (object)2), ("Quality VBR — Maximum", (object)3) }, null, 240), 160);
            // The format is stored as an int: 0 for H.264 and 1 for HEVC.
            Row(rc, "Video Format:", new TT("Video Format", "Container and codec for Record Video. MP4/H.264 plays everywhere and is the safe default. MP4/HEVC (H.265) makes noticeably smaller files but needs an HEVC encoder on this system (you'll get a clear error at record start if not).", null), Cmb(C, "CaptureVideoFormat", new[] { ("MP4 — H.264 (plays everywhere)", (object)0), ("MP4 — HEVC / H.265 (smaller files)", (object)1) }, null, 260), 160);
            // Audio track settings for Record Video. The input-device combo only shows when Voice
            // to Text is unavailable, because otherwise the dictation section just below it
            // already has this box.
            Row(rc, "Record Audio:", new TT("Record Audio", "Audio track for Record Video. System audio records what your PC is playing (music, game sound, a video call); Microphone records your voice for narration. The first recording with each source asks for your permission once — CymeRex saves the audio only inside the video file on your PC and never transmits it.", null), Cmb(C, "CaptureVideoAudioSource", new[] { ("None — silent video", (object)0), ("System audio — what you hear (default)", (object)1), ("Microphone", (object)2), ("System audio + microphone (game and your voice)", (object)3) }, null, 260), 160);
            // This row appears only when VoiceDictation is unavailable. It binds
            // VoiceToTextInputDeviceId, the same property the Voice to Text section binds, so one
            // setting has exactly one visible editor. Here DeviceCombo is called with the default
            // list = true, so it still tries to enumerate devices.
            if (!Platform.FeatureGate.IsAvailable(Platform.Feature.VoiceDictation))
                Row(rc, "Input Device:", new TT("Input Device (Microphone)", "Which microphone Record Video uses when its audio source is Microphone (it is also the one Voice to Text listens to). The list shows every active input device right now; if the one you picked disappears later, CymeRex falls back to the system default. Also choosable from the Record Video region picker.", null), DeviceCombo(false, nameof(S.VoiceToTextInputDeviceId), 260), 160);
            // Audience monitor: a live echo of the PC's audio out of a second output device while
            // it keeps playing in the headset.
            Gate(Row(rc, "Audience monitor:", new TT("Audience monitor", "Echoes the PC's game and app audio to a second output device - the speakers in the room - while you keep hearing it in the headset. For people watching over your shoulder. Runs whether or not you are recording; about a tenth of a second behind. It carries everything you hear, CymeRex's own sounds included.", null), AudienceMonitor(), 160), Platform.Feature.AudienceMonitor);
            // The rate is stored in hertz, 44100 or 48000, not as the kHz shown in the label.
            Row(rc, "Audio Sample Rate:", new TT("Audio Sample Rate", "Sample rate of the recording's audio track. 48 kHz is the video-production standard and the safe default; 44.1 kHz is the CD/music standard. Your audio device's own rate is converted automatically.", null), Cmb(C, "CaptureVideoAudioSampleRate", new[] { ("44.1 kHz", (object)44100), ("48 kHz (default)", (object)48000) }, null, 200), 160);
            // The bitrate is stored in kbps as shown, so "128 kbps (default)" stores 128.
            Row(rc, "Audio Bitrate:", new TT("Audio Bitrate", "Quality of the recording's audio track. 128 kbps is transparent for voice and fine for most music; 192 kbps is worth it if the audio is the point of the recording. Higher bitrates make slightly larger files — tiny next to the video itself.", null), Cmb(C, "CaptureVideoAudioBitrateKbps", new[] { ("96 kbps", (object)96), ("128 kbps (default)", (object)128), ("160 kbps", (object)160), ("192 kbps", (object)192) }, null, 200), 160);
            Row(rc, "Open in Video Editor:", "After each video recording saves, open it in the video editor below.", Chk(C, "CaptureVideoOpenInEditor"), 160);
            // The path is written exactly as picked. This editor is used only when the check above
            // it is on.
            Row(rc, "Video Editor:", "Your favorite video editor's program file.", PathPick(() => C.CaptureVideoEditorPath, v => C.CaptureVideoEditorPath = v, C, new[] { "CaptureVideoEditorPath" }, "Choose a video editor"), 160);

            // ---- Voice to Text (Speech to Text) ----
            var vt = Gate(Sec(p, "Voice to Text — Speech to Text (right-click Floater › 🛠 Tools › Voice to Text)", "#8E24AA", 10), Platform.Feature.VoiceDictation);
            // The combo works with "cymerex" and "windows" keys while the setting itself is a bool.
            // Only the "windows" key sets it true, and Inv normalises the selected value before
            // the comparison.
            Row(vt, "Speech Engine:", new TT("Speech Engine", "CymeRex (default): a fully local and private recognizer — nothing ever leaves your PC, works with no internet, but accuracy is modest. The online engine works much better, but your speech is processed in someone else's cloud and it needs an internet connection. CymeRex itself never records or transmits anything with either engine.", null), CmbF(() => S.VoiceToTextUseWindowsDictation ? "windows" : "cymerex", v => S.VoiceToTextUseWindowsDictation = Inv(v) == "windows",
                S, new[] { nameof(S.VoiceToTextUseWindowsDictation) }, new[] { ("CymeRex — private, works offline (default)", (object)"cymerex"), ("Windows Voice Typing — much more accurate, needs internet", (object)"windows") }, null, 330), 160);
            // Device listing is requested only when VoiceDictation is available, which matches the
            // Gate on this section. When listing is off, the combo holds just the "System default"
            // entry.
            Row(vt, "Input Device:", new TT("Input Device (Microphone)", "Which microphone Voice to Text (speech to text) listens to — and which one Record Video uses when its audio source is Microphone. The list shows every active input device right now; if the one you picked disappears later, CymeRex falls back to the system default. Tip: some software installs silent 'virtual' microphones and makes one the system default — if dictation hears nothing, pick your real mic here.", null), DeviceCombo(false, nameof(S.VoiceToTextInputDeviceId), 260, Platform.FeatureGate.IsAvailable(Platform.Feature.VoiceDictation)), 160);
            // The value 0 means Off. Any other value is a number of seconds of silence, for
            // example 10 for "10 seconds".
            Row(vt, "Auto-Stop on Silence:", new TT("Auto-Stop on Silence", "Finish the dictation automatically after this many seconds without hearing you — great for short, repeated dictations: click, speak, and it copies and closes by itself. Off (the default) listens until you close the window, which is safer if you pause to think mid-sentence. Combines with the time limit and stop phrase — whichever fires first wins.", null), Cmb(S, "VoiceToTextSilenceStopSeconds", new[] { ("Off — stop manually (default)", (object)0), ("3 seconds", (object)3), ("5 seconds", (object)5), ("10 seconds", (object)10), ("15 seconds", (object)15), ("30 seconds", (object)30) }, null, 200), 160);
            // The limit is stored in seconds, so "1 minute" stores 60 and "5 minutes" stores 300.
            // The value 0 means no limit.
            Row(vt, "Max Dictation Time:", new TT("Max Dictation Time", "Hard time limit counted from the moment the window opens — for when you know how long you need. When it's up, the dictation copies and closes exactly like Copy & Close. Off (the default) = no limit.", null), Cmb(S, "VoiceToTextMaxSeconds", new[] { ("Off — no limit (default)", (object)0), ("15 seconds", (object)15), ("30 seconds", (object)30), ("1 minute", (object)60), ("2 minutes", (object)120), ("5 minutes", (object)300) }, null, 200), 160);
            // The phrase is kept as free text. According to the tooltip, an empty string turns the
            // stop phrase off.
            Row(vt, "Stop Phrase:", new TT("Stop Phrase", "Say these words to finish the dictation hands-free — e.g. \"stop listening\". Case doesn't matter, it works spoken alone or at the end of your last sentence, and the phrase itself is stripped out so it never appears in your text. Leave empty to turn this off (the default). Tip: pick words you wouldn't naturally dictate.", null), Str(S, "VoiceToTextStopPhrase", null, 200, false), 160);

            // ---- Clipboard History ----
            var nf = new StackPanel(); p.Children.Add(nf);
            WindowsOnly(Row(nf, "Win Clipboard History:", new TT("Windows Clipboard History (Win+V)", "Turns on Windows' extended clipboard history. This is a WINDOWS setting, not CymeRex's.", null), new CheckBox(), 160));

            // A horizontal panel keeps the number box and its unit caption on one line. The whole
            // panel is then handed to Row as a single editor.
            var chSizer = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The box is bound to ClipboardHistoryMax with bounds 10 and 1000. The "0" format
            // string shows whole numbers only.
            chSizer.Children.Add(Num(S, nameof(S.ClipboardHistoryMax), 10, 1000, "10 to 1000; default 100", 60, false, "0", 1));
            chSizer.Children.Add(new TextBlock { Text = "entries (10–1000)", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 });
            // Gate wraps this single row rather than a section. That lets the clipboard-size row
            // depend on ClipboardHistory while the row above it in the same panel goes through
            // WindowsOnly.
            Gate(Row(nf, "Clipboard Panel Keeps:", new TT("Clipboard History Panel — entries kept", "How many copies (text and images) CymeRex's own Clipboard History panel remembers. The oldest unpinned entry falls off when the list is full; pinned entries never count and never fall off. Saved as you go and reloaded at startup. Images are PNG files in CymeRex's settings folder (~/.config/cymerex), so a high number with many image copies uses disk space.", null), chSizer, 160), Platform.Feature.ClipboardHistory);

            // ---- Screen Ruler ----
            // The ruler's look and units live in tools.json, where the ruler reads them.
            var T = Tools.ToolsSettings.Current;
            // This section binds to T instead of C or S, so its rows read and write the tools
            // settings object.
            var ru = Gate(Sec(p, "Screen Ruler (Tools › Screen Ruler)", "#43A047", 10), Platform.Feature.ScreenRuler);
            Row(ru, "Show Tick Marks:", null, Chk(T, "RulerShowGraduations"), 160);
            Row(ru, "Show Tick Numbers:", null, Chk(T, "RulerShowTickLabels"), 160);
            // The tick spacing is stored as an int in pixels, from 10 to 100.
            Row(ru, "Tick Spacing (px):", null, Cmb(T, "RulerTickSpacing", new[] { ("10", (object)10), ("25", (object)25), ("50", (object)50), ("100", (object)100) }, null, 100), 160);
            Row(ru, "Opacity:", null, Sld(T, "RulerOpacity", 20, 100, 5, true, null, null, 180, 100), 160);
            Row(ru, "UI Scale:", null, Sld(T, "RulerUiScale", 50, 300, 10, true, null, null, 180, 100), 160);
            // The size box is docked right and added first. The font-family box is added last, so
            // by DockPanel's default last-child fill it takes the remaining width.
            var fontRow = new DockPanel();
            var fontSize = Num(T, "RulerFontSize", 6, 72, null, 50, false, "0.#", 1);
            fontSize.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(fontSize, Dock.Right);
            fontRow.Children.Add(fontSize);
            // A width of double.NaN leaves the width unset in Avalonia, which lets the text box
            // stretch to fill the dock space.
            fontRow.Children.Add(Str(T, "RulerFontFamily", null, double.NaN, false));
            Row(ru, "Font & Size:", null, fontRow, 160);
            var colours = new StackPanel { Orientation = Orientation.Horizontal };
            // Each tuple pairs a ruler property name with the label its box shows. The loop then
            // builds one hex text box per colour property.
            foreach (var (prop, label) in new[] { ("RulerCrosshairColor", "Crosshair"), ("RulerTickColor", "Ticks / measure line"), ("RulerLabelColor", "Labels / readout text") })
            {
                // The getter casts the property to string and shows "" for null. The setter trims
                // the input, rejects it with false when IsHexColour fails, and leaves the property
                // untouched in that case. For valid input it stores the trimmed text and returns
                // true, so " #112233 " is saved as "#112233". Since C# 5, each foreach iteration
                // gets its own prop, so each box writes only its own property.
                var box = TxtF(() => (string)GetV(T, prop) ?? "", v =>
                {
                    if (!AppSettings.IsHexColour(v.Trim())) return false;
                    SetV(T, prop, v.Trim());
                    return true;
                }, T, new[] { prop }, label, 90, false, false);
                // The right margin puts a 4-pixel gap between the three colour boxes.
                box.Margin = new Thickness(0, 0, 4, 0);
                colours.Children.Add(box);
            }
            Row(ru, "Colors (hex):", "Crosshair · Tick marks & measure line · Labels/readout text. Use #RRGGBB or #AARRGGBB.", colours, 160);
            // Unlike the numeric combos, this one stores the strings "Pixels", "Metric" or
            // "Imperial".
            Row(ru, "Measurement Units:", "Pixels (physical), Metric (cm), or Imperial (in). Also cyclable live in the ruler itself with the U key.", Cmb(T, "RulerUnitSystem", new[] { ("Pixels", (object)"Pixels"), ("Metric (cm)", (object)"Metric"), ("Imperial (in)", (object)"Imperial") }, null, 100), 160);
            // The range starts at 0 because 0 is a meaningful value that selects auto-detection.
            // Any other value up to 2000 is taken as the pixels-per-inch figure.
            Row(ru, "Pixels per Inch:", new TT("Metric/Imperial Calibration", "0 = auto-detect from your primary monitor's reported physical size. Many monitors/drivers report this incorrectly, so treat auto as an estimate. For an accurate value: measure a real object of known length on screen in Pixels mode, then enter (pixel length ÷ its length in inches) here.", null), Num(T, "RulerPpiOverride", 0, 2000, null, 80, false, "0.#", 1), 160);

            // ---- Captions ----
            var cp = Gate(Sec(p, "Captions", "#43A047", 10), Platform.Feature.ScreenRecorder);
            Row(cp, "Prompt for a Caption:", new TT("Caption Prompt", "Off: every capture just saves, no popup. On: a quick caption box appears after saving — Enter appends your caption to the filename, Esc skips instantly. Either way, the file is already safely saved before the prompt appears.", null), Chk(S, "CapturePromptForCaption"), 160);
            // Row returns the row control, and its IsVisible is set from DoNotDisturb.IsSupported.
            // The row is always built but is hidden wherever that support is reported as absent.
            Row(cp, "Disable Notifications:", new TT("Disable Desktop Notifications During Capture", "When enabled, temporarily turns on the desktop's Do Not Disturb while you are recording or capturing the screen, to prevent popups from getting captured in your videos/images.", null), Chk(S, "DisableWinNotificationsDuringCapture"), 160).IsVisible = ZaldeDor.Behaviour.DoNotDisturb.IsSupported;

            // ---- Readability ----
            var rd = Gate(Sec(p, "Readability", "#43A047", 10), Platform.Feature.ScreenRecorder);
            // The setting is bound on S, like the caption prompt, rather than on C.
            Row(rd, "Enhance Contrast:", new TT("Enhance Contrast", "Off (default): saves exactly what was captured. On: every screenshot is run through an adaptive contrast pass before saving, to make low-contrast text (e.g. light text on a near-white background) easier to read. Only sharpens regions that actually need it, so it shouldn't visibly change screenshots that were already fine. If you'd rather decide per-screenshot instead of always-on, leave this off — the caption prompt (if enabled above) has its own one-off Enhance button.", null), Chk(S, "CaptureEnhanceContrast"), 160);
        }
        /// <summary>
        /// The microphone (or output device) selector. The list comes from
        /// <see cref="ZaldeDor.Tools.PactlDevices.Get"/> and is only asked for where it is
        /// available. An empty value is "the system default".
        /// </summary>
        private ComboBox DeviceCombo(bool render, string prop, double width, bool list = true)
        {
            // "System default" always comes first, with the value "". The list is therefore never
            // empty, and a stored empty id selects this entry.
            var items = new System.Collections.Generic.List<(string, object)> { ("System default", (object)"") };
            try
            {
                // Setting list to false, or PactlDevices not being available, skips enumeration
                // entirely. The render flag is forwarded to Get, and AudienceMonitor passes true
                // for output devices. Each device's Name is shown and its Id is stored.
                if (list && ZaldeDor.Tools.PactlDevices.IsAvailable)
                    foreach (var d in ZaldeDor.Tools.PactlDevices.Get(render)) items.Add((d.Name, (object)d.Id));
            }
            catch (Exception e) { Console.WriteLine("[settings] could not list audio devices: " + e.Message); }
            // If enumeration throws, the catch above logs the message, and the combo is still
            // built from whatever items were collected before the failure.
            return Cmb(S, prop, items.ToArray(), width: width);
        }
        /// <summary>
        /// The audience-monitor row: the on/off toggle, the output device to echo to, and a
        /// status note.
        /// </summary>
        private Control AudienceMonitor()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // The checkbox is bound to AudienceMonitorEnabled, so toggling it writes the setting
            // as well as driving the handler below.
            var chk = Chk(S, nameof(S.AudienceMonitorEnabled), "On: play the game audio out of the device on the right as well");
            chk.Margin = new Thickness(0, 0, 8, 0);

            // Unlike DeviceCombo, this list has no "System default" entry. When the feature is
            // unavailable, or listing fails, the combo has no items.
            var items = new List<(string, object)>();
            // Output devices are only listed where the feature is available.
            try { if (Platform.FeatureGate.IsAvailable(Platform.Feature.AudienceMonitor)) foreach (var d in ZaldeDor.Tools.PactlDevices.Get(true)) items.Add((d.Name, (object)d.Id)); }
            catch (Exception e) { Console.WriteLine("[settings] could not list output devices: " + e.Message); }
            // The chosen output device's Id is stored in AudienceMonitorDeviceId.
            var cmb = Cmb(S, nameof(S.AudienceMonitorDeviceId), items.ToArray(), null, 260);
            Tip(cmb, "The speakers the audience hears - any output device that is not the headset");

            // The status note starts empty. Describe fills it in and controls whether it is shown.
            var status = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("#888888"), FontSize = 11 };
            // Reads AudienceMonitor.Status. A null status hides the note, and any other value is
            // shown as the note's text.
            void Describe()
            {
                string note = ZaldeDor.Behaviour.AudienceMonitor.Status;
                status.Text = note ?? "";
                status.IsVisible = note != null;
            }
            // Called once at build time so the note reflects the monitor's state before any
            // interaction.
            Describe();
            // The handler reads S.AudienceMonitorEnabled rather than chk.IsChecked, so it relies
            // on the binding having written the new value before it runs. When enabled it applies
            // the current settings, otherwise it stops the monitor, and either way it refreshes
            // the note.
            chk.IsCheckedChanged += (_, _) => { if (S.AudienceMonitorEnabled) ZaldeDor.Behaviour.AudienceMonitor.Apply(S); else ZaldeDor.Behaviour.AudienceMonitor.Stop(); Describe(); };
            // A device change re-applies the settings only while the monitor is enabled, because
            // with the monitor off there is nothing to redirect. The note is refreshed in both
            // cases.
            cmb.SelectionChanged += (_, _) => { if (S.AudienceMonitorEnabled) ZaldeDor.Behaviour.AudienceMonitor.Apply(S); Describe(); };
            // The order of adding sets the left-to-right layout: toggle, then device combo, then
            // status note.
            sp.Children.Add(chk); sp.Children.Add(cmb); sp.Children.Add(status);
            return sp;
        }
    }
}
