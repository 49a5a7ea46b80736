using Xunit;

namespace CymeRex.Tests;

// The X server and the classes' connections to it are shared by the whole test process.
[CollectionDefinition("X11", DisableParallelization = true)]
public class X11Collection { }
