/*
 * Drives Recorder.Record against a Db kept in a Scratch data folder, and checks the spans, the
 * stored baseline, the alerts and the learned favourites that result. Each test starts from
 * Demo.Snapshot and builds later sweeps with Later, which keeps a filtered set of demo listeners,
 * adds new ones and moves the timestamp on by one Recorder.IntervalMs. Sweeps go in time order.
 * The third argument to Record is true for the first sweep of a Recorder and false after that.
 * Some tests record the same change twice to check that its alert is raised only once.
 */
using System.Net;
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class RecorderTests
{
    /// <summary>A TCP listener on every address, firewall not read, so it counts as exposed.</summary>
    internal static Listener Listen(string name, int port, Signed signed = Signed.Yes, int pid = 777) => new()
    {
        Sock = new Sock { Tcp = true, Local = IPAddress.Any, LocalPort = port, State = TcpState.Listen, Pid = pid },
        Proc = new Proc { Pid = pid, Name = name, Path = @"C:\Tools\" + name, Signed = signed, Detailed = true },
        Reach = Reach.AnyNetwork,
    };

    /// <summary>
    /// Builds on a fresh Demo.Snapshot rather than on before, so the keep filter applies only to
    /// the demo listeners and every added listener always gets in. The timestamp moves on by
    /// exactly one interval: if before.Ts is T, the result's Ts is T + IntervalMs, and calling
    /// Later on that result gives T + 2 * IntervalMs.
    /// </summary>
    internal static Snapshot Later(Snapshot before, Func<Listener, bool> keep, params Listener[] added)
    {
        var next = Demo.Snapshot();
        next.Ts = before.Ts + Recorder.IntervalMs;
        next.Listeners = [.. next.Listeners.Where(keep), .. added];
        return next;
    }

    /// <summary>
    /// Single throws unless exactly one open span matches the port and protocol, so this can't be
    /// used for UDP 5353, which holds two spans.
    /// </summary>
    static SpanRow OpenOn(Db db, int port, string proto = "TCP") => db.OpenSpans().Single(s => s.Port == port && s.Proto == proto);

    [Fact]
    public void Record_opens_one_span_per_key_and_closes_the_one_that_went()
    {
        using var _ = new Scratch();
        using var db = new Db();
        var recorder = new Recorder();
        var first = Demo.Snapshot();

        // true marks this as the recorder's first sweep, which the later tests show also sets the
        // baseline without raising alerts.
        int ports = recorder.Record(db, first, true);

        // Chrome and the DNS Client share UDP 5353: two spans, one port.
        Assert.Equal(first.Listeners.Count, db.OpenSpans().Count);
        Assert.Equal(first.Listeners.Count - 1, ports);
        Assert.Equal(2, db.OpenSpans().Count(s => s.Port == 5353));
        var python = OpenOn(db, 8000);
        Assert.True(python.OpenedKnown);
        // A span opened on the first sweep takes the socket's own Created time as its start and
        // marks that start as known.
        Assert.Equal(first.Listeners.Single(l => l.Sock.LocalPort == 8000).Sock.Created, python.Opened);

        // A first sweep repeated (its alerts failed after the batch) keeps the spans it holds open.
        recorder.Record(db, first, true);
        Assert.Equal(first.Listeners.Count, db.OpenSpans().Count);

        // The second sweep drops port 8000, so python's span should close and every other span
        // should stay open.
        var second = Later(first, l => l.Sock.LocalPort != 8000);
        recorder.Record(db, second, false);

        Assert.Equal(first.Listeners.Count - 1, db.OpenSpans().Count);
        var closed = db.Spans(0, long.MaxValue).Single(s => s.Id == python.Id);
        // A listener missing from a sweep one interval after it was last seen is closed at that
        // sweep's timestamp, and the close time is marked known.
        Assert.Equal(second.Ts, closed.Closed);
        Assert.True(closed.ClosedKnown);
        // Every span still open has its LastSeen moved on to the newest sweep.
        Assert.All(db.OpenSpans(), s => Assert.Equal(second.Ts, s.LastSeen));
    }

    [Fact]
    public void A_new_recorder_carries_on_or_closes_what_an_earlier_run_left_open()
    {
        using var _ = new Scratch();
        using var db = new Db();
        var first = Demo.Snapshot();
        // A separate Recorder instance with no memory of its own, so any carry-over must come from
        // what is stored in the Db.
        new Recorder().Record(db, first, true);
        var mysql = OpenOn(db, 3306);
        var vite = OpenOn(db, 5173);
        var web = OpenOn(db, 80);

        // The next run: Vite has gone, and port 80's socket is new since the last sighting.
        var again = Later(first, l => l.Sock.LocalPort != 5173);
        // Setting Created later than first.Ts, the last sighting, makes port 80's socket look
        // newer than the span the earlier run left open.
        foreach (var l in again.Listeners.Where(l => l.Sock.LocalPort == 80))
            l.Sock.Created = first.Ts + 2 * Recorder.IntervalMs;
        // A new Recorder's first sweep compares against the spans left open in the Db.
        new Recorder().Record(db, again, true);

        Assert.Equal(mysql.Id, OpenOn(db, 3306).Id);
        var all = db.Spans(0, long.MaxValue);
        foreach (var gone in new[] { vite, web })
        {
            var row = all.Single(s => s.Id == gone.Id);
            // Spans left open by the earlier run and not carried on are closed at their last
            // sighting, first.Ts, with the close time marked unknown. A close seen between
            // consecutive sweeps is marked known instead.
            Assert.Equal(first.Ts, row.Closed);
            Assert.False(row.ClosedKnown);
        }
        var reopened = OpenOn(db, 80);
        Assert.NotEqual(web.Id, reopened.Id);
        // The replacement span for port 80 starts at the new socket's Created time.
        Assert.Equal(first.Ts + 2 * Recorder.IntervalMs, reopened.Opened);
    }

    [Fact]
    public void First_sweep_sets_the_baseline_quietly_then_new_exposure_and_unsigned_alert_once()
    {
        using var _ = new Scratch();
        using var db = new Db();
        var recorder = new Recorder();
        var first = Demo.Snapshot();
        recorder.Record(db, first, true);
        // The demo's unsigned sync-agent is already there: the baseline takes it quietly.
        Assert.Empty(db.Alerts());
        // The first sweep stores a state entry under the key "baseline".
        Assert.NotNull(db.GetState<string>("baseline"));

        // An unsigned listener reachable from any network, so it should trigger both the
        // new-exposure alert and the unsigned alert.
        var agent = Listen("agent.exe", 9999, Signed.No);
        var second = Later(first, _ => true, agent);
        recorder.Record(db, second, false);
        // Recording agent again on the next sweep must not repeat either alert, so the count stays
        // at two.
        recorder.Record(db, Later(second, _ => true, agent), false);

        var alerts = db.Alerts();
        Assert.Equal(2, alerts.Count);
        var exposed = alerts.Single(a => a.Kind == Alerts.NewExposed);
        Assert.Equal(9999, exposed.Port);
        Assert.Contains("agent.exe is listening on port 9999", exposed.Title);
        // Listen sets no Firewall verdict, so the message carries the same short exposure text
        // that Listener.ExposureShort gives for AnyNetwork with a null verdict.
        Assert.Contains("Any network · firewall not readable", exposed.Message);
        Assert.Single(alerts, a => a.Kind == Alerts.Unsigned);
    }

    [Fact]
    public void An_alert_switched_off_in_settings_raises_nothing()
    {
        using var _ = new Scratch();
        using var db = new Db();
        var recorder = new Recorder();
        var first = Demo.Snapshot();
        recorder.Record(db, first, true);
        // The settings are switched off after the first sweep, so only the later sweep's alerts
        // are suppressed.
        var settings = db.LoadSettings();
        settings.AlertNewExposed = false;
        settings.AlertUnsigned = false;
        db.SaveSettings(settings);

        recorder.Record(db, Later(first, _ => true, Listen("agent.exe", 9999, Signed.No)), false);

        Assert.Empty(db.Alerts());
    }

    [Fact]
    public void Favourites_learn_their_owner_and_alert_when_it_goes_or_another_program_takes_it()
    {
        using var _ = new Scratch();
        using var db = new Db();
        var settings = db.LoadSettings();
        // The favourites name only a port. The first sweep fills in Usual and UsualIdentity from
        // whatever program is listening there.
        settings.Favourites = [new Favourite { Port = 80 }, new Favourite { Port = 443 }, new Favourite { Port = 3306 }];
        db.SaveSettings(settings);
        var recorder = new Recorder();
        var first = Demo.Snapshot();
        recorder.Record(db, first, true);

        // Settings are reloaded to show that Record saved what it learned.
        var learned = db.LoadSettings().Favourites.Single(f => f.Port == 3306);
        Assert.Equal("mysqld.exe", learned.Usual);
        Assert.Equal(first.Listeners.Single(l => l.Sock.LocalPort == 3306).Proc.Identity, learned.UsualIdentity);
        Assert.Empty(db.Alerts());

        // Port 80 goes, and python.exe takes 443 from httpd.exe.
        var second = Later(first, l => l.Sock.LocalPort is not (80 or 443), Listen("python.exe", 443, pid: 9916));
        recorder.Record(db, second, false);
        // The same state recorded a second time checks that each favourite alert is raised once,
        // which Assert.Single below enforces.
        recorder.Record(db, Later(second, l => l.Sock.LocalPort is not (80 or 443), Listen("python.exe", 443, pid: 9916)), false);

        var alerts = db.Alerts();
        var gone = Assert.Single(alerts, a => a.Kind == Alerts.FavouriteGone);
        Assert.Equal("Port 80 has stopped", gone.Title);
        Assert.StartsWith("httpd.exe is no longer listening on port 80", gone.Message);
        var taken = Assert.Single(alerts, a => a.Kind == Alerts.FavouriteTaken);
        Assert.Equal("Port 443 has been taken by python.exe", taken.Title);
        // Port 3306 keeps its learned owner, so it gets no alert.
        Assert.DoesNotContain(alerts, a => a.Port == 3306);
    }
}
