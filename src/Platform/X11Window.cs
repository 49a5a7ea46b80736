using System;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// A top-level window as the X server sees it, with the properties the window-picker UI needs.
    /// </summary>
    public sealed record X11Window
    {
        /// <summary>The X window id.</summary>
        public required nint Id { get; init; }

        /// <summary>The window title.</summary>
        public string Title { get; init; } = "";

        /// <summary>The WM_CLASS instance part.</summary>
        public string WmInstance { get; init; } = "";

        /// <summary>The WM_CLASS class part.</summary>
        public string WmClass { get; init; } = "";

        /// <summary>The owning process id, or <c>-1</c> if unknown.</summary>
        public int Pid { get; init; } = -1;

        /// <summary>The virtual desktop/workspace number, or <c>-1</c> if unknown.</summary>
        public int Desktop { get; init; } = -1;

        /// <summary>True if the window is hidden (iconified).</summary>
        public bool Hidden { get; init; }

        /// <summary>True if the window is maximised.</summary>
        public bool Maximised { get; init; }

        /// <summary>
        /// The window icon as packed ARGB pixels in row-major order, or <c>null</c> if there is none.
        /// </summary>
        public uint[]? IconArgb { get; init; }

        /// <summary>Width of <see cref="IconArgb"/> in pixels.</summary>
        public int IconWidth { get; init; }

        /// <summary>Height of <see cref="IconArgb"/> in pixels.</summary>
        public int IconHeight { get; init; }

        /// <summary>
        /// The title, falling back to the WM class, then a placeholder; for list display.
        /// </summary>
        public string Label
        {
            // Computed on every read. Because the properties are init-only, the result never
            // changes after construction.
            get
            {
                // Whitespace-only text counts as missing, so a title of "   " falls through to the
                // class. The instance part is never used for the label.
                if (!string.IsNullOrWhiteSpace(Title)) return Title;
                if (!string.IsNullOrWhiteSpace(WmClass)) return WmClass;
                // The placeholder means the label is never empty, so ToString always has text
                // after the id. For example, Id 0x3A00007 with no title or class gives "0x3a00007
                // (untitled window)".
                return "(untitled window)";
            }
        }

        /// <inheritdoc/>
        public override string ToString() => $"0x{Id.ToInt64():x} {Label}";
    }
}
