using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// The store the interface's words are read from.
///
/// <para>English is built in, in <see cref="_en"/>, so a missing key never leaves a blank gap.
/// A language without its own file shows English.</para>
///
/// <para><see cref="Load"/> restores the English words on every call, adds the chosen language on
/// top, and raises <see cref="LanguageChanged"/> when the language changed - so the windows that
/// are already open can re-read their words.</para>
/// </summary>
public static class Localizer
{
    static Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);
    static string _currentCode = "en";

    // The words written into the code - always available, and the fallback for every key.
    static readonly Dictionary<string, string> _en = new(StringComparer.OrdinalIgnoreCase)
    {
        // Panels
        ["task_panel"] = "Open Apps",
        ["user_panel"] = "User Apps",
        ["folder_files"] = "Files",
        ["notepad"]      = "Notepad",
        ["preview"]      = "Preview",
        ["settings"]     = "Settings",
        ["exit"] = "Exit",

        // Snapshots and layouts
        ["save_snapshot"]     = "Save Snapshot...",
        ["restore_snapshot"]  = "Restore Snapshot",
        ["panel_layouts"]     = "Panel Layouts",
        ["save_panel_layout"] = "Save Panel Layout...",
        ["restore"]           = "Restore",
        ["delete"]            = "Delete",
        ["lock_panels"]       = "Lock Panel Positions",
        ["anchor_panels"]     = "Anchor Panels",
        ["reset_layout"]      = "Reset Layout",
        ["set_default_layout"]= "Set as Default Layout",

        // Showing and adding panels
        ["show_task_panel"] = "Show Open Apps",
        ["show_user_panel"] = "Show User Apps",
        ["show_files_panel"] = "Show Files Panel",
        ["show_notepad"] = "Show Notepad",
        ["add_task_panel"] = "Add Open Apps",
        ["add_user_panel"] = "Add User Apps",
        ["add_files_panel"] = "Add Files Panel",
        ["add_notepad_panel"] = "Add Notepad Panel",

        // Dormant Mode
        ["dormant_mode"] = "Dormant Mode",

        // Window flags
        ["always_on_top"] = "Always on Top",
        ["window_opacity"] = "Window Opacity",
        ["click_through"] = "Click-Through (Ignore Clicks)",

        // The User Apps
        ["add_to_user_panel"] = "Add to User Apps",

        // Flashing Title
        ["stop_flashing"] = "Stop Flashing",

        // File commands
        ["open"]              = "Open",
        ["open_in_explorer"]  = "Open in File Manager",
        ["copy_path"]         = "Copy Path",
        ["rename"]            = "Rename",
        ["show_app_labels"]   = "Show Labels",
        ["show_labels"]       = "Show Labels",
        ["detach_explorer"]   = "Detach File Manager",
        ["auto_fit"]          = "Auto-Fit",

        // Preview
        ["pin_preview"]       = "Pin Preview",
        ["unpin_preview"]     = "Unpin Preview",

        // The Settings window
        ["tab_behavior"]   = "Behavior",
        ["tab_appearance"] = "Appearance",
        ["tab_panels"]     = "Panels",
        ["tab_startup"]    = "Startup",
        ["tab_about"]      = "About",

        // Language
        ["language"] = "Language:",

        ["ok"] = "OK",
        ["cancel"] = "Cancel",
        ["close"] = "Close",
        ["name"] = "Name",
        ["save"]      = "Save",
        ["loading"]   = "Loading...",
    };

    /// <summary>The chosen language, or "en" before one is chosen.</summary>
    public static string CurrentCode => _currentCode;

    /// <summary>
    /// Raised after the language has changed, so a window that is already open can re-read its words.
    /// </summary>
    public static event Action? LanguageChanged;

    static IEnumerable<string> LocaleDirs
    {
        get
        {
            // Personal first, so a word-set there is taken over the one the program ships with.
            yield return Path.Combine(AppSettings.ConfigDirectory(), "locales");
            yield return Path.Combine(AppContext.BaseDirectory, "locales");
        }
    }

    /// <summary>
    /// Loads one language's word-set - or the English that is built in.
    ///
    /// <para>The words are restored from English first, never merged onto whatever this set
    /// replaced.</para>
    /// </summary>
    public static void Load(string? languageCode)
    {
        var code = string.IsNullOrWhiteSpace(languageCode) ? "en" : languageCode.Trim();
        bool changed = !string.Equals(code, _currentCode, StringComparison.OrdinalIgnoreCase)
                       || _strings.Count == 0;
        _currentCode = code;

        _strings = new Dictionary<string, string>(_en, StringComparer.OrdinalIgnoreCase);

        if (_currentCode != "en")
        {
            foreach (var dir in LocaleDirs)
            {
                // A language code fills a filename, and this one may have come from a settings
                // file. A path separator or a "." could send it somewhere else, so refuse both.
                if (_currentCode.IndexOfAny(new[] { '/', '\\', '.' }) >= 0) break;
                var path = Path.Combine(dir, _currentCode + ".json");
                if (!File.Exists(path)) continue;
                try
                {
                    var file = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                    if (file != null)
                        foreach (var kv in file)
                            _strings[kv.Key] = kv.Value;
                    break;
                }
                catch (Exception ex)
                {
                    // A bad word-set is reported rather than crashed on - the words
                    // just show in English.
                    Console.WriteLine($"[locale] {path} could not be read: {ex.Message}");
                }
            }
        }

        if (changed)
        {
            try { LanguageChanged?.Invoke(); }
            catch (Exception ex) { Console.WriteLine("[locale] a LanguageChanged handler threw: " + ex.Message); }
        }
    }

    /// <summary>The word for a key - the English when the language has none, else the key itself.</summary>
    public static string T(string key)
        => _strings.TryGetValue(key, out var s) ? s : _en.TryGetValue(key, out var e) ? e : key;

    /// <summary>The languages that have a word-set on this machine, the built-in English first.</summary>
    public static string[] GetAvailableLanguages()
    {
        var result = new List<string> { "en" };
        foreach (var dir in LocaleDirs)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir, "*.json"))
            {
                var code = Path.GetFileNameWithoutExtension(path);
                if (!result.Contains(code)) result.Add(code);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// The Language menu's entries, in their own languages and ordered by those names.
    /// </summary>
    public static (string Name, string Code)[] LanguageChoices()
        => GetAvailableLanguages()
            .Select(code => (Name: LanguageNames.Get(code), Code: code))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>
    /// Loads the language from the settings and reloads it whenever that setting changes.
    /// </summary>
    public static void FollowSettings()
    {
        Load(AppSettings.Current.LanguageCode);
        AppSettings.Changed += name =>
        {
            if (name is nameof(AppSettings.Current.LanguageCode) or "*")
                Load(AppSettings.Current.LanguageCode);
        };
    }
}
