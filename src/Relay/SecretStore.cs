using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZaldeDor.Relay;

/// <summary>
/// Where outgoing-mail and FTP passwords actually live — deliberately NOT in
/// the main app settings file, but in a small JSON file of their own that
/// only the owner can read, guarded by its own lock.
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// Gate serialises every access to _cache and to the file.
    /// </summary>
    static readonly object Gate = new();
    static Dictionary<string, string>? _cache;
    /// <summary>
    /// Only Load sets this and nothing clears it, so once set, no save happens for the rest of the
    /// process.
    /// </summary>
    static bool _loadFailed;

    public static string FilePath =>
        Path.Combine(Settings.AppSettings.ConfigDirectory(), "secrets.json");

    /// <summary>Returns the stored secret, or "" when there isn't one — never
    /// throws, so callers can use it unconditionally as a settings fallback.</summary>
    public static string Get(string name)
    {
        lock (Gate)
        {
            Load();
            // Load always leaves _cache non-null.
            return _cache!.TryGetValue(name, out var v) ? v : "";
        }
    }

    /// <summary>Stores a secret; "" removes it. Saves the file only when the
    /// value actually changes.</summary>
    public static void Set(string name, string value)
    {
        value ??= "";
        lock (Gate)
        {
            Load();
            // Does nothing when the value is unchanged, or when removing a name that isn't stored,
            // so no write happens.
            if (_cache!.TryGetValue(name, out var existing) ? existing == value : value.Length == 0)
                return;

            if (value.Length == 0) _cache.Remove(name);
            else _cache[name] = value;
            Save();
        }
    }

    static void Load()
    {
        if (_cache != null) return;
        // The cache is assigned before reading, so a failed read leaves it empty, Load is never
        // retried, and Get returns "".
        _cache = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(FilePath)) return;
            // Permissions are tightened before the contents are read.
            TightenPermissions(FilePath);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
            if (loaded != null)
                foreach (var kv in loaded) _cache[kv.Key] = kv.Value ?? "";
        }
        catch (Exception ex)
        {
            Console.WriteLine("[secrets] could not read the password file: " + ex.Message);
            // The file is moved aside, as settings.json is, so the next save cannot erase the
            // passwords in it; where it cannot be moved, nothing is saved over it.
            try { File.Move(FilePath, Settings.AppSettings.AsidePath(FilePath)); }
            catch { _loadFailed = true; }
        }
    }

    static void Save()
    {
        if (_loadFailed)
        {
            Console.WriteLine("[secrets] not saving: the existing password file could not be read nor moved aside");
            return;
        }
        // Write through a private temp file + rename, so the file is never
        // seen half-written and the new file is created with mode 0600.
        var tmp = FilePath + ".tmp-" + Environment.ProcessId;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_cache, new JsonSerializerOptions { WriteIndented = true });
            var opts = new FileStreamOptions
            {
                Mode = FileMode.Create,     // fresh tmp file — size can never be stale
                Access = FileAccess.Write,
                Share = FileShare.None
            };
            if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(tmp, opts))
            {
                stream.Write(bytes);
                // Forces the bytes to storage before the rename makes them the live file.
                stream.Flush(flushToDisk: true);
            }
            File.Move(tmp, FilePath, overwrite: true);
            // UnixCreateMode applies only to a newly created file, so a leftover temp file keeps
            // its old mode. The mode is therefore set again after the move.
            TightenPermissions(FilePath);
        }
        catch (Exception ex)
        {
            // On failure the temp file is removed, and the existing password file is left as it
            // was.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            Console.WriteLine("[secrets] could not save the password file: " + ex.Message);
        }
    }

    /// <summary>0600 because this is a password store — matches how sshd and
    /// most credential files behave, and keeps other local users out.</summary>
    static void TightenPermissions(string path)
    {
        // Windows file permissions are left untouched.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Changes the mode only when it differs from 0600.
            if (File.GetUnixFileMode(path) != (UnixFileMode.UserRead | UnixFileMode.UserWrite))
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }
}
