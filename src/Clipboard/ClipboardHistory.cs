using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldeDor.Settings;

namespace ZaldeDor.Clipboard;

/// <summary>
/// Clipboard history: remembers text *and images*, including screenshots that
/// were put on the clipboard.
///
/// Kept across restarts in clipboard.json in the config directory. Images are
/// stored as separate files under the data directory so the JSON stays small.
/// It records everything, like any other clipboard manager. This means a
/// password that was copied once really does land in this file, because there
/// is no way to tell a password from any other text.
/// Pinned entries survive Clear.
/// </summary>
public sealed class ClipboardHistory
{
    public static ClipboardHistory Instance { get; } = new();

    public event Action? Changed;
    public List<ClipboardEntry> Entries { get; private set; } = new();
    public int Max { get; set; } = 100;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string StorePath =>
        Path.Combine(AppSettings.ConfigDirectory(), "clipboard.json");
    public static string ImageDir
    {
        get
        {
            string d = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A relative XDG_DATA_HOME is treated as unset, as the XDG base directory rules
            // require, so the images fall back to ~/.local/share.
            if (string.IsNullOrWhiteSpace(d) || !Path.IsPathRooted(d))
                d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(d, "cymerex", "clipboard");
        }
    }

    private ClipboardHistory() { Load(); }

    private DispatcherTimer? _saveTimer;
    private bool _savePending;
    private X11ClipboardWatcher? _watcher;

    // ---- how new clipboard content is noticed ----
    //
    // Avalonia's clipboard has no change notification, so CymeRex asks X11 directly
    // (XFixes selection-owner-change - see X11ClipboardWatcher) and reads the
    // clipboard only once the ownership has settled.
    private IClipboard? _clipboard;
    private DispatcherTimer? _settle;

    /// <summary>Track clipboard changes. Idempotent: safe to call again with a
    /// fresh clipboard handle - the existing watcher is kept, never stacked.</summary>
    public void Start(IClipboard clipboard)
    {
        _clipboard = clipboard;
        // The handle is replaced before the early return, so later reads use the fresh clipboard
        // even though the watcher is kept.
        if (_watcher != null) return;

        _watcher = new X11ClipboardWatcher();
        // The X event says *something* changed. Once the storm (owner switching,
        // Super+V, ...) stops, read the settled content once. Restarting the timer
        // on every event is deliberate: a copy that is immediately replaced must
        // never become an entry at all.
        _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // Stopping first makes each settled burst cause exactly one read.
        _settle.Tick += async (_, _) => { _settle.Stop(); await Track(); };
        // DispatcherTimer belongs to the UI thread, so restarting it is posted there.
        _watcher.OwnerChanged += () => Dispatcher.UIThread.Post(() => { _settle.Stop(); _settle.Start(); });

        Console.WriteLine("[clipboard] " + (_watcher.Start()
            ? "watching CLIPBOARD ownership (XFixes)"
            : "NOT watching: " + _watcher.Status));
    }

    private async Task Track()
    {
        if (_clipboard == null) return;
        try
        {
            ClipboardEntry? entry = null;
            string? text = null;
            try { text = await _clipboard.TryGetTextAsync(); }
            catch { /* clipboard owned by a process that vanished mid-read */ }

            // Whitespace-only text counts as no text, so the clipboard is then checked for an
            // image.
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Oversized text is dropped whole, not truncated, and no image is tried in its
                // place.
                if (text.Length > 50000) return;      // don't store novels
                entry = new ClipboardEntry { Kind = "text", Text = text };
            }
            else
            {
                Bitmap? bmp = null;
                try { bmp = await _clipboard.TryGetBitmapAsync(); }
                catch { /* not an image, or the former owner left mid-read */ }
                if (bmp == null) return;
                using var ownedBmp = bmp;
                var s = bmp.PixelSize;
                // The product is taken as long: 50000×50000 is 2.5 billion, which would overflow
                // int and could slip past the limit.
                if (s.Width <= 0 || s.Height <= 0 || (long)s.Width * s.Height > 40_000_000) return; // sanity: ~40 MP

                using var ms = new MemoryStream();
                bmp.Save(ms);
                byte[] png = ms.ToArray();
                string hash = Convert.ToHexString(SHA1.HashData(png));

                // Reuse an already-stored file with the same content (a pinned
                // screenshot that's copied again shouldn't triple on disk).
                var same = Entries.FirstOrDefault(e => e.IsImage && e.Hash == hash);
                // The stored file is reused only while it still exists. Otherwise the image is
                // written again, so the new entry never points at a missing file.
                if (same != null && File.Exists(same.ImagePath))
                    entry = new ClipboardEntry { Kind = "image", Hash = hash, ImagePath = same.ImagePath,
                        Width = same.Width, Height = same.Height, Pinned = same.Pinned };
                else
                {
                    Directory.CreateDirectory(ImageDir);
                    // Seconds alone could collide for two copies in the same second. The first 8
                    // hex characters of the SHA-1 keep those names apart.
                    string path = Path.Combine(ImageDir, $"clip_{DateTime.Now:yyyyMMdd_HHmmss}_{hash[..8]}.png");
                    File.WriteAllBytes(path, png);
                    entry = new ClipboardEntry { Kind = "image", Hash = hash, ImagePath = path,
                        Width = s.Width, Height = s.Height };
                }
            }

            // Same as the head? Nothing to record. Note the head only counts if it
            // is unpinned: copying what you just marked Pinned is still news.
            var head = Entries.FirstOrDefault(e => !e.Pinned);
            if (head != null && head.SameAs(entry)) return;
            // Otherwise move an identical older entry to the top rather than keep
            // a second copy: copying A, B, A-again keeps two entries, with the
            // most recent A first. Pinned state survives the move: copying
            // yesterday's pinned snippet should not strip the pin off it.
            var prior = Entries.FirstOrDefault(e => e.SameAs(entry));
            // Taking over the prior entry's Id keeps anything that refers to the entry by Id
            // pointing at it after the move to the top.
            if (prior != null) { Entries.Remove(prior); entry.Pinned = prior.Pinned; entry.Id = prior.Id; }
            Entries.Insert(0, entry);
            Trim();
            ScheduleSave();
            Console.WriteLine($"[clipboard] + {(entry.IsImage ? $"image {entry.Width}x{entry.Height}" : $"{entry.Text.Length} chars")}  ({Entries.Count} kept)");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[clipboard] track failed: " + ex.Message);
        }
    }

    public IEnumerable<string> Texts() => Entries.Where(e => !e.IsImage).Select(e => e.Text);

    public void Remove(ClipboardEntry e)
    {
        if (!Entries.Remove(e)) return;   // missing: already gone - don't burn a disk write on it
        DeleteImage(e);
        ScheduleSave();
        Changed?.Invoke();
    }

    public void SetPinned(ClipboardEntry e, bool pinned)
    {
        e.Pinned = pinned;
        Trim();   // unpinning (or a lowered Max) can push the count past Max right away
        ScheduleSave(); Changed?.Invoke();
    }

    /// <summary>Pin/unpin a selection together: a single call with a single
    /// save and notification, not one per entry.</summary>
    public void SetPinned(IEnumerable<ClipboardEntry> many, bool pinned)
    {
        foreach (var e in many) e.Pinned = pinned;
        Trim();
        ScheduleSave(); Changed?.Invoke();
    }

    /// <summary>Clear: wipes unpinned entries.</summary>
    public void ClearUnpinned()
    {
        // ToList takes a snapshot, because removing from Entries while enumerating it would throw.
        foreach (var e in Entries.Where(e => !e.Pinned).ToList()) { Entries.Remove(e); DeleteImage(e); }
        ScheduleSave(); Changed?.Invoke();
    }

    /// <summary>Trim to the history limit - unpinned only.</summary>
    private void Trim()
    {
        // A Max of zero or below still keeps one unpinned entry. With Max 100 and 103 unpinned
        // entries, the three oldest go, because Entries runs newest first.
        int keep = Math.Max(1, Max);
        var unpinned = Entries.Where(e => !e.Pinned).ToList();
        // When two trimmed entries share an image file, the file survives the first removal and is
        // deleted with the last one.
        for (int i = keep; i < unpinned.Count; i++) { Entries.Remove(unpinned[i]); DeleteImage(unpinned[i]); }
    }

    /// <summary>Only delete an image file once no entry references it any more — a
    /// pinned entry can share its content (and therefore its path) with one that
    /// gets cleared, and deleting unconditionally would break the pinned copy.</summary>
    private void DeleteImage(ClipboardEntry e)
    {
        if (!e.IsImage || string.IsNullOrEmpty(e.ImagePath)) return;
        if (Entries.Any(o => !ReferenceEquals(o, e) && o.ImagePath == e.ImagePath)) return;
        try { if (File.Exists(e.ImagePath)) File.Delete(e.ImagePath); } catch { }
    }

    /// <summary>Put selected entry(ies) back on the clipboard.</summary>
    public async Task<string> CopyBack(IList<ClipboardEntry> sel)
    {
        if (_clipboard == null) return "no clipboard";
        var texts  = sel.Where(e => !e.IsImage).Select(e => e.Text).ToList();
        var images = sel.Where(e => e.IsImage).ToList();
        try
        {
            // A picture is only put back when the selection is one image and no text. Any text in
            // the selection takes precedence.
            if (texts.Count == 0 && images.Count == 1)
            {
                if (!File.Exists(images[0].ImagePath)) return "that image file is gone";
                using var bmp = new Bitmap(images[0].ImagePath);
                await _clipboard.SetBitmapAsync(bmp);
                return $"Image {images[0].Width}×{images[0].Height} copied back to clipboard.";
            }
            if (texts.Count > 0)
            {
                await _clipboard.SetTextAsync(string.Join(Environment.NewLine, texts));
                return texts.Count == 1 ? "Copied back to clipboard."
                    : $"{texts.Count} entries copied, one after another." +
                      (images.Count > 0 ? $" ({images.Count} image{(images.Count == 1 ? "" : "s")} left out - the clipboard holds one thing at a time.)" : "");
            }
            return "Select one image at a time to copy a picture back.";
        }
        catch (Exception ex) { return "copy failed: " + ex.Message; }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(StorePath))
                Entries = JsonSerializer.Deserialize<List<ClipboardEntry>>(File.ReadAllText(StorePath), Json) ?? new();
        }
        catch (Exception ex) { Console.WriteLine("[clipboard] ignoring unreadable history: " + ex.Message); }
    }

    // Debounced: marking a batch fires a pin/unpin per click, and writing
    // clipboard.json synchronously on each one would hitch the UI thread.
    private const int SaveWindowMs = 1500;

    private void ScheduleSave()
    {
        _savePending = true;
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SaveWindowMs) };
            _saveTimer.Tick += (_, _) => Flush();
        }
        // A running timer is not restarted, so a burst of changes is written at most 1500 ms after
        // its first change rather than being put off while changes keep coming.
        if (!_saveTimer.IsEnabled) _saveTimer.Start();
    }

    /// <summary>Write now if a save is pending, so pending changes land on disk
    /// without waiting out the timer.</summary>
    public void Flush()
    {
        // Stopping the timer keeps a tick from following an explicit Flush with an empty write.
        _saveTimer?.Stop();
        if (!_savePending) return;
        // Cleared before the write, so a failed save is only retried when the next change
        // schedules another one.
        _savePending = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Writing to a temporary file and then moving it over clipboard.json means a crash
            // mid-write leaves the previous history whole.
            string tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Entries, Json));
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex) { Console.WriteLine("[clipboard] save failed: " + ex.Message); }
    }
}
