/*
 * Lists each listening socket of the current snapshot as a grid row, with a transport pill and
 * optional grouping by program, and keeps a detail card for the selected listener. The card is
 * tracked by listener key, so every Fill finds it again in the new snapshot. A signature of the
 * card's shown values lets RenderDetail skip redrawing an identical card. Reveal selects a port on
 * request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Switchboard.Core;

namespace Switchboard.Ui
{
    /// <summary>Listening ports: one row per socket, optionally grouped by app.
    /// Filter pills pick the transport.</summary>
    public sealed class PortsPage : ListPage
    {
        /// <summary>
        /// 0 shows all, 1 only TCP, 2 only UDP.
        /// </summary>
        int _proto;
        /// <summary>
        /// Key of the listener whose card is open, and the signature of what that card last showed;
        /// a null signature forces the next RenderDetail to rebuild.
        /// </summary>
        string _detailKey, _detailSig;

        public override string Title => "Listening ports";

        public PortsPage() : base("Search port, program, service, address…")
        {
            View = new LiveGrid(0, false,
                new Col("Port", 0.55, false), new Col("Usually used for", 1.35), new Col("Protocol", 0.6), new Col("Bound to", 1.1), new Col("App", 1.45, false, true),
                new Col("Service", 1.35), new Col("PID", 0.5, true), new Col("Open for", 0.7, true), new Col("Exposure", 2.7))
            { EmptyText = "No listening ports found." };
            // Clearing the signature makes a new selection always rebuild the card.
            View.Selected += row => { _detailKey = row?.Key; _detailSig = null; RenderDetail(); };
            View.MenuFor = row => row.Tag is Listener l && Snap != null ? Act.Menu(this, l.Proc, l, Snap, row.Text) : null;

            var group = new CheckBox { Content = "Group by app" };
            group.Click += (_, _) => View.Grouped = group.IsChecked == true;

            var proto = Kit.Pills(new (string, int)[] { ("All", 0), ("TCP", 1), ("UDP", 2) }, 0, v => { _proto = v; if (Snap != null) Fill(Snap); });
            Lay(Toolbar(proto, group));

            // Any favourites change redraws the open card so its favourite button label is
            // rebuilt.
            Act.FavouritesChanged += () => { _detailSig = null; RenderDetail(); };
        }

        public override void Update(LiveData d)
        {
            // An unchanged snapshot, or any new one while paused, causes no work.
            if (d.Snap == null || ReferenceEquals(d.Snap, Snap) || (Paused && Snap != null)) return;
            Fill(d.Snap);
        }
        protected override void Refill() { if (Snap != null) Fill(Snap); }

        void Fill(Snapshot snap)
        {
            Snap = snap;
            var rows = new List<GridRow>(snap.Listeners.Count);
            foreach (var l in snap.Listeners)
            {
                if (_proto == 1 && !l.Sock.Tcp || _proto == 2 && l.Sock.Tcp) continue;
                var p = l.Proc;
                // Only exposed listeners whose reach is not ThisPc get a highlighted exposure
                // cell.
                Brush cell = l.Reach == Reach.ThisPc ? null : l.Exposed ? Kit.Watch : null;
                // Exposure sorts by reach times two, plus one when exposed, so reach decides
                // first: a reach of value 1 gives 2, or 3 when exposed. Open-for sorts by minus
                // the creation time, which puts unknown times, stored as long.MaxValue, last in
                // ascending order.
                rows.Add(new GridRow
                {
                    Key = l.Key,
                    Tag = l,
                    IconPath = p.Path,
                    Group = p.Name,
                    Cells = new[] { l.Sock.LocalPort.ToString(), l.Hint, l.Sock.Proto, l.Sock.LocalText, p.Name, l.Service, p.Pid.ToString(),
                                    l.Sock.Created > 0 ? Fmt.Span(snap.Ts - l.Sock.Created) : "–", l.ExposureShort },
                    Sort = new System.IComparable[] { l.Sock.LocalPort, null, null, null, null, null, p.Pid,
                        l.Sock.Created > 0 ? -l.Sock.Created : long.MaxValue, (int)l.Reach * 2 + (l.Exposed ? 1 : 0) },
                    Colors = new[] { null, Kit.Faint, null, null, p.Signed == Signed.No ? Kit.Watch : Kit.Fg, null, null, null, cell }
                });
            }
            View.Set(rows);
            // This counts every exposed listener in the snapshot, not only those the transport
            // pill shows.
            int open = snap.Listeners.Count(l => l.Exposed);
            Count.Text = $"{View.Shown} of {snap.Listeners.Count}  ·  {open} open to the network" + (Paused ? "  ·  paused" : "");
            // Keeps the card on the new snapshot; if its listener has gone, RenderDetail closes
            // it.
            RenderDetail();
        }

        public override void Reveal(int port)
        {
            if (Snap == null) return;
            var row = View.Find(r => r.Tag is Listener l && l.Sock.LocalPort == port);
            // A miss may come from the search text, so that text is cleared and the search is
            // retried. Rows dropped by the transport pill are not in the grid and stay unfound.
            // With several listeners on the port, the first row found is selected.
            if (row == null) { View.Filter = ""; row = View.Find(r => r.Tag is Listener l && l.Sock.LocalPort == port); }
            if (row != null) View.Select(row.Key, true);
        }

        void RenderDetail()
        {
            // A null key, a missing snapshot or a listener that has vanished all close the pane
            // and reset the signature.
            var l = _detailKey == null || Snap == null ? null : Snap.Listeners.FirstOrDefault(x => x.Key == _detailKey);
            if (l == null) { ShowDetail(null); _detailSig = null; return; }
            var p = l.Proc;
            // If none of these values, including elevation and the service count, has changed
            // since the last draw, the card is left as it is.
            var sig = l.Key + '|' + l.Exposure + '|' + l.Explain + '|' + p.Path + '|' + p.CommandLine + '|' + p.User + '|' + p.Signed
                + '|' + Act.IsFavourite(l.Sock.LocalPort) + '|' + Snap.Elevated + '|' + p.Services.Count;
            if (sig == _detailSig) return;
            _detailSig = sig;
            var snap = Snap;
            int port = l.Sock.LocalPort;

            var fw = l.Firewall;
            // Firewall rules are listed only when the firewall state is known; otherwise listeners
            // reachable beyond this PC show the snapshot's firewall note instead. The bound-to
            // note prefers the wildcard text, then loopback, then a known adapter name.
            var facts = Kit.Facts(new[]
            {
                new[] { "Port", $"{l.Sock.Proto} {port}" + (l.Hint == "" ? "" : "  ·  usually used for " + l.Hint) },
                new[] { "Bound to", l.Sock.LocalText + (l.Sock.Wildcard ? "  (every network adapter)" : l.Sock.Loopback ? "  (this PC only)" : l.Adapter == "" ? "" : "  (" + l.Adapter + ")") },
                new[] { "Exposure", l.Exposure },
                new[] { "Firewall rules", fw is { Known: true }
                    ? fw.Rules.Count > 0 ? string.Join("; ", fw.Rules) + (fw.Scoped ? "  (only from the addresses those rules name)" : "") : ""
                    : l.Reach != Reach.ThisPc ? snap.FirewallNote ?? "" : "" },
                new[] { "Network in use now", fw is { Known: true, Active: > 0 } ? FwVerdict.Profiles(fw.Active) : "" },
                new[] { "Open since", l.Sock.Created > 0 ? Fmt.WhenSec(l.Sock.Created) + "  (" + Fmt.Span(snap.Ts - l.Sock.Created) + ")" : "Windows does not say" },
                new[] { "Service", l.Service },
            });

            var blocks = new System.Collections.Generic.List<System.Windows.UIElement>();
            if (l.Explain != "") blocks.Add(Kit.Stack(4, Kit.T("WHAT THIS IS", 11, Kit.Dim, true, false), Kit.T(l.Explain, 12.5)));
            blocks.Add(Kit.Row(22, new[] { 1.0, 1.25 }, facts, ListPage.ProgramFacts(p, snap)));

            var buttons = ListPage.Buttons(
                Kit.Danger("Stop", () => Act.Stop(this, p, l, snap)),
                p.Path != null ? Kit.Ghost("Open file location", () => Act.OpenLocation(p.Path)) : null,
                Kit.Ghost("Copy details", () => Kit.Copy(Export.Details(l, snap))),
                KnownPorts.LooksLikeWeb(l) ? Kit.Ghost("Open in browser", () => Kit.Open(KnownPorts.BrowserUrl(l))) : null,
                p.Path != null ? Kit.Ghost("Properties", () => Act.Properties(p.Path)) : null,
                Kit.Ghost(Act.IsFavourite(port) ? "★ Favourite" : "☆ Add to favourites", () => Act.ToggleFavourite(port)),
                Kit.Ghost("History", () => Act.ShowHistory?.Invoke(port)));

            // Closing also clears _detailKey, so the next Fill does not reopen the card.
            ShowDetail(ListPage.DetailCard($"{l.Sock.Proto} {port}  ·  {p.Name}", p.Path, () => { _detailKey = null; ShowDetail(null); }, buttons, blocks.ToArray()));
        }

        protected override void DoExport()
        {
            var items = View.Rows.Select(r => r.Tag).OfType<Listener>().ToList();
            Saved("switchboard-listening-ports", "ports", Export.ListenerHeaders, items.Select(Export.Row));
        }
    }
}
