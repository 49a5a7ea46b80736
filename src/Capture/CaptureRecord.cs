/*
 * Holds the metadata of one saved capture (file, type, size, optional comment) and builds its
 * display strings from it.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Capture
{
    public sealed class CaptureRecord
    {
        /// <summary>
        /// Each new record gets a fresh GUID string as its Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string FilePath { get; set; } = "";
        public DateTime Timestamp { get; set; } = DateTime.Now;       // when saved (capture-moment timestamp)
        public string Type { get; set; } = "Screenshot";              // "Screenshot" | "Record GIF"
        public string Comment { get; set; } = "";                     // user label
        public string Duration { get; set; } = "";                    // video recordings: e.g. "0:24"
        public int Width { get; set; }
        public int Height { get; set; }
        public long FileSizeBytes { get; set; }
        public bool HasWatermark { get; set; }

        public string TimestampString => Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Uses Comment when it is non-empty, otherwise the file's name. For example, Type
        /// "Screenshot" with FilePath "/pics/a.png" and no comment gives "Screenshot - a.png (…)".
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Comment)
            ? $"{Type} - {Path.GetFileName(FilePath)} ({TimestampString})"
            : $"{Type} - {Comment} ({TimestampString})";
    }
}
