using Xunit;

// One X server, one pointer and one keyboard serve every test: tests of different collections
// moving the pointer or raising windows at once would disturb each other, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeRex.Tests;

// The X server and the classes' connections to it are shared by the whole test process.
[CollectionDefinition("X11", DisableParallelization = true)]
public class X11Collection { }
