using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Switchboard.Core;
using Switchboard.Ui;

namespace Switchboard;

/// <summary>
/// The command line modes Switchboard has. There is no console window (WinExe), so the modes
/// that print do a console attach first.
/// </summary>
public static class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    [STAThread]
    public static int Main(string[] args)
    {
        string action = Arg(args, "--helper");
        bool prints = args.Contains("--port") || args.Contains("--list");
        if (action == null && !prints && !args.Contains("--uninstall")) return new App().Run();

        if (prints) AttachConsole(-1);
        // Forgetting the notification registration uses nothing the licence sells, so an
        // uninstaller run after the trial still cleans up; the gate holds for every other mode.
        if (args.Contains("--uninstall")) { Toasts.Forget(); return 0; }
        if (!Licensing.Full) { Say(Licensing.Status.Message); return 1; }
        if (action != null) return Helper(action, args);
        if (args.Contains("--list"))
        {
            var listeners = Scanner.Take(false, true).Listeners
                .Select(l => Export.ListenerHeaders.Zip(Export.Row(l)).ToDictionary(c => c.First, c => c.Second));
            Say(JsonSerializer.Serialize(listeners, Pretty));
            return 0;
        }
        if (!int.TryParse(Arg(args, "--port"), out int port) || port is < 1 or > 65535)
        {
            Say("A port is a whole number from 1 to 65535.");
            return 1;
        }
        Say(Lookup.Answer(Scanner.Take(false, true), port).Text);
        return 0;
    }

    internal static string Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Null when the flag is missing or is the last argument, so a flag with no value reads as
        // absent.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    static void Say(string text)
    {
        Log.Write(text);
        try { Console.OutputEncoding = Encoding.UTF8; Console.WriteLine(text); } catch { }
    }

    /// <summary>
    /// The administrator side of a stop. Checks the target is still the same process before
    /// touching it: PIDs get reused, and ending the wrong one is the real way this goes wrong.
    /// </summary>
    static int Helper(string action, string[] args)
    {
        int i = Array.IndexOf(args, "--helper");
        // Skips "--helper" and the action after it; the remaining values are positional.
        var rest = args[(i + 2)..];
        switch (action)
        {
            case "ctrl-c":
                if (rest.Length >= 2 && int.TryParse(rest[0], out int cp) && long.TryParse(rest[1], out long ct))
                    return Stopper.CtrlCHelper(cp, ct);
                break;
            case "close":
            case "end":
                if (rest.Length >= 2 && int.TryParse(rest[0], out int tpid) && long.TryParse(rest[1], out long tstart))
                {
                    // Ending a process outside ours needs debug privilege switched on inside it.
                    if (Environment.IsPrivilegedProcess)
                    {
                        try { System.Diagnostics.Process.EnterDebugMode(); } catch { }
                    }
                    // Exit code 5 means the PID is gone or now belongs to a process whose start
                    // time differs by more than 5 from the one the caller saw.
                    if (!Procs.All().TryGetValue(tpid, out var p) || Math.Abs(p.Started - tstart) > 5)
                        return 5;
                    Procs.Detail(p);
                    // Only "end" forces; "close" asks the process to close and waits up to 6000.
                    var outcome = action == "end" ? Stopper.ForceEnd(p) : Stopper.AskToClose(p, 6000);
                    Log.Write($"As administrator, {action} {p.Name} (PID {tpid}): {outcome.Result} - {outcome.Message}");
                    return Stopper.Code(outcome);
                }
                break;
            case "stop-service":
                if (rest.Length >= 1)
                {
                    var outcome = Stopper.StopService(rest[0], 20000);
                    Log.Write($"As administrator, stop service {rest[0]}: {outcome.Result} - {outcome.Message}");
                    return Stopper.Code(outcome);
                }
                break;
        }
        // Exit code 1 covers an unknown action or arguments that are missing or don't parse.
        return 1;
    }

    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, IncludeFields = true };
}
