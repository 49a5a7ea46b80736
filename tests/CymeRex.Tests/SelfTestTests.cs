using ZaldeDor.Diagnostics;
using Xunit;

namespace CymeRex.Tests;

// Console.Out is process-wide, so tests that redirect it share one collection and never run at once.
[Collection("Console")]
public class SelfTestTests
{
    [Fact]
    public void Run_passes_with_every_answer_explained()
    {
        var original = Console.Out;
        var captured = new StringWriter();
        try
        {
            // Whatever the desktop affords, each capability and feature gets a definite, explained answer.
            Console.SetOut(captured);
            Assert.True(SelfTest.Run(), captured.ToString());
        }
        finally { Console.SetOut(original); }
        var output = captured.ToString();
        Assert.Contains("  PASS  capability probe describes the desktop", output);
        Assert.Contains("  PASS  feature summary", output);
        Assert.DoesNotContain("  FAIL  ", output);
    }
}
