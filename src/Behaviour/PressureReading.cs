// SystemPressure.cs - evidence the status stars act on when  Self-repair breaks
// something (CPU / memory / disk; GPU only if it's measurable).

using System.Text.Json;

namespace ZaldeDor.Behaviour;

/// <summary>
/// One resource reading; Label maps every kind other than CPU, Disk and Memory to "GPU".
/// </summary>
internal sealed class PressureReading
{
    internal PressureKind Kind;
    internal double Percent;
    internal string? TopProcess;
    internal string Label => Kind switch { PressureKind.Cpu => "CPU", PressureKind.Disk => "Disk", PressureKind.Memory => "Memory", _ => "GPU" };
    /// <summary>
    /// Starts empty rather than null, so it can be read before any samples exist.
    /// </summary>
    internal double[] History = [];
}
