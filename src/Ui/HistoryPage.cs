/*
 * Shows which listening ports were open over the last day, week or month as one timeline lane per
 * port or per app, followed by the open and close events and the recent alerts. Update runs on
 * each live-data tick and calls Load only when the data revision changed or a minute has passed,
 * and Shown and ShowPort set _rev to -1 so the next tick reloads. Load is the single place that
 * queries App.Data. It rebuilds every lane and both tables from scratch and stores the filtered
 * spans in _spans, which the CSV export writes out. Covered merges overlapping spans so a lane's
 * tooltip counts shared time only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Switchboard.Core;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;

namespace Switchboard.Ui;

/// <summary>
/// A record of what was running, and when: an open-port timeline per port, the events behind it, and what the
/// watcher said about it.
/// </summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    /// <summary>
    /// Number of days back from now, used for the start of the period. Only 1, 7 and 30 come from
    /// the pills, and the tooltip wording treats anything other than 1 or 7 as a month.
    /// </summary>
    private int _days = 1;              // day, week, month
    /// <summary>
    /// 0 gives one lane per protocol and port, and any other value gives one lane per app.
    /// </summary>
    private int _by;                    // port, app
    private int? _port;                 //  a single port a row asked about, or null
    /// <summary>
    /// -1 makes the next Update see a revision different from the last one loaded, so it reloads,
    /// as long as live revisions are never -1.
    /// </summary>
    private int _rev = -1;
    /// <summary>
    /// Time of the last Load, in Fmt.Now units. Update compares it with Fmt.Min to force a redraw
    /// after a minute even when the revision has not changed.
    /// </summary>
    private long _loadedAt;
    private readonly StackPanel _lanes = new();
    private readonly TextBlock _axis = Kit.T("", 11.5, Kit.Faint);
    private readonly TextBlock _laneNote = Kit.T("", 12, Kit.Faint, false, true);
    private readonly TextBlock _exportNote = Kit.T("", 12, Kit.Dim);
    private readonly Border _filterBar;
    private readonly TextBlock _filterNote = Kit.T("", 12.5, Kit.Accent);
    private readonly Table _events = new(("When", 1.25, false), ("What", .7, false), ("Port", .8, false), ("App", 1.4, false),
                                         ("Service", 1.6, false), ("Open for", .8, false), ("Note", 1.8, false));
    private readonly Table _alerts = new(("When", 1.1, false), ("Alert", 2, false), ("Details", 4.2, false));
    /// <summary>
    /// Spans for the current period after the port filter, kept so that the export writes exactly
    /// what the page last loaded.
    /// </summary>
    private List<SpanRow> _spans = [];

    public HistoryPage()
    {
        var timespan = Kit.Pills([("Last day", 1), ("Last week", 7), ("Last month", 30)], 1, v => { _days = v; Load(); });
        var by = Kit.Pills([("By port", 0), ("By app", 1)], 0, v => { _by = v; Load(); });
        var exportCsv = Kit.Ghost("Export CSV", () =>
            Kit.RunExport(_exportNote, "switchboard-history", "records",
                f => Export.Csv(f, Export.SpanHeaders, _spans.Select(s => Export.Row(s, Fmt.Now)))));
        exportCsv.Margin = new(0);

        var left = Kit.Row(20, [1.4, 1], timespan, by);
        var bar = Kit.Bar(left, exportCsv, _exportNote);

        var clear = Kit.Link("Show every port", () => { _port = null; Load(); }, 12.5);
        clear.Margin = new(14, 0, 0, 0);
        var filter = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        filter.Children.Add(_filterNote);
        filter.Children.Add(clear);
        _filterBar = new() { Child = filter, Visibility = System.Windows.Visibility.Collapsed };

        // 250 is the name width 96, plus the app/port column width 146, plus that column's right
        // margin 8, so the axis text starts where the bars start.
        _axis.Margin = new(250, 0, 0, 6);     // the time runs over the bars; the names are whatever fits
        var legend = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 10, 0, 0) };
        void Item(Brush b, string text)
        {
            // The first swatch gets no left margin and each later one gets 18, which spaces the
            // legend entries apart.
            legend.Children.Add(new Border { Width = 14, Height = 10, CornerRadius = new(2), Background = b, Margin = new(legend.Children.Count == 0 ? 0 : 18, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            legend.Children.Add(Kit.T(text, 11.5, Kit.Dim));
        }
        Item(Kit.Accent, "open, this PC only or blocked by the firewall");
        Item(Kit.Watch, "open and reachable from the network");
        Item(Kit.Alpha(Kit.Panel2, 90), "Switchboard was not running");

        Content = Kit.Stack(14,
            bar,
            _filterBar,
            Kit.Titled("When each port was open", Kit.Stack(0, _axis, _lanes, legend, _laneNote)),
            Kit.Titled("Opened and closed", _events),
            Kit.Titled("Alerts", _alerts));
    }

    public override void Shown() => _rev = -1;        // leaving and coming back re-queries the database

    public void ShowPort(int port)                    // from a row elsewhere
    {
        // _rev is reset to -1 here, so the filtered view is built on the next Update instead of at
        // once.
        _port = port;
        _rev = -1;
    }

    public override void Update(LiveData d)
    {
        // The picture is redrawn at least once a minute for as long as the page stays open, so an open port and
        // the period both move along with the clock.
        if (d.Rev == _rev && d.Now - _loadedAt < Fmt.Min)
            return;
        _rev = d.Rev;
        Load();
    }

    private void Load()
    {
        var now = Fmt.Now;
        // For example, with _days = 7 the period runs from seven Fmt.Day units before now up to
        // now.
        var from = now - _days * Fmt.Day;
        _loadedAt = now;

        var all = App.Data.Spans(from, now);
        _spans = _port is { } only ? [.. all.Where(s => s.Port == only)] : all;

        // runs clipped to the period shown
        var watched = App.Data.Runs(from, now).Select(r => (Math.Max(r.Item1, from), Math.Min(r.Item2, now))).ToList();

        _filterBar.Visibility = _port is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // The "usually used for" hint is added only when KnownPorts.Hint returns a non-empty
        // string.
        _filterNote.Text = (_port is { } k
            ? $"Showing port {k} only"
                + (KnownPorts.Hint(k) is { Length: > 0 } h ? " (usually used for " + h + ")" : "")
            : "");

        // The one-day view labels the start with weekday and time, while longer periods use
        // weekday and date.
        var dayLabel = _days == 1 ? "ddd HH:mm" : "ddd d MMM";
        _axis.Text = Fmt.Local(from).ToString(dayLabel) + "   →   " + Fmt.Local(now).ToString(_days == 1 ? "HH:mm" : "ddd d MMM, HH:mm") + "  (now)";

        var favourites = App.Settings.Favourites.Select(f => f.Port).ToHashSet();
        // Port lanes are keyed by "Proto Port", so every span in a group shares one port and
        // g.First() is representative. Favourites sort first, then lanes go by port number and
        // then protocol, and app lanes sort by name ignoring case.
        var agg = _by != 0
            ? _spans.GroupBy(s => s.App).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            : _spans.GroupBy(s => $"{s.Proto} {s.Port}").OrderByDescending(g => favourites.Contains(g.First().Port)).ThenBy(g => g.First().Port).ThenBy(g => g.First().Proto);
        _lanes.Children.Clear();
        var shown = 0;
        var total = 0;
        foreach (var g in agg)
        {
            total++;
            // total keeps counting past the cap of 150 lanes, so the note can say, for example,
            // "The first 150 of 212 are shown."
            if (shown >= 150) continue;
            shown++;
            var first = g.First();
            string lane, who;
            if (_by == 0)
            {
                var apps = g.Select(s => s.App).Distinct().ToList();
                lane = (favourites.Contains(first.Port) ? "★ " : "") + g.Key;
                // The first two apps are named and the rest are counted: with apps A, B, C and D
                // this gives "A, B +2".
                who = string.Join(", ", apps.Take(2)) + (apps.Count > 2 ? $" +{apps.Count - 2}" : "");
            }
            else
            {
                var ports = g.Select(s => s.Port).Distinct().Order().ToList();
                lane = g.Key;
                // Up to five ports are listed in ascending order and the rest are counted as "+n".
                who = string.Join(", ", ports.Take(5)) + (ports.Count > 5 ? $" +{ports.Count - 5}" : "");
            }

            // Each span's start is clipped to the period start, so a port that opened before the
            // period begins at the left edge of the bar.
            var timeline = new TimelineBar
            {
                From = from,
                To = now,
                Watched = watched,
                Spans = [.. g.Select(s => (Math.Max(s.Opened, from), s.End(now), s.Exposed))],
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // For example, spans (0,10), (5,20) and (30,40) cover 10 + 10 + 10 = 30, not the 35
            // you get by summing their lengths.
            var covered = Covered(timeline.Spans.Select(s => (s.Item1, s.Item2)));
            // TrimStart removes the favourite star from the name. The "last closed" time is
            // reached only when every span has a Closed value, so the ?? 0 fallback does not
            // affect the maximum.
            timeline.ToolTip = $"{lane.TrimStart('★', ' ')}: open for {Fmt.Span(covered)} of the {(_days == 1 ? "last day" : _days == 7 ? "last week" : "last month")}"
                + (g.Any(s => s.Closed is null) ? ", and open now" : ", last closed " + Fmt.When(g.Max(s => s.Closed ?? 0)));

            var name = Kit.T(lane, 12.5, null, _by == 0 && favourites.Contains(first.Port));
            name.Width = 96;
            var port = Kit.T(who, 12, Kit.Dim);
            port.Width = 146;
            port.Margin = new(0, 0, 8, 0);

            var row = new DockPanel { Margin = new(0, 2, 0, 2) };
            DockPanel.SetDock(name, System.Windows.Controls.Dock.Left);
            DockPanel.SetDock(port, System.Windows.Controls.Dock.Left);
            row.Children.Add(name);
            row.Children.Add(port);
            // The timeline is added last, so with DockPanel's default LastChildFill it takes the
            // width left after the two fixed-width labels.
            row.Children.Add(timeline);

            if (_by == 0)
            {
                // The port is copied into a local so that each lane's click handler filters to its
                // own port.
                var p = first.Port;
                name.Cursor = Cursors.Hand;
                name.ToolTip = "Show only this port";
                // Unlike ShowPort, this reloads at once instead of waiting for the next Update.
                name.MouseLeftButtonUp += (_, _) => { _port = p; Load(); };
            }

            _lanes.Children.Add(row);
        }

        _laneNote.Margin = new(0, 8, 0, 0);
        _laneNote.Text = total == 0
            ? "Nothing recorded for this period yet. Switchboard notes the listening ports once a minute while it sits in the notification area."
            : (total > shown ? $"The first {shown} of {total} are shown. " : "") + "Short-lived UDP ports from Windows' own dynamic range (49152 and up) are left out of the history; they are a program's outgoing sockets, not services.";

        // Every open and close, newest first.
        var events = new List<(long, bool, SpanRow)>();
        foreach (var s in _spans)
        {
            // A span that opened before the period but closed inside it contributes only its close
            // event, and a span still open contributes only its open event.
            if (s.Opened >= from) events.Add((s.Opened, true, s));
            if (s.Closed is { } c && c >= from) events.Add((c, false, s));
        }
        // Only the 300 newest events are kept, in the same order as the rows, so the row index r
        // in the callbacks below indexes events directly.
        events = [.. events.OrderByDescending(e => e.Item1).Take(300)];
        // Column 2 (the port) uses the foreground colour and an "Opened" cell uses Good, with
        // everything else dimmed. "Open for" is filled in only for closes and is measured from the
        // span's open time. Clicking a row passes its port to Act.ShowPort when that handler is
        // set.
        _events.SetRows(events.Select(e => new[]
        {
            Fmt.WhenSec(e.Item1),
            e.Item2 ? "Opened" : "Closed",
            $"{e.Item3.Proto} {e.Item3.Port}",
            e.Item3.App,
            e.Item3.Service,
            e.Item2 ? "" : Fmt.Span(e.Item1 - e.Item3.Opened),
            e.Item2
                ? (e.Item3.OpenedKnown ? "" : "already open when Switchboard first looked") + (e.Item3.Exposed ? (e.Item3.OpenedKnown ? "" : "; ") + "reachable from the network" : "")
                : e.Item3.ClosedKnown ? "" : "closed while Switchboard was not running; last seen then",
        }).ToList(), (r, c) => c == 2 ? Kit.Fg : c == 1 && events[r].Item2 ? Kit.Good : Kit.Dim, "No port was opened or closed in this period.", r => Act.ShowPort?.Invoke(events[r].Item3.Port), false);

        // Only the 100 most recent alerts are fetched and then filtered by period and port, so a
        // week or month view can show fewer alerts than actually occurred in that period.
        var alerts = App.Data.Alerts(100).Where(a => a.Ts >= from && (_port is not { } p2 || a.Port == p2)).ToList();
        _alerts.SetRows(alerts.Select(a => new[] { Fmt.WhenSec(a.Ts), a.Title, a.Message }).ToList(), (_, c) => c == 1 ? Kit.Fg : Kit.Dim, "No alerts in this period.", r => Act.ShowPort?.Invoke(alerts[r].Port), true);
    }

    /// <summary>Time the ports were actually open for, counting overlapping spans only once.</summary>
    private static long Covered(IEnumerable<(long From, long To)> spans)
    {
        // last holds the furthest end counted so far, and spans are taken in order of start.
        long total = 0, last = long.MinValue;
        foreach (var (from, to) in spans.OrderBy(s => s.From))
        {
            // Starting at max(from, last) skips any part of the span that is already counted. For
            // example, after (0,10), the span (5,20) adds only 20 - 10 = 10, and a span lying
            // wholly inside earlier ones adds nothing and leaves last unchanged.
            var start = Math.Max(from, last);
            if (to > start) { total += to - start; last = to; }
        }
        return total;
    }
}
