namespace ZaldeDor.Capture;

/// <summary>An outside program a capture feature runs is not installed; the message says how to get it.</summary>
public sealed class CaptureToolMissingException(string tool, string debianPackage, string feature)
    : Exception($"{feature} needs {tool}, which is not installed. Install it with: sudo apt install {debianPackage}");
