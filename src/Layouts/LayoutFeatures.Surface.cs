using ZaldeDor.Surface;

namespace ZaldeDor.Layouts;

// The one member that names the surface's class, kept apart so that the rest of LayoutFeatures, and
// the panel host that hooks its title bars through it, build without CymeRexSurface.
public sealed partial class LayoutFeatures
{
    public LayoutFeatures(CymeRexSurface surface) : this(surface, surface) { }
}
