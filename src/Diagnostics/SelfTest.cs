using System;
using System.Net.Http;
using System.Net.Sockets;
using ZaldeDor.Clients;
using ZaldeDor.Clients.Voice;
using ZaldeDor.Encryption;
using ZaldeDor.NamePro;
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

    private static void Check(string what, bool ok, string? detail = null)
    {
        // detail is printed only on failure, after an arrow.
        if (ok) { _pass++; Console.WriteLine($"  PASS  {what}"); }
        else    { _fail++; Console.WriteLine($"  FAIL  {what}" + (detail == null ? "" : "  -> " + detail)); }
    }
}
