/*
 * Turns each snapshot's live connections into grid rows, filtered by a scope pill on whether the
 * remote end is loopback, and shows a detail card for the selected row. Update decides whether a
 * new snapshot replaces the shown one. Fill rebuilds the rows and records which host-name cache
 * revision they reflect, so names resolved later can refill the same snapshot. The row menu, the
 * detail card and export all read the Conn kept in each row's Tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Media;
using Switchboard.Core;

namespace Switchboard.Ui
{
    /// <summary>What is talking to other machines: every live connection, grouped by the program
    /// behind it, with the far end's address, host name and port. Scope pill splits off local ones.</summary>
    public sealed class ConnectionsPage : ListPage
    {
        /// <summary>
        /// 0 shows all, 1 drops loopback remote ends and 2 keeps only them; the scope pill refills
        /// the grid as soon as it changes.
        /// </summary>
        int _scope;

        public override string Title => "Connections";

        // Host-name cache revision last rendered into the grid; a newer one refills the
        // list even when the snapshot itself has not changed.
        int _names = -1;

        public ConnectionsPage() : base("Search program, address, host name, port…")
        {
            View = new LiveGrid(7, false,
                new Col("App", 1.5, false, true), new Col("PID", 0.55, true), new Col("Local port", 0.75, true), new Col("Remote address", 1.7), new Col("Remote port", 0.8, true),
                new Col("Remote host", 2.1), new Col("State", 1.1), new Col("For", 0.75, true))
            { EmptyText = "No live connections." };
            // The menu also gets the TCP listener of the same process on this connection's local
            // port, or null when there is none.
            View.MenuFor = row => row.Tag is Conn c && Snap != null
                ? Act.Menu(this, c.Proc, Snap.Listeners.FirstOrDefault(l => l.Sock.Pid == c.Sock.Pid && l.Sock.LocalPort == c.Sock.LocalPort && l.Sock.Tcp), Snap, row.Text, c.Sock.RemoteText)
                : null;
            View.Selected += row => RenderDetail(row?.Tag as Conn);

            var scope = Kit.Pills(new (string, int)[] { ("All", 0), ("To other machines", 1), ("Within this PC", 2) }, 0, v => { _scope = v; if (Snap != null) Fill(Snap); });
            Lay(Toolbar(scope));
        }

        public override void Update(LiveData d)
        {
            // Snapshots without connection data are ignored, so the last list stays on screen.
            if (d.Snap == null || !d.Snap.WithConnections) return;
            // An unchanged snapshot, or any new one while paused, is not swapped in; the grid is
            // redrawn only if reverse look-ups have added names since the last Fill.
            if (ReferenceEquals(d.Snap, Snap) || (Paused && Snap != null))
            {
                if (_names != Rdns.Revision) Fill(Snap);
                return;
            }
            Fill(d.Snap);
        }
        protected override void Refill() { if (Snap != null) Fill(Snap); }

        void Fill(Snapshot snap)
        {
            Snap = snap;
            _names = Rdns.Revision; // every host-name cell below is about to reflect the cache as it now stands
            var rows = new List<GridRow>(snap.Connections.Count);
            foreach (var c in snap.Connections)
            {
                // A connection with no remote address counts as not loopback, so it is hidden
                // under "Within this PC".
                bool loop = c.Sock.Remote != null && IPAddress.IsLoopback(c.Sock.Remote);
                if (_scope == 1 && loop || _scope == 2 && !loop) continue;
                var name = Rdns.Name(c.Sock.Remote);
                // Age sorts by minus the creation time, so younger connections come first in
                // ascending order: connections created at 200 and 100 give -200 and -100. Unknown
                // times sort as long.MaxValue, after all known ones.
                rows.Add(new GridRow
                {
                    Key = c.Key,
                    Tag = c,
                    IconPath = c.Proc.Path,
                    Group = c.Proc.Name,
                    Cells = new[] { c.Proc.Name, c.Sock.Pid.ToString(), c.Sock.LocalPort.ToString(), c.Sock.RemoteText, c.Sock.RemotePort.ToString(),
                                    name, Sock.StateName(c.Sock.State), c.Sock.Created > 0 ? Fmt.Span(snap.Ts - c.Sock.Created) : "–" },
                    Sort = new System.IComparable[] { null, c.Sock.Pid, c.Sock.LocalPort, null, c.Sock.RemotePort, null, null,
                        c.Sock.Created > 0 ? -c.Sock.Created : long.MaxValue },
                    Colors = new[] { c.Proc.Signed == Signed.No ? Kit.Watch : Kit.Fg, null, null, null, null, name == "this PC" ? Kit.Faint : null, c.Sock.State == TcpState.Established ? null : Kit.Faint, null }
                });
            }
            View.Set(rows);
            // The total is the snapshot's full connection count, taken before the scope filter.
            Count.Text = $"{View.Shown} of {snap.Connections.Count} connections" + (Paused ? "  ·  paused" : "");
        }

        void RenderDetail(Conn c)
        {
            if (c == null || Snap == null) { ShowDetail(null); return; }
            // A local copy keeps the Stop button on the snapshot this card was drawn from, even
            // after Fill replaces Snap.
            var snap = Snap;
            var p = c.Proc;
            var name = Rdns.Name(c.Sock.Remote);
            var hint = KnownPorts.Hint(c.Sock.RemotePort, true);
            // An empty host name is explained by whether name look-ups are switched on in
            // settings.
            var facts = Kit.Facts(new[]
            {
                new[] { "This PC's end", $"{c.Sock.LocalText} : {c.Sock.LocalPort}" },
                new[] { "Other end", $"{c.Sock.RemoteText} : {c.Sock.RemotePort}" + (hint == "" ? "" : "  ·  usually used for " + hint) },
                new[] { "Remote host", name == "" ? (App.Settings.ReverseLookup ? "No name found for this address" : "Name look-ups are switched off in Settings") : name },
                new[] { "State", Sock.StateName(c.Sock.State) },
                new[] { "Connected", c.Sock.Created > 0 ? Fmt.WhenSec(c.Sock.Created) + "  (" + Fmt.Span(snap.Ts - c.Sock.Created) + ")" : "Windows does not say" },
                new[] { "Service", c.Service },
            });
            var buttons = ListPage.Buttons(
                Kit.Danger("Stop " + p.Name, () => Act.Stop(this, p, null, snap)),
                p.Path != null ? Kit.Ghost("Open file location", () => Act.OpenLocation(p.Path)) : null,
                Kit.Ghost("Copy remote address", () => Kit.Copy(c.Sock.RemoteText)),
                p.Path != null ? Kit.Ghost("Properties", () => Act.Properties(p.Path)) : null);
            // The title uses the raw address when no name is known or when the name is only "this
            // PC".
            ShowDetail(ListPage.DetailCard($"{p.Name}  →  {(name is "" or "this PC" ? c.Sock.RemoteText : name)}", p.Path, () => ShowDetail(null), buttons,
                Kit.Row(22, new[] { 1.0, 1.25 }, facts, ListPage.ProgramFacts(p, snap))));
        }

        protected override void DoExport()
        {
            var items = View.Rows.Select(r => r.Tag).OfType<Conn>().ToList();
            Saved("switchboard-connections", "connections", Export.ConnHeaders, items.Select(Export.Row));
        }
    }
}
