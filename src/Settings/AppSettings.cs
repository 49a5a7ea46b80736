using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeDor.Bindings;
using ZaldeDor.Relay;

namespace ZaldeDor.Settings;

/// <summary>The outcome of a save; Message is ready to show in a status line.</summary>
public sealed record SaveResult(bool Ok, string Message);

/// <summary>
/// The app-wide settings, kept in settings.json in <see cref="ConfigDirectory"/>. Defaults are
/// the ones the texts state, the protocol's own port, or the first choice a control offers where
/// zero is not one of them; every other setting starts at its C# default.
/// </summary>
public sealed class AppSettings
{
    private static AppSettings? _current;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Loaded once, on first use; later edits of settings.json on disk are not re-read.</summary>
    public static AppSettings Current => _current ??= Load(DefaultPath());

    /// <summary>Raised with the changed property's name, or "*" when any of them may have changed.</summary>
    public static event Action<string>? Changed;
    public static void NotifyChanged(string name) => Changed?.Invoke(name);

    /// <summary>Why the last Load fell back to defaults; empty when the file loaded (or was missing).</summary>
    [JsonIgnore] public List<string> Warnings { get; } = new();
    /// <summary>True when the file exists but could not be read or parsed, so nothing of it was used.</summary>
    [JsonIgnore] public bool LoadFailed { get; private set; }

    // ---- General: desktop integration, language, favourite file, diagnostics, updates, licence ----
    public bool UseTrayIcon { get; set; }
    public string LanguageCode { get; set; } = "en";
    public string FavoriteSettingsPath { get; set; } = "";
    public int LastSettingsTab { get; set; }
    /// <summary>Settings-window search entries kept as favourites, as "tab|label" keys.</summary>
    public List<string> SettingsSearchFavorites { get; set; } = new();
    public bool NotifySelfRepair { get; set; }
    public bool DiagnosticLoggingEnabled { get; set; }
    public bool UpdateCheckAutomatically { get; set; }
    public bool UpdateNotifyOnly { get; set; }
    public bool UpdateCheckReportVersion { get; set; }
    public string LicenseHolderEmail { get; set; } = "";
    public string LicenseEditionLabel { get; set; } = "";

    // ---- "Waiting on the desktop" notice ----
    public bool WaitWatchdogEnabled { get; set; }
    public bool WaitWatchdogWatchCymeRexItself { get; set; }
    public int WaitWatchdogFirstDelaySeconds { get; set; } = 5;
    public int WaitWatchdogRepeatSeconds { get; set; } = 10;
    public int WaitWatchdogCancelAfterSeconds { get; set; } = 60;
    public bool WaitWatchdogShowBottleneck { get; set; }
    public bool WaitWatchdogGraphCpu { get; set; }
    public bool WaitWatchdogGraphDisk { get; set; }
    public bool WaitWatchdogGraphMemory { get; set; }
    public bool WaitWatchdogGraphGpu { get; set; }
    public bool WaitWatchdogAutoDismissOnRecovery { get; set; }

    // ---- Opening CymeRex, inputs, game mode, bindings ----
    /// <summary>X button number (8 = XButton1 … 20 = XButton13); 0 = none.</summary>
    public int SummonMouseButton { get; set; }
    public string SummonDoubleTapKey { get; set; } = "";
    public string SummonHotkey { get; set; } = "";
    public bool SummonSetupCompleted { get; set; }
    public bool SwapFloaterButtons { get; set; }
    public double CloseDistance { get; set; }
    public double BoundaryBuffer { get; set; }
    public bool HotCornersEnabled { get; set; }
    public bool DoublePressCtrlEnabled { get; set; }
    public bool CtrlAltBacktickEnabled { get; set; }
    public bool LaptopHotkeyEnabled { get; set; }
    public bool SummonClampEnabled { get; set; } = true;
    public bool GameModeEnabled { get; set; }
    public List<string> GameModeApps { get; set; } = new();
    public bool EnableInputVisualizer { get; set; }
    public List<CustomShortcut>? CustomSummonShortcuts { get; set; } = new();
    /// <summary>Edited in place by the bindings window; saved as <see cref="ClickEntries"/>.</summary>
    [JsonIgnore] public ClickBindings Clicks { get; set; } = ClickBindings.Defaults();

    /// <summary>
    /// The JSON form of Clicks. ClickBindings has no settable state, so it is written as plain
    /// entries and rebuilt from them; entries naming an unknown panel, button or action are
    /// dropped. A file without "Clicks" keeps the defaults.
    /// </summary>
    [JsonInclude, JsonPropertyName("Clicks")]
    private List<BindingEntry> ClickEntries
    {
        get => Clicks.All.Select(b => new BindingEntry
        {
            Panel = b.Panel.ToString(), Button = b.Button.ToString(),
            Mods = b.Modifiers.ToString(), Action = b.Action.ToString(),
        }).ToList();
        set
        {
            var c = new ClickBindings();
            foreach (var e in value ?? new())
                if (Enum.TryParse(e.Panel, out PanelKind k) && Enum.TryParse(e.Button, out PanelButton b)
                    && Enum.TryParse(e.Mods, out Mods m) && Enum.TryParse(e.Action, out PanelAction a))
                    c.Set(k, b, m, a);
            Clicks = c;
        }
    }

    // ---- Open Apps: pull-to-mouse, live previews, panel, new-item prompts ----
    public bool OappsPullAnimateMovement { get; set; }
    public double OappsPullAnimationSpeed { get; set; }
    public bool OappsPullGrowSmallWindows { get; set; }
    public double OappsPullSmallWindowThreshold { get; set; }
    public double OappsPullResizePercentage { get; set; }
    public bool ShowLivePreviewInOappsIcons { get; set; }
    public List<string> LivePreviewExeNames { get; set; } = new();
    /// <summary>A SortMode value (0..6).</summary>
    public int SortMode { get; set; }
    public bool OappsPanelUseCustomPosition { get; set; }
    /// <summary>0 = Auto, no limit.</summary>
    public int OappsMaxIconsPerRow { get; set; } = 7;
    public bool OappsCapWidthToFilesPanel { get; set; }
    public bool PrimaryOappsAutoFit { get; set; }
    public bool ShowOappsItemLabels { get; set; }
    public bool ShowOappsTooltips { get; set; }
    public double PreviewZoomSpeed { get; set; }
    public double PreviewOpacity { get; set; } = 1;
    public bool PreviewPerIconState { get; set; }
    public bool HidePreviewOnFileHover { get; set; }
    public bool HidePreviewDuringPanelDrag { get; set; }
    public bool PromptForNewApps { get; set; }
    public bool PromptForNewContent { get; set; }

    // ---- Panels: sizing, feedback, movement, Files panel, wheel ----
    public bool PrimaryUserAutoFit { get; set; }
    public bool PrimaryFilesAutoFit { get; set; }
    public int PrimaryUserSortMode { get; set; }
    public bool HideUserPanelIcons { get; set; }
    // The built-in User Apps panel reads this; on, as every User Apps panel starts.
    public bool ShowItemLabels { get; set; } = true;
    public List<string>? UserGridRemoved { get; set; } = new();
    public bool HideIconsDuringResize { get; set; }
    public bool ClickBlinkEnabled { get; set; }
    public bool LaunchPulseEnabled { get; set; } = true;
    public bool AckBlinkEnabled { get; set; } = true;
    public double PanelActionGraceSeconds { get; set; } = 2;
    public bool RackEmUpAnimateSlide { get; set; }
    public bool SnapPanelsEnabled { get; set; }
    public double SnapThreshold { get; set; }
    public bool AllowPanelOverlap { get; set; }
    public bool RestrictPanelsToScreen { get; set; }
    public bool ConfirmPanelDelete { get; set; }
    /// <summary>"Recent", "Name", "Date", "Size" or "Type".</summary>
    public string FilesFolderSortMode { get; set; } = "Recent";
    /// <summary>0 = no limit.</summary>
    public int FilesFolderMaxItems { get; set; }
    public bool HoverFolderOpensFiles { get; set; }
    public bool HideFilesWhenNotHoveringFolder { get; set; }
    public int WheelResizeStepPct { get; set; } = 10;
    public int WheelSettleMs { get; set; }
    public bool FetchWebShortcutIcons { get; set; }

    // ---- Tooltips and menus ----
    public bool ShowTooltips { get; set; } = true;
    public bool ShowMenuTooltips { get; set; } = true;
    public bool ShowHelpIcons { get; set; }
    public bool ShowFloaterTooltip { get; set; }
    // The built-in User Apps panel reads this too; on, as every User Apps panel starts.
    public bool LongTooltips { get; set; } = true;
    public bool ExpandableTooltips { get; set; }
    /// <summary>0 = expand only while Shift is held.</summary>
    public int TooltipExpandDelayMs { get; set; } = 8000;
    public bool MenuSubmenusAlternate { get; set; }
    public bool MenuSubmenusOpenLeftFirst { get; set; }
    /// <summary>0 Default, 1 Custom, 2 Most Used, 3 Most Recent, 4 Alphabetical, 5 Categorized.</summary>
    public int MenuOrderMode { get; set; }
    public List<string> MenuHidden { get; set; } = new();
    public Dictionary<string, List<string>> MenuCustomOrder { get; set; } = new();
    public Dictionary<string, string> MenuMoves { get; set; } = new();

    // ---- Appearance: floater ----
    /// <summary>The surface's corner-radius comment sizes the floater at 24.</summary>
    public double DotSize { get; set; } = 24;
    /// <summary>Zero would hide everything; the floater flash already treats it as full opacity.</summary>
    public double Opacity { get; set; } = 1;
    public double GrabberOpacity { get; set; }
    public double CornerRadius { get; set; }
    public bool UseAppIconAsFloater { get; set; }
    public bool VisualizeHoverBuffer { get; set; }
    public double BorderThickness { get; set; }
    public double LabelFontSize { get; set; }
    public bool LabelFontBold { get; set; }
    /// <summary>"Dark", "Light", "HighContrastDark" or "HighContrastLight"; anything else is Dark.</summary>
    public string Theme { get; set; } = "";
    public string DotColour { get; set; } = "";
    public string BorderColor { get; set; } = "";
    public bool FloaterRgbRotate { get; set; }
    public double FloaterRgbSpeed { get; set; }
    public bool FloaterBorderRgbRotate { get; set; }
    public double FloaterBorderRgbSpeed { get; set; }
    /// <summary>"Theme", "Solid", "Gradient" or "Image".</summary>
    public string FloaterBgType { get; set; } = "Theme";
    public string FloaterBgSolidColor { get; set; } = "";
    public string FloaterBgGradientColor1 { get; set; } = "";
    public string FloaterBgGradientColor2 { get; set; } = "";
    public string FloaterBgGradientDir { get; set; } = "";
    public string FloaterBgImagePath { get; set; } = "";
    public string FloaterBgImageStretch { get; set; } = "";

    // ---- Appearance: panels ----
    public bool UseRoundCorners { get; set; }
    public bool BordersAroundIcons { get; set; }
    public string PanelBgType { get; set; } = "Theme";
    public string PanelBgSolidColor { get; set; } = "";
    public string PanelBgGradientColor1 { get; set; } = "";
    public string PanelBgGradientColor2 { get; set; } = "";
    public string PanelBgGradientDir { get; set; } = "";
    public string PanelBgImagePath { get; set; } = "";
    public string PanelBgImageStretch { get; set; } = "";
    public bool PanelRgbRotate { get; set; }
    public double PanelRgbSpeed { get; set; }
    public double PanelBorderWidth { get; set; }
    public bool PanelBorderRgbRotate { get; set; }
    public double PanelBorderRgbSpeed { get; set; }
    public bool IdleColorRotate { get; set; }
    public double IdleColorRotateMinutes { get; set; } = 5;
    /// <summary>"Off", "PerPanel", "PerType" or "Groups".</summary>
    public string PanelColorMode { get; set; } = "Off";
    /// <summary>"Solid", "Gradient" or "Image".</summary>
    public string PanelColorStyle { get; set; } = "";

    // ---- Widgets, idle floater animation, notification blink ----
    public bool ShowWidgetsInOapps { get; set; }
    /// <summary>An OappsWidgetPlacement value: 0 Auto, 1 Front, 2 Back.</summary>
    public int OappsWidgetPlacement { get; set; }
    public bool IdleFloaterAnimationEnabled { get; set; }
    /// <summary>An IdleAnimMode value (0..13).</summary>
    public int IdleFloaterAnimationMode { get; set; }
    public List<string> IdleImageTracePaths { get; set; } = new();
    public int IdleFloaterAnimationMinutes { get; set; }
    public int IdleFloaterAnimationSeconds { get; set; }
    public int IdleGeometricPatternSwitchSeconds { get; set; } = 1;
    public int IdleMixedStyleSwitchSeconds { get; set; } = 1;
    public bool MarqueeEnabled { get; set; }
    public int MarqueeTriggerSeconds { get; set; } = 1;
    public double MarqueeMaxDurationSeconds { get; set; } = 0.25;
    public double FloaterNotificationFlashSeconds { get; set; } = 10;
    public double FloaterNotificationBlinkRateMs { get; set; } = 400;

    // ---- Capture, clipboard, audience monitor, voice to text ----
    public int ClipboardHistoryMax { get; set; } = 100;
    public bool CapturePromptForCaption { get; set; }
    public bool DisableWinNotificationsDuringCapture { get; set; }
    public bool CaptureEnhanceContrast { get; set; }
    public bool AudienceMonitorEnabled { get; set; }
    public string AudienceMonitorDeviceId { get; set; } = "";
    public bool VoiceToTextUseWindowsDictation { get; set; }
    /// <summary>"" = the system default microphone.</summary>
    public string VoiceToTextInputDeviceId { get; set; } = "";
    /// <summary>0 = off.</summary>
    public int VoiceToTextSilenceStopSeconds { get; set; }
    /// <summary>0 = no limit.</summary>
    public int VoiceToTextMaxSeconds { get; set; }
    public string VoiceToTextStopPhrase { get; set; } = "";

    // ---- Chat Channel relays: email (SMTP) and FTP ----
    // The two passwords live in SecretStore's owner-only file, never in settings.json.
    public string EmailSmtpHost { get; set; } = "";
    public int EmailSmtpPort { get; set; } = 25;
    public string EmailSmtpUsername { get; set; } = "";
    [JsonIgnore] public string EmailSmtpPassword { get => SecretStore.Get(nameof(EmailSmtpPassword)); set => SecretStore.Set(nameof(EmailSmtpPassword), value); }
    public string EmailFromAddress { get; set; } = "";
    public bool EmailEnableSsl { get; set; }
    public string FtpHost { get; set; } = "";
    public int FtpPort { get; set; } = 21;
    public string FtpUsername { get; set; } = "";
    [JsonIgnore] public string FtpPassword { get => SecretStore.Get(nameof(FtpPassword)); set => SecretStore.Set(nameof(FtpPassword), value); }
    public string FtpRemoteDirectory { get; set; } = "";
    public bool FtpUseSsl { get; set; }

    // ---- Where the settings live; loading and saving ----

    /// <summary>$XDG_CONFIG_HOME/cymerex, else ~/.config/cymerex; created if missing.</summary>
    public static string ConfigDirectory()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var root = string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
            : xdg;
        return Directory.CreateDirectory(Path.Combine(root, "cymerex")).FullName;
    }

    public static string DefaultPath() => Path.Combine(ConfigDirectory(), "settings.json");

    public static AppSettings Default() => new();

    /// <summary>
    /// A missing file gives defaults with no warning. A file that cannot be read stays where it
    /// is; one that cannot be parsed is moved aside to "path.bad-N" (first free N) so the next
    /// save cannot overwrite it. Both give defaults, a warning and LoadFailed. A file the user
    /// picked to import (<paramref name="moveAside"/> false) is never moved, and its caller keeps
    /// the current settings.
    /// </summary>
    public static AppSettings Load(string path, bool moveAside = true)
    {
        string json;
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            json = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            return Failed(moveAside ? $"Could not read {path} ({ex.Message}); running on defaults and leaving the file where it is."
                : $"{path} could not be read; the current settings are kept ({ex.Message}).");
        }
        try
        {
            // A literal "null" document holds no settings, so it counts as unparsable.
            return JsonSerializer.Deserialize<AppSettings>(json, Json) ?? throw new JsonException("the file holds no settings");
        }
        catch (Exception ex)
        {
            if (!moveAside) return Failed($"{path} could not be read; the current settings are kept ({ex.Message}).");
            var bad = AsidePath(path);
            try
            {
                File.Move(path, bad);
                return Failed($"{path} could not be parsed ({ex.Message}); it was kept as {bad} and defaults were loaded.");
            }
            catch (Exception moveEx)
            {
                return Failed($"{path} could not be parsed ({ex.Message}) nor moved aside ({moveEx.Message}); defaults were loaded.");
            }
        }
    }

    /// <summary>Where an unreadable file is moved aside: "path.bad-N", the first N free.</summary>
    internal static string AsidePath(string path)
    {
        int n = 1;
        while (File.Exists($"{path}.bad-{n}")) n++;
        return $"{path}.bad-{n}";
    }

    private static AppSettings Failed(string warning)
    {
        Console.WriteLine("[settings] " + warning);
        var s = new AppSettings { LoadFailed = true };
        s.Warnings.Add(warning);
        return s;
    }

    public SaveResult Save() => Save(DefaultPath());

    /// <summary>
    /// Writes a temp file in the same folder, flushes it to disk and renames it over the target,
    /// so a crash mid-save leaves the previous file whole.
    /// </summary>
    public SaveResult Save(string path)
    {
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, this, Json);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
            return new SaveResult(true, "Settings saved to " + path);
        }
        catch (Exception ex)
        {
            try { File.Delete(tmp); } catch { }
            return new SaveResult(false, $"Could not save settings to {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes over every settable property of <paramref name="other"/> (lists and Clicks by
    /// reference). Warnings and LoadFailed are not copied.
    /// </summary>
    public void CopyFrom(AppSettings other)
    {
        foreach (var p in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                p.SetValue(this, p.GetValue(other));
    }

    /// <summary>#RRGGBB or #AARRGGBB.</summary>
    public static bool IsHexColour(string s)
        => s is { Length: 7 or 9 } && s[0] == '#' && s.Skip(1).All(char.IsAsciiHexDigit);
}
