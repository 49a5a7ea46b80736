/*
 * Keeps the app's layout library as separate JSON files in the config directory, one file for each
 * kind of data. Each typed Load/Save pair goes through the generic Load and Save, which share one
 * set of serializer options. Loads never throw: a missing file, an unreadable file or a file that
 * parses to null each give a new default instance. Saves write a sibling .tmp file and then move
 * it over the target. ReadRaw and WriteRaw handle unparsed text and use the same temp-then-move
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeDor.Settings;

namespace ZaldeDor.Layouts;

/// <summary>
/// On-disk layout library, kept in its own files in the config directory.
/// </summary>
public static class LayoutStore
{
    /// <summary>
    /// The path is built on each access, not cached, so every path property calls
    /// AppSettings.ConfigDirectory() again.
    /// </summary>
    static string PathOf(string file) =>
        System.IO.Path.Combine(AppSettings.ConfigDirectory(), file);

    public static string HomeLayoutsPath => PathOf("home-layouts.json");
    public static string PanelLayoutsPath => PathOf("panel-layouts.json");
    public static string SnapshotsPath => PathOf("window-snapshots.json");
    public static string WorkspacesPath => PathOf("workspaces.json");
    public static string DeskspacesPath => PathOf("deskspaces.json");
    public static string PanelColorsPath => PathOf("panel-colors.json");

    public static PanelColorFile LoadPanelColors() => Load<PanelColorFile>(PanelColorsPath);
    public static void SavePanelColors(PanelColorFile f) => Save(PanelColorsPath, f);

    /// <summary>
    /// Load, Save and Clone share these options; with WhenWritingNull, null members are left out of
    /// the file and keep whatever the constructor sets when read back.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The file's raw JSON, or "" if it is missing or unreadable.</summary>
    public static string ReadRaw(string path)
    {
        // An I/O failure also gives "", so a caller cannot tell a missing file from an unreadable
        // one.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch { return ""; }
    }

    /// <summary>Restore a file verbatim; empty content is ignored.</summary>
    public static void WriteRaw(string path, string json)
    {
        // Because empty text is skipped, restoring a ReadRaw result taken from a missing file
        // never truncates the current file.
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The old file stays intact if the write fails partway, since the move over the target
            // only runs after the .tmp file is fully written.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Console.WriteLine($"[layouts] could not restore {Path.GetFileName(path)}: {ex.Message}"); }
    }

    public static T Load<T>(string path) where T : new()
    {
        try
        {
            if (!File.Exists(path)) return new T();
            // A JSON literal null deserializes to null, and that case also becomes a new T.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[layouts] ignoring unreadable {Path.GetFileName(path)}: {ex.Message}");
            return new T();
        }
    }

    /// <summary>
    /// A failure returns false rather than throwing; the typed Save wrappers below discard this
    /// result.
    /// </summary>
    public static bool Save<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[layouts] could not save {Path.GetFileName(path)}: {ex.Message}");
            return false;
        }
    }

    public static HomeLayoutFile LoadHomes() => Load<HomeLayoutFile>(HomeLayoutsPath);
    public static void SaveHomes(HomeLayoutFile f) => Save(HomeLayoutsPath, f);

    public static List<NamedPanelLayout> LoadPanelLayouts() => Load<List<NamedPanelLayout>>(PanelLayoutsPath);
    public static void SavePanelLayouts(List<NamedPanelLayout> l) => Save(PanelLayoutsPath, l);

    public static List<WindowSnapshot> LoadSnapshots() => Load<List<WindowSnapshot>>(SnapshotsPath);
    public static void SaveSnapshots(List<WindowSnapshot> l) => Save(SnapshotsPath, l);

    public static List<WorkspaceEntry> LoadWorkspaces() => Load<List<WorkspaceEntry>>(WorkspacesPath);
    public static void SaveWorkspaces(List<WorkspaceEntry> l) => Save(WorkspacesPath, l);

    public static DeskspaceFile LoadDeskspaces() => Load<DeskspaceFile>(DeskspacesPath);
    public static void SaveDeskspaces(DeskspaceFile f) => Save(DeskspacesPath, f);

    /// <summary>Deep copy via a serialize round-trip, so a caller holding
    /// a layout in memory can never keep mutating the library's copy of it.</summary>
    public static T Clone<T>(T value) where T : new()
    {
        try
        {
            string json = JsonSerializer.Serialize(value, Options);
            // A serialization failure returns a fresh default instance, not the input.
            return JsonSerializer.Deserialize<T>(json, Options) ?? new T();
        }
        catch { return new T(); }
    }
}
