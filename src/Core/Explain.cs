using System.Net;
using System.Text;

namespace Switchboard.Core;

/// <summary>Names for remote addresses, looked up in the background and cached.</summary>
public static class Rdns
{
    /// <summary>Bumps as answers land, so the screen repaints without asking.</summary>
    public static volatile int Revision;

    /// <summary>Teaches the screen a name it did not have to look up.</summary>
    public static void Preset(IPAddress a, string name) => Cache[a] = (name, Environment.TickCount64);

    public static string Name(IPAddress? a)
    {
        if (a is null) return "";
        // Loopback and the any-address get fixed text and never reach the cache or DNS.
        if (IPAddress.IsLoopback(a)) return "this PC";
        if (a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any)) return "";
        // Misses expire after ten minutes and names after six hours, so a host that gains a name
        // is asked again reasonably soon.
        if (Cache.TryGetValue(a, out var v) && Environment.TickCount64 - v.at < (v.name == "" ? NegativeTtl : PositiveTtl))
            return v.name;
        // When the cache entry is stale or absent, v.name is the stale name or null; the caller
        // gets that while a lookup runs.
        if (!Enabled || !Pending.TryAdd(a, 0)) return v.name ?? "";       // a lookup per address still in flight, or turned off
        Task.Run(async () =>
        {
            // At most four lookups run at once; the rest wait on the semaphore.
            await Slots.WaitAsync();                                        // a connection with a hundred addresses does not file a hundred lookups at once
            var name = "";                                                  // "" caches "no name": most private addresses have none, and asking again every second teaches us nothing
            try
            {
                // Each lookup gives up after six seconds and is then cached as a miss.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var he = await Dns.GetHostEntryAsync(a.ToString(), cts.Token);
                if (!IPAddress.TryParse(he.HostName, out _)) name = he.HostName; // an address answering as a name is no better than the dotted form
            }
            catch { }                                                       // no name is an answer too
            finally
            {
                Slots.Release();
                // The cache is written before the address leaves Pending, so a caller never sees
                // neither and starts a second lookup.
                Cache[a] = (name, Environment.TickCount64);                 // cache the miss as well: most private addresses have no name, and a miss retried every second is a watcher that never stops
                Pending.TryRemove(a, out _);
                if (name != "") Revision++;                                 // only a name worth showing repaints; a miss changes nothing
            }
        });
        return v.name ?? "";
    }

    const long NegativeTtl = 600_000, PositiveTtl = 21_600_000;

    static readonly System.Collections.Concurrent.ConcurrentDictionary<IPAddress, (string name, long at)> Cache = new();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<IPAddress, byte> Pending = new();
    static readonly SemaphoreSlim Slots = new(4);

    public static volatile bool Enabled = true;
}

/// <summary>Save the screen as a spreadsheet.</summary>
public static class Export
{
    public static readonly string[] ListenerHeaders =
        ["Port", "Protocol", "Address", "Usually used for", "App", "Service", "PID", "Open since", "Exposure", "Path", "Publisher", "Signed", "User", "Command line", "Explanation"];

    public static readonly string[] ConnHeaders =
        ["App", "PID", "Service", "Protocol", "Local address", "Local port", "Remote address", "Remote port", "Remote host", "State", "Since"];

    public static readonly string[] SpanHeaders =
        ["Protocol", "Port", "App", "Service", "Addresses", "Opened", "Closed", "Open for", "Reachable from the network"];

    /// <summary>
    /// A field is quoted only when it holds a comma, quote or newline; inner quotes are doubled, so
    /// a"b becomes "a""b".
    /// </summary>
    static string Cell(string s) => s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>Rows count data lines; the header line is not one.</summary>
    public static int Csv(string file, IEnumerable<string> headers, IEnumerable<string[]> rows)
    {
        var b = new StringBuilder();
        b.AppendLine(string.Join(",", headers.Select(Cell)));
        int n = 0;
        // Null cells are written as empty fields so every row keeps its column count.
        foreach (var r in rows) { b.AppendLine(string.Join(",", r.Select(c => Cell(c ?? "")))); n++; }
        File.WriteAllText(file, b.ToString(), new UTF8Encoding(true));  // the byte order mark tells a spreadsheet the text is UTF-8
        return n;
    }

    public static string[] Row(Listener l) =>
    [
        l.Sock.LocalPort.ToString(), l.Sock.Proto, l.Sock.LocalText, l.Hint,
        l.Proc.Name, l.Service, l.Sock.Pid.ToString(),
        l.Sock.Created > 0 ? Fmt.Local(l.Sock.Created).ToString("yyyy-MM-dd HH:mm:ss") : "", l.Exposure,
        l.Proc.Path ?? "", l.Proc.Publisher ?? "", Procs.Text(l.Proc.Signed, l.Proc), l.Proc.User ?? "", l.Proc.CommandLine ?? "",
        l.Explain.Replace("\n", " "),
    ];

    public static string[] Row(Conn c) =>
    [
        c.Proc.Name, c.Sock.Pid.ToString(), c.Service, c.Sock.Proto,
        c.Sock.LocalText, c.Sock.LocalPort.ToString(), c.Sock.RemoteText, c.Sock.RemotePort.ToString(),
        Rdns.Name(c.Sock.Remote), Sock.StateName(c.Sock.State),
        c.Sock.Created > 0 ? Fmt.Local(c.Sock.Created).ToString("yyyy-MM-dd HH:mm:ss") : "",
    ];

    public static string[] Row(SpanRow s, long now) =>
    [
        s.Proto, s.Port.ToString(), s.App, s.Service, s.Addrs,
        Fmt.Local(s.Opened).ToString("yyyy-MM-dd HH:mm:ss") + (s.OpenedKnown ? "" : " or earlier"),
        s.Closed is long c ? Fmt.Local(c).ToString("yyyy-MM-dd HH:mm:ss") + (s.ClosedKnown ? "" : " or later") : "still open",
        Fmt.Span(s.End(now) - s.Opened), s.Exposed ? "yes" : "no",
    ];

    /// <summary>One line per fact carrying a value; paths and command lines keep all their characters.</summary>
    public static string Details(Listener l, Snapshot snap)
    {
        var sb = new StringBuilder();
        // Empty or null values are skipped, so details list only facts that are known.
        void Row(string label, string? value) { if (!string.IsNullOrEmpty(value)) sb.AppendLine($"{label}: {value}"); }
        var p = l.Proc;
        Row("Port", $"{l.Sock.Proto} {l.Sock.LocalPort}"
            + (l.Hint == "" ? "" : " (usually used for " + l.Hint + ")"));
        Row("Bound to", l.Sock.LocalText + (l.Adapter == "" ? "" : " (" + l.Adapter + ")"));
        Row("Exposure", l.Exposure);
        if (l.Firewall is { Known: true, Rules.Count: > 0 })
            Row("Firewall rules letting it in", string.Join("; ", l.Firewall.Rules));
        Row("Open since", l.Sock.Created > 0 ? Fmt.WhenSec(l.Sock.Created) : null);
        Row("Program", p.Name + (p.Friendly == "" ? "" : " (" + p.Friendly + ")"));
        Row("PID", p.Pid.ToString());
        Row("Service", l.Service);
        Row("File", p.Path);
        Row("Publisher", p.Publisher);
        Row("Signature", Procs.Text(p.Signed, p));
        Row("Command line", p.CommandLine);
        Row("User", p.User);
        Row("Started", p.Started > 0 ? Fmt.WhenSec(p.Started) : null);
        Row("Started by", p.ParentName is null ? null : $"{p.ParentName} (PID {p.ParentPid})");
        Row("Explanation", l.Explain);
        // The same process may hold several sockets on one port, hence Distinct.
        var also = snap.Listeners.Where(x => x.Sock.Pid == p.Pid && !ReferenceEquals(x, l))
                                 .Select(x => $"{x.Sock.Proto} {x.Sock.LocalPort}").Distinct().ToList();
        if (also.Count > 0) Row("Also listening on", string.Join(", ", also));
        return sb.ToString().TrimEnd();
    }
}
