using System.ComponentModel;
using System.Diagnostics;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Panels;

/// <summary>
/// Executes a desktop entry's Exec line through the normal process path.
///
/// The Exec line is tokenised per the Desktop Entry spec and the process
/// is started with the user's home directory as its working directory.
/// Where the entry wants a terminal, the first terminal emulator found on
/// PATH is used.
/// </summary>
public static class AppLauncher
{
    /// <summary>
    /// Outcome of a launch attempt, so the caller can report honestly
    /// rather than pretending a click always works.
    /// </summary>
    public sealed record Result(bool Ok, string Message, int Pid = -1);

    /// <summary>
    /// Launches an entry's primary action.
    /// </summary>
    /// <param name="forceNewInstance">
    /// Ask the toolkit for a fresh process. GTK applications normally route
    /// a second launch back to the already-running one; that is right for an
    /// application launcher (and matches what a panel would do) but wrong for
    /// testing, so the test window turns it off.
    /// </param>
    public static Result Launch(DesktopEntry entry, bool forceNewInstance = false)
    {
        string exec = entry.ExecCommand();
        if (string.IsNullOrWhiteSpace(exec))
        {
            return new Result(false, "entry has no runnable Exec line");
        }

        var argv = DesktopEntry.Tokenise(exec);
        // An Exec line of only whitespace after tokenising, or one whose tokens were all dropped,
        // ends here, so argv[0] below is always present.
        if (argv.Count == 0)
        {
            return new Result(false, "Exec line tokenised to nothing");
        }

        // Choose the program and arguments. Terminal entries are wrapped the
        // same way xdg-terminal-exec style helpers work: the terminal runs the
        // command after an -e marker.
        string program;
        List<string> arguments;

        // Terminal entries never check argv[0] on PATH; a missing command only shows up inside the
        // terminal window, and the result still reports success.
        if (entry.Terminal)
        {
            var terminal = Terminals.FirstOrDefault(OnPath);
            if (terminal is null)
            {
                return new Result(false, "entry needs a terminal and none was found");
            }
            program = terminal;
            // The terminal receives the tokenised command as separate arguments after -e, so
            // quoting from the Exec line survives without re-joining it into one string.
            arguments = new List<string> { "-e" };
            arguments.AddRange(argv);
        }
        else
        {
            program = argv[0];
            arguments = argv.Skip(1).ToList();
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = program,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                // HOME as the working directory: many entries assume a sane
                // cwd, and inheriting CymeRex's own would vary per session.
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };
            foreach (string a in arguments)
            {
                psi.ArgumentList.Add(a);
            }
            if (forceNewInstance)
            {
                // GTK honours this to start a separate process rather than hand
                // the activation to a resident one.
                psi.Environment["GDK_SINGLE_INSTANCE"] = "0";
            }

            var process = Process.Start(psi);
            if (process is null)
            {
                return new Result(false, "Process.Start returned nothing");
            }
            int pid = -1;
            try
            {
                pid = process.Id;
            }
            catch
            {
                // Already gone or short-lived; the pid stays -1.
            }
            // Runs even when the pid could not be read, so the watchdog may receive -1.
            WaitWatchdog.WatchLaunch(pid, entry.Name);
            // Disposing releases only this handle; the child keeps running, and nothing here waits
            // for it.
            process.Dispose();
            return new Result(true, "started " + program, pid);
        }
        catch (Win32Exception ex)
        {
            return new Result(false, "could not start " + program + ": " + ex.Message);
        }
        catch (Exception ex)
        {
            return new Result(false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Order is priority: the first entry found on PATH wins, so the generic alternative comes
    /// first and xterm is the last resort.
    /// </summary>
    private static readonly string[] Terminals =
    {
        "x-terminal-emulator", "gnome-terminal", "konsole",
        "xfce4-terminal", "alacritty", "kitty", "foot", "xterm",
    };

    /// <summary>
    /// Opens an interactive terminal emulator window, optionally with a
    /// working directory. There is no command to run -- the emulator is just
    /// launched so the user gets a shell.
    /// </summary>
    public static Result OpenTerminal(string? workingDirectory = null)
    {
        var terminal = Terminals.FirstOrDefault(OnPath);
        if (terminal is null)
        {
            return new Result(false, "no terminal emulator found on PATH");
        }

        // HOME as the working directory, matching what Launch does for
        // application entries -- unless the caller passed an existing
        // directory.
        var cwd = workingDirectory;
        // A null, empty or nonexistent directory falls back to HOME rather than failing the
        // launch.
        if (string.IsNullOrEmpty(cwd) || !Directory.Exists(cwd))
        {
            cwd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = terminal,
                UseShellExecute = false,
                WorkingDirectory = cwd,
            };

            var process = Process.Start(psi);
            if (process is null)
            {
                return new Result(false, terminal + " did not start");
            }

            int pid = -1;
            try
            {
                pid = process.Id;
            }
            catch
            {
                // Already gone or short-lived; the pid stays -1.
            }

            process.Dispose();
            return new Result(true, "opened " + terminal + " in " + cwd, pid);
        }
        catch (Exception ex)
        {
            return new Result(false, "could not start " + terminal + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A name containing a slash is checked as a path as given; a bare name is looked for in each
    /// PATH directory, skipping empty segments. Only existence is tested, not whether the file is
    /// executable.
    /// </summary>
    private static bool OnPath(string cmd)
    {
        if (cmd.Contains('/'))
        {
            return File.Exists(cmd);
        }
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return path.Split(':', StringSplitOptions.RemoveEmptyEntries)
                   .Any(d => File.Exists(Path.Combine(d, cmd)));
    }
}
