namespace ZaldeDor.Behaviour;

/// <summary>The resources SystemPressureMonitor meters.</summary>
internal enum PressureKind { Cpu, Disk, Memory, Gpu }
