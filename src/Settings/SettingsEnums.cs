namespace ZaldeDor.Settings;

/// <summary>AppSettings.IdleFloaterAnimationMode: the IdleAnimator's styles, in the Settings list's order.</summary>
public enum IdleAnimMode { Bounce, Insane, Geometric, Fractal, Draw, Comet, Orbit, Melt, LetterFall, Matrix, Pendulum, MinorityReport, Broken, Mixed }

/// <summary>AppSettings.SortMode: the Open Apps orders, as OpenAppsContent's Sort numbers them.</summary>
public enum SortMode { Native, Alphabetical, MostRecent, MostFrequent, Stable, GroupedByFolderPath, GroupedFolderPathLocked }

/// <summary>AppSettings.OappsWidgetPlacement: where widgets sit among the Open Apps icons.</summary>
public enum OappsWidgetPlacement { Auto, Front, Back }
