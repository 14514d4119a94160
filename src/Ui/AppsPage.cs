/*
 * Groups a snapshot's listeners and connections by process id, giving one grid row per program,
 * and shows a detail card for the selected pid. Update accepts only new snapshots that include
 * connections, and Fill rebuilds the rows and then redraws the detail. RenderDetail compares a
 * signature string with the last one it drew and skips rebuilding when nothing visible has
 * changed. Selecting a row sets _detailPid and clears that signature, so the next render always
 * rebuilds. Export goes through the grid's rows and recounts ports and connections from the
 * current snapshot.
 */
using System.Windows.Controls;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>
/// Programs, not services. Every process that owns a port or carries a
/// connection, collapsed per program: however many ports it holds, it is
/// one row.
///
/// PID and the start time are part of the key, so a restart that inherits the
/// pid is a different row, and a restart that gets a fresh pid is also a fresh
/// row.
/// </summary>
public sealed class AppsPage : ListPage
{
    /// <summary>
    /// The value -1 means no program is selected, and RenderDetail then clears the card.
    /// </summary>
    private int _detailPid = -1;
    /// <summary>
    /// Holds the signature of the last detail card drawn; null forces the next RenderDetail to
    /// rebuild it.
    /// </summary>
    private string? _detailSig;

    public AppsPage()
        : base("Search program, publisher, user, port…")
    {
        View = new LiveGrid(2, true,
                            new Col("App", 1.6, false, true),
                            new Col("PID", 0.55, true),
                            new Col("Ports", 0.55, true),
                            new Col("Listening on", 2.4),
                            new Col("Connections", 0.8, true),
                            new Col("Publisher", 1.6),
                            new Col("Signed", 1.1),
                            new Col("User", 1.3))
        {
            EmptyText = "No program has a port or a connection open.",
        };
        View.Selected += row =>
        {
            // If the selection is cleared, or the row has no Proc tag, this falls back to -1,
            // which hides the detail.
            _detailPid = (row?.Tag as Proc)?.Pid ?? -1;
            _detailSig = null;
            RenderDetail();
        };
        View.MenuFor = row => row.Tag is Proc p && Snap != null
            ? Act.Menu(this, p, null, Snap, row.Text, null) : null;

        Lay(Toolbar());
    }

    public override string Title => "By app";

    public override void Update(LiveData d)
    {
        // Skips a null snapshot, a snapshot gathered without connections, and the same snapshot
        // instance already shown. It also skips any new snapshot while paused, but only once
        // something is already shown, so a paused page still fills once.
        if (d.Snap is null || !d.Snap.WithConnections || ReferenceEquals(d.Snap, Snap)
            || Paused && Snap != null) return;
        Fill(d.Snap);
    }

    protected override void Refill()
    {
        if (Snap != null) Fill(Snap);
    }

    /// <summary>
    /// Groups ports by protocol, removes duplicates and sorts each group. For example, TCP 443, 80,
    /// 80 gives "TCP 80, 443".
    /// </summary>
    static string PortList(IEnumerable<Listener> ls)
        => string.Join("   ", ls.GroupBy(l => l.Sock.Proto)
                                .OrderBy(g => g.Key)
                                .Select(g => $"{g.Key} {string.Join(", ", g.Select(l => l.Sock.LocalPort).Distinct().Order())}"));

    void Fill(Snapshot snap)
    {
        Snap = snap;
        var byL = snap.Listeners.ToLookup(l => l.Sock.Pid);
        var byC = snap.Connections.ToLookup(c => c.Sock.Pid);

        var rows = new List<GridRow>();
        // Takes the union of pids from both lookups, so a process with only connections, or only
        // listeners, still gets exactly one row.
        foreach (int p in byL.Select(g => g.Key).Union(byC.Select(g => g.Key)))
        {
            // A lookup returns an empty sequence for a missing key. So byC[p].First() is reached
            // only when p has no listener, which means it came from the connections and has at
            // least one.
            var who = byL[p].FirstOrDefault()?.Proc ?? byC[p].First().Proc;
            // Counts distinct (protocol, port) pairs, so one port bound on two addresses counts
            // once.
            int nPorts = byL[p].Select(l => (l.Sock.Proto, l.Sock.LocalPort)).Distinct().Count();
            int nConns = byC[p].Count();
            // Used only for a process whose user is unknown because access was limited. It
            // suggests elevation only when the snapshot was not taken elevated.
            string privHint = snap.Elevated ? "" : "run as administrator to see";

            rows.Add(new GridRow
            {
                Key = $"{p}|{who.Started}",
                Tag = who,
                IconPath = who.Path,
                Group = who.Name,
                Cells = new[]
                {
                    who.Name, p.ToString(), nPorts == 0 ? "" : nPorts.ToString(), PortList(byL[p]),
                    nConns == 0 ? "" : nConns.ToString(), who.Publisher ?? "",
                    Procs.Text(who.Signed, who), who.User ?? (who.Limited ? privHint : ""),
                },
                Sort = new IComparable?[] { null, p, nPorts, null, nConns, null, null, null },
                Colors = new[] { Kit.Fg, null, null, null, null, null,
                                 who.Signed == Signed.No ? Kit.Watch : null,
                                 who.User == null ? Kit.Faint : null },
            });
        }
        View.Set(rows);
        // Shown can be lower than the total when the search hides rows.
        Count.Text = $"{View.Shown} of {rows.Count} programs" + (Paused ? "  ·  paused" : "");
        RenderDetail();
    }

    /// <summary>
    /// Every listening port and live connection this program owns, with
    /// actions on the program itself.
    /// </summary>
    void RenderDetail()
    {
        if (_detailPid < 0 || Snap is not { } snap) { ShowDetail(null); _detailSig = null; return; }

        var mine = snap.Listeners.Where(l => l.Sock.Pid == _detailPid).OrderBy(l => l.Sock.LocalPort).ToList();
        var conns = snap.Connections.Where(c => c.Sock.Pid == _detailPid).ToList();
        var p = mine.FirstOrDefault()?.Proc ?? conns.FirstOrDefault()?.Proc;
        // The selected pid may be missing from this snapshot. In that case the card closes but
        // _detailPid is kept, so the card comes back if the pid reappears.
        if (p is null) { ShowDetail(null); _detailSig = null; return; }

        // The signature covers listener keys and exposure, connection keys and states, the
        // reverse-DNS revision, path and user. A change in any of these rebuilds the card.
        string sig = $"{p.Pid}|{string.Join(",", mine.Select(l => l.Key + l.Exposure))}|{string.Join(",", conns.Select(c => c.Key + c.Sock.State))}|{Rdns.Revision}|{p.Path}|{p.User}";
        if (sig == _detailSig) return;
        _detailSig = sig;

        var ports = new Table(("Port", 0.7, false), ("Usually used for", 1.5, false), ("Bound to", 1.2, false),
                              ("Service", 1.5, false), ("Exposure", 2.4, false));
        ports.SetRows(mine.Select(l => new[]
        {
            $"{l.Sock.Proto} {l.Sock.LocalPort}", l.Hint,
            l.Sock.LocalText, l.Service, l.Exposure
        }).ToList(),
        (r, c) => c == 0 ? Kit.Fg : c == 4 && mine[r].Exposed ? Kit.Watch : Kit.Dim,
        "It is not listening on any port.", r => Act.ShowPort?.Invoke(mine[r].Sock.LocalPort));

        // Only the first 40 connections go into the table. The heading still gives the full count
        // and notes how many are shown.
        var shown = conns.Take(40).ToList();
        var links = new Table(("Local port", 0.7, false), ("Remote address", 1.6, false), ("Remote port", 0.8, false),
                              ("Remote host", 2, false), ("State", 1, false), ("For", 0.8, false));
        links.SetRows(shown.Select(c => new[]
        {
            c.Sock.LocalPort.ToString(), c.Sock.RemoteText, c.Sock.RemotePort.ToString(),
            Rdns.Name(c.Sock.Remote), Sock.StateName(c.Sock.State),
            c.Sock.Created > 0 ? Fmt.Span(snap.Ts - c.Sock.Created) : "–",
        }).ToList(), null, "It has no live connections.");

        var actions = Buttons(
            Kit.Danger("Stop", () => Act.Stop(this, p, null, snap)),
            p.Path != null ? Kit.Ghost("Open file location", () => Act.OpenLocation(p.Path)) : null,
            p.Path != null ? Kit.Ghost("Properties", () => Act.Properties(p.Path)) : null);

        // The close callback resets _detailPid, so later fills keep the card hidden until another
        // row is selected.
        ShowDetail(DetailCard($"{p.Name}  ·  PID {p.Pid}", p.Path, () => { _detailPid = -1; ShowDetail(null); },
            actions,
            Kit.Stack(6, Kit.T($"LISTENING PORTS ({mine.Count})", 11, Kit.Dim, true), ports),
            Kit.Stack(6, Kit.T($"CONNECTIONS ({conns.Count})" + (conns.Count > shown.Count ? $", FIRST {shown.Count} SHOWN" : ""), 11, Kit.Dim, true), links),
            ProgramFacts(p, snap)));
    }

    protected override void DoExport()
    {
        // Nothing is exported before the first snapshot arrives.
        if (Snap is not { } snap) return;
        // Exports the programs behind the grid's rows, using their Proc tags.
        var procs = View.Rows.Select(r => r.Tag).OfType<Proc>().ToList();
        Saved("switchboard-apps", "programs",
              new[] { "App", "PID", "Listening on", "Connections", "Path", "Publisher", "Signed", "User", "Command line" },
              procs.Select(p => new[]
              {
                  p.Name, p.Pid.ToString(),
                  PortList(snap.Listeners.Where(l => l.Sock.Pid == p.Pid)),
                  snap.Connections.Count(c => c.Sock.Pid == p.Pid).ToString(),
                  p.Path ?? "", p.Publisher ?? "", Procs.Text(p.Signed, p), p.User ?? "", p.CommandLine ?? "",
              }));
    }
}
