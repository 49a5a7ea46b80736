using System;
using System.Net.Http;
using System.Net.Sockets;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using MailKit.Net.Smtp;
using MimeKit;

namespace ZaldeDor.Diagnostics;

/// <summary>
/// Runtime self-checks that drive the CODE PATHS directly (not windows).
/// Prints PASS/FAIL per check and counts the results.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Counters are static and never reset here, so running the checks twice adds to the earlier
    /// totals.
    /// </summary>
    private static int _pass, _fail;

    /// <summary>
    /// The capability checks behind --selftest: the platform probe and the feature gate. An
    /// unavailable capability or feature passes as long as it says why; a check fails only when it
    /// throws or gives no answer. True when nothing failed.
    /// </summary>
    public static bool Run()
    {
        Console.WriteLine("CymeRex self-test");
        Try("capability probe describes the desktop", () => Capabilities.Describe().Contains("backend"));
        foreach (var c in Capabilities.All)
            Try($"capability {c} has a reason", () => Capabilities.Reason(c) is { Length: > 0 } r && r != "not probed");
        foreach (var f in FeatureGate.AllFeatures)
            Try($"feature {f} is shown or says why not",
                () => FeatureGate.IsAvailable(f) || FeatureGate.WhyUnavailable(f) is { Length: > 0 } why && why != "available");
        Try("feature summary", () => FeatureGate.Summary().Length > 0);
        Console.WriteLine($"  {_pass} passed, {_fail} failed");
        return _fail == 0;
    }

    private static void Try(string what, Func<bool> ok)
    {
        // A check that throws counts as failed, with the exception as its detail.
        try { Check(what, ok()); }
        catch (Exception ex) { Check(what, false, ex.GetType().Name + ": " + ex.Message); }
    }

    private static void Check(string what, bool ok, string? detail = null)
    {
        // detail is printed only on failure, after an arrow.
        if (ok) { _pass++; Console.WriteLine($"  PASS  {what}"); }
        else    { _fail++; Console.WriteLine($"  FAIL  {what}" + (detail == null ? "" : "  -> " + detail)); }
    }
}
