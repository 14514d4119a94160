namespace Switchboard.Core;

// Takes the current picture of the machine. Calls are serialised, since the
// firewall and port lookups behind them are shared.
public static class Scanner
{
    // The most recent snapshot, whoever asked for it.
    public static volatile Snapshot? Latest;

    private static readonly object Gate = new();

    // connections also collects sockets that are not listening.
    // waitForFirewall lets the firewall lookup wait for the service to answer.
    public static Snapshot Take(bool connections, bool waitForFirewall = false)
    {
        if (Paths.Demo) return Latest = Demo.Snapshot();

        lock (Gate)
        {
            Firewall.Refresh(waitForFirewall);
            SystemPorts.Refresh();
            Dictionary<int, Proc> procs = Procs.All();
            // The callback tells the table reader which PIDs host several services, so it can look
            // up the owning module for those sockets.
            List<Sock> socks = IpTables.Read(pid => procs.TryGetValue(pid, out Proc? p) && p.Services.Count > 1);

            // Only the processes that are actually going to be shown get the
            // slow lookups, done in parallel up front.
            List<Proc> subject = socks
                .Where(s => s.Listening || connections)
                .Select(s => s.Pid).Distinct()
                .Select(pid => procs.GetValueOrDefault(pid))
                .Where(p => p is not null && !p.Detailed)
                .ToList()!;
            // With one process the parallel loop is not worth its cost; Detail is called again per
            // socket below and does the work there.
            if (subject.Count > 1)
                Parallel.ForEach(subject, new ParallelOptions { MaxDegreeOfParallelism = 6 }, p => Procs.Detail(p));

            Snapshot snap = new()
            {
                Ts = Fmt.Now,
                Procs = procs,
                Elevated = Environment.IsPrivilegedProcess,
                ActiveProfiles = Firewall.ActiveProfiles,
                FirewallNote = Firewall.Note,
                WithConnections = connections,
            };

            HashSet<string> seen = new();
            foreach (Sock s in socks)
            {
                // The process can exit between listing processes and reading sockets; a
                // placeholder keeps its sockets visible.
                if (!procs.TryGetValue(s.Pid, out Proc? proc))
                    proc = new Proc { Pid = s.Pid, Name = "(no longer running)", Detailed = true };

                if (s.Listening)
                {
                    Procs.Detail(proc);
                    (Reach reach, string adapter) = SystemPorts.ReachOf(s);
                    Listener l = new()
                    {
                        Sock = s, Proc = proc, Service = ServiceOf(s, proc),
                        Reach = reach, Adapter = adapter,
                        Firewall = Firewall.Judge(s, proc), Explain = SystemPorts.Explain(s, proc, procs),
                    };
                    // The same listener can appear more than once in the tables; the key keeps
                    // one. Connection keys are prefixed so they cannot collide with listener keys.
                    if (seen.Add(l.Key)) snap.Listeners.Add(l);
                }
                else if (connections && s.State is not (1 or 11 or 12))
                {
                    // Sockets that are closed or on their way out are left out.
                    Procs.Detail(proc);
                    Conn c = new() { Sock = s, Proc = proc, Service = ServiceOf(s, proc) };
                    if (seen.Add("c|" + c.Key)) snap.Connections.Add(c);
                }
            }

            Latest = snap;
            return snap;
        }
    }

    // A process hosting several services names the one that owns the socket
    // where it can, and otherwise lists them all.
    private static string ServiceOf(Sock s, Proc p)
    {
        if (p.Services.Count == 0) return "";
        if (p.Services.Count == 1) return Label(p.Services[0]);

        // Only used when the socket names its owning module and it matches a hosted service by
        // name, ignoring case.
        if (s.Module is not null &&
            p.Services.FirstOrDefault(v => v.Name.Equals(s.Module, StringComparison.OrdinalIgnoreCase)) is { } named)
            return Label(named);

        return "One of: " + string.Join(", ", p.Services.Select(Label));
    }

    public static string Label(Svc v) =>
        v.Display.Equals(v.Name, StringComparison.OrdinalIgnoreCase) ? v.Name : v.Display + " (" + v.Name + ")";
}
