/*
 * Starts the diagnostic log, then applies the language setting; each step is guarded so a failure
 * is printed and does not block the other.
 */
using System;

namespace ZaldeDor.Info;

// Boot hook for the Info module.
public static class InfoStartup
{
    public static void Init()
    {
        try { DiagnosticLog.Start(); }
        catch (Exception ex) { Console.WriteLine("[info] diagnostic log did not start: " + ex.Message); }
        try { Localizer.FollowSettings(); }
        catch (Exception ex) { Console.WriteLine("[info] language did not load: " + ex.Message); }
    }
}
