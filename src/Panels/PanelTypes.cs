using ZaldeDor.Platform;

namespace ZaldeDor.Panels;

/// <summary>What a User Apps item is, which decides how it opens.</summary>
public enum LaunchKind { App, Folder, File }

/// <summary>The kind of input an Input Visualizer binding is made of.</summary>
public enum InputVizGestureType { MouseButton, MouseWheel, MouseChord, KeyboardCombo }

/// <summary>Icon names to files, through the one shared <see cref="IconIndex"/>.</summary>
public static class IconResolver
{
    public static string? Resolve(string? iconName) => IconIndex.Lookup(iconName);
}

/// <summary>Sizes the panels share with the metrics they draw.</summary>
public static class PanelDeps
{
    /// <summary>Samples in a metric graph: one a second, as the metric rings keep them.</summary>
    public const int HistoryLength = LinuxMetrics.HistoryLength;
}
