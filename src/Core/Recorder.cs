/*
 * Runs the recording loop: about once a minute, or sooner when woken, it takes a snapshot of
 * listening sockets, turns it into spans stored through Db, and then lets Alerts look for new
 * exposures, unsigned programs and changes on favourite ports. Run owns the loop and the run id,
 * while Record keeps _open, which maps each span key to the row this run holds open, so successive
 * sweeps extend, update or close the same rows. The first sweep of a run also reconciles spans an
 * earlier run left open. The very first sweep, with no "baseline" state yet, marks everything seen
 * without alerting. Revision and Status are static so other threads can follow progress.
 */
namespace Switchboard.Core;

public sealed class Recorder
{
    /// <summary>
    /// Both the wait between sweeps and the gap allowed before a span left open by an earlier run
    /// counts as broken.
    /// </summary>
    public const int IntervalMs = 60_000;
    /// <summary>
    /// UDP listeners from this port up are recorded only for favourites, and Alerts folds them all
    /// into the key part "dynamic".
    /// </summary>
    public const int DynamicFrom = 49152;

    /// <summary>
    /// Bumped after every recorded sweep, and once in demo mode, so readers can tell the stored
    /// data changed.
    /// </summary>
    public static volatile int Revision;
    /// <summary>
    /// Always replaced by a new record, so a reader never sees text from one sweep with a port
    /// count from another.
    /// </summary>
    public static volatile RecorderStatus Status = new("Starting…", false, 0, 0);

    private long _run;

    /// <summary>
    /// Auto-reset, so several Wake calls before the next wait still cause only one early sweep.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Span key to the row this run currently holds open, which lets later sweeps update a row in
    /// place or close it.
    /// </summary>
    private readonly Dictionary<string, SpanRow> _open = new();

    // Start a sweep early instead of waiting out the timer.
    public void Wake() => _wake.Set();

    public void Run(Db db, CancellationToken stop)
    {
        if (Paths.Demo)
        {
            Status = new RecorderStatus($"Recording · {Scanner.Take(false).Listeners.Select(l => (l.Sock.Proto, l.Sock.LocalPort)).Distinct().Count()} listening ports", true, Fmt.Now, 0);
            Revision++;
            stop.WaitHandle.WaitOne();
            return;
        }

        Log.Write("Recorder started.");
        // Cleared only after a sweep succeeds, so a failed first sweep repeats the reconciliation
        // and the purge.
        bool first = true;
        // Cleared so that spans from a previous run are reached only through db.OpenSpans on the
        // first sweep.
        _open.Clear();
        _run = db.StartRun(Fmt.Now);

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // No connections are collected, and only the first sweep waits for the firewall
                // service to answer.
                Snapshot snap = Scanner.Take(false, first);
                int ports = Record(db, snap, first);
                Status = new RecorderStatus($"Recording · {ports} listening ports", true, snap.Ts, ports);
                if (first) db.Purge(snap.Ts);
                first = false;
            }
            catch (Exception e)
            {
                // A failed sweep must not stop the recorder, but it still has
                // to say what went wrong.
                Log.Write("Recorder: " + e);
                // Keeps LastRecord and Ports from the last good sweep and replaces only the text.
                Status = Status with { Text = "This minute's record could not be written; see the log file" };
            }

            // WaitAny returns 0 only when stop is signalled; a wake (index 1) or the timeout both
            // lead into the next sweep.
            if (WaitHandle.WaitAny(new WaitHandle[] { stop.WaitHandle, _wake }, IntervalMs) == 0) break;
        }

        try
        {
            // Stamps the open spans and the run with the stop time; failures are ignored so the
            // status and the log still update.
            db.TouchOpenSpans(Fmt.Now);
            db.TouchRun(_run, Fmt.Now);
        }
        catch { }
        Status = new RecorderStatus("Not recording", false, Status.LastRecord, Status.Ports);
        Log.Write("Recorder stopped.");
    }

    // Every TCP listener and every port below the dynamic range is recorded;
    // a UDP port in the dynamic range only when it is one of the favourites.
    public static bool Recorded(Listener l, HashSet<int> favourites) =>
        l.Sock.Tcp || l.Sock.LocalPort < DynamicFrom || favourites.Contains(l.Sock.LocalPort);

    // A span is one way of listening. The addresses a socket is bound to are
    // not part of the key, so changing them updates the same span.
    private static string KeyOf(Listener l) =>
        $"{l.Sock.Proto}|{l.Sock.LocalPort}|{l.Proc.Identity}|{l.Service}";

    /// <summary>
    /// Must build the same string as the Listener overload, or rows from the database would never
    /// match the current groups.
    /// </summary>
    private static string KeyOf(SpanRow s) =>
        $"{s.Proto}|{s.Port}|{s.Identity}|{s.Service}";

    /// <summary>
    /// Everything runs inside one db.Batch: reconcile, update, insert, close and touch. The return
    /// value counts distinct (protocol, port) pairs, so TCP 80 held under two identities yields two
    /// keys but counts once.
    /// </summary>
    public int Record(Db db, Snapshot snap, bool first)
    {
        Settings settings = db.LoadSettings();
        HashSet<int> favourites = settings.Favourites.Select(f => f.Port).ToHashSet();

        Dictionary<string, List<Listener>> now = snap.Listeners
            .Where(l => Recorded(l, favourites))
            .GroupBy(KeyOf)
            .ToDictionary(g => g.Key, g => g.ToList());

        // True only until the first sweep ever completes, since the state is written at the end of
        // this method.
        bool baseline = db.GetState<string>("baseline") is null;
        long ts = snap.Ts;

        db.Batch(() =>
        {
            if (first)
            {
                foreach (SpanRow s in db.OpenSpans())
                {
                    string key = KeyOf(s);
                    // A span this run already holds (a first sweep repeated after a failure) stays open.
                    if (_open.TryGetValue(key, out SpanRow? held) && held.Id == s.Id) continue;
                    // Example: LastSeen 10:00:00 and the earliest current socket created at 10:05
                    // means the port went away in between, so the old row closes at LastSeen and a
                    // new span is inserted below.
                    bool againAt = now.TryGetValue(key, out List<Listener>? back)
                        && back.Min(l => l.Sock.Created) > s.LastSeen + IntervalMs;
                    // Also closed when nothing listens under the key now, or when _open already
                    // holds another row with the same key; otherwise the row is adopted and
                    // continues.
                    if (back is null || againAt || _open.ContainsKey(key))
                        db.CloseSpan(s.Id, s.LastSeen, false);
                    else
                        _open[key] = s;
                }
            }

            foreach ((string key, List<Listener> group) in now)
            {
                Listener main = group[0];
                // Sorted and de-duplicated, so the comparison below changes only when the set of
                // addresses changes.
                string addrs = string.Join(", ", group.Select(l => l.Sock.LocalText).Distinct().Order());
                bool exposed = group.Any(l => l.Exposed);

                if (_open.TryGetValue(key, out SpanRow? open))
                {
                    // Writes only on a real change, which keeps quiet sweeps to the touch updates.
                    if (open.Addrs != addrs || open.Pid != main.Sock.Pid || open.Exposed != exposed)
                    {
                        open.Addrs = addrs;
                        open.Pid = main.Sock.Pid;
                        open.Exposed = exposed;
                        db.UpdateSpan(open);
                    }
                    continue;
                }

                // A creation time of 0 counts as unknown. Without one, the span opens at the
                // snapshot time, and OpenedKnown is false only on a first sweep, where the socket
                // may already have existed for some time.
                long created = group.Where(l => l.Sock.Created > 0).Select(l => l.Sock.Created).DefaultIfEmpty(0).Min();
                SpanRow span = new()
                {
                    Proto = main.Sock.Proto, Port = main.Sock.LocalPort, Addrs = addrs,
                    App = main.Proc.Name, Identity = main.Proc.Identity, Service = main.Service,
                    Pid = main.Sock.Pid,
                    Opened = created > 0 ? created : ts, OpenedKnown = created > 0 || !first,
                    LastSeen = ts, Exposed = exposed,
                };
                db.InsertSpan(span);
                _open[key] = span;
            }

            // What is open here but no longer in the list has gone since the
            // last sweep, which can be up to a minute ago.
            foreach ((string key, SpanRow span) in _open.Where(o => !now.ContainsKey(o.Key)).ToList())
            {
                db.CloseSpan(span.Id, ts, true);
                _open.Remove(key);
            }

            // Stamps every span still open and the run with this sweep's time, inside the same
            // batch as the changes.
            db.TouchOpenSpans(ts);
            db.TouchRun(_run, ts);
        });

        // Runs after the batch with the baseline flag read before it, so the first sweep ever
        // marks keys seen without alerting.
        Alerts.Check(db, snap, settings, favourites, baseline);
        if (baseline) db.SetState("baseline", ts.ToString());

        Revision++;
        return now.Values.Select(v => (v[0].Sock.Proto, v[0].Sock.LocalPort)).Distinct().Count();
    }
}

public static class Alerts
{
    /// <summary>
    /// Alert kinds passed to AddAlert; one of them is raised as each condition below is met.
    /// </summary>
    public const string NewExposed = "exposed";
    public const string Unsigned = "unsigned";
    public const string FavouriteGone = "fav-gone";
    public const string FavouriteTaken = "fav-taken";

    /// <summary>
    /// Goes through the listeners Recorder records and raises exposure and unsigned alerts once per
    /// seen key. Then, for each favourite, it compares the current owner with the one stored in
    /// FavState and raises gone or taken alerts.
    /// </summary>
    public static void Check(Db db, Snapshot snap, Settings settings, HashSet<int> favourites, bool baseline)
    {
        long ts = snap.Ts;

        // What the watcher has already dealt with does not alert again, whether
        // or not it was written down.
        foreach (Listener l in snap.Listeners.Where(l => Recorder.Recorded(l, favourites)))
        {
            Proc proc = l.Proc;
            // Dynamic ports collapse into one key part, so a program hopping between them is
            // reported once per protocol.
            string port = l.Sock.LocalPort >= Recorder.DynamicFrom ? "dynamic" : l.Sock.LocalPort.ToString();
            string hint = l.Hint == "" ? "" : " (usually used for " + l.Hint + ")";
            // A "One of" list is left out of the name because it does not say which service owns
            // the socket.
            string who = proc.Name + (l.Service != "" && !l.Service.StartsWith("One of") ? " · " + l.Service : "");

            if (l.Exposed)
            {
                string key = $"net|{proc.Identity}|{l.Sock.Proto}|{port}";
                if (!db.Seen(key))
                {
                    db.MarkSeen(key, ts);
                    if (!baseline && settings.AlertNewExposed)
                        db.AddAlert(ts, NewExposed,
                            $"{proc.Name} is listening on port {l.Sock.LocalPort}",
                            $"{who} has opened {l.Sock.Proto} port {l.Sock.LocalPort}{hint}, reachable from the network for the first time. {l.Exposure}.",
                            l.Sock.LocalPort, l.Sock.Proto);
                }
            }

            // Needs a known path, both for the File part of the message and so that Signed.No
            // refers to an actual file.
            if (proc.Signed == Signed.No && proc.Path is not null)
            {
                string key = $"unsigned|{proc.Identity}";
                if (!db.Seen(key))
                {
                    db.MarkSeen(key, ts);
                    if (!baseline && settings.AlertUnsigned)
                        db.AddAlert(ts, Unsigned,
                            "An unsigned program is listening: " + proc.Name,
                            $"{proc.Name} has no publisher's signature and has opened {l.Sock.Proto} port {l.Sock.LocalPort}{hint}. {l.ReachText}. File: {proc.Path}",
                            l.Sock.LocalPort, l.Sock.Proto);
                }
            }
        }

        // With no favourites, FavState is neither read nor saved.
        if (settings.Favourites.Count == 0) return;

        FavState state = db.GetState<FavState>("favourites") ?? new FavState();
        bool changed = false;

        foreach (Favourite f in settings.Favourites)
        {
            // When both protocols use the port, the TCP listener is preferred, because true sorts
            // first in descending order.
            Listener? on = snap.On(f.Port).OrderByDescending(l => l.Sock.Tcp).FirstOrDefault();
            string port = f.Port.ToString();
            // Identity stored for this port by the previous check; an empty string means nothing
            // was listening.
            string was = state.Owner.GetValueOrDefault(port, "");
            string now = on?.Proc.Identity ?? "";

            // The first process seen on a favourite without a usual owner becomes its usual owner.
            if (on is not null && f.UsualIdentity == "")
            {
                f.Usual = on.Proc.Name;
                f.UsualIdentity = on.Proc.Identity;
                changed = true;
            }

            // Example: usual A, was A and now B gives a takeover alert. Was B and now empty gives
            // a gone alert. A usual owner filled in just above equals now, so it never raises a
            // takeover.
            if (!baseline && settings.AlertFavourite && was != now)
            {
                string hint = KnownPorts.Hint(f.Port) is { Length: > 0 } h ? " (" + h + ")" : "";
                // The gone message uses the last name stored for the port, falling back to the
                // file-name part of the stored identity.
                if (on is null && was != "")
                    db.AddAlert(ts, FavouriteGone,
                        $"Port {f.Port} has stopped",
                        $"{state.Name.GetValueOrDefault(port, Path.GetFileName(was))} is no longer listening on port {f.Port}{hint}. Nothing has the port now.",
                        f.Port, "TCP");
                else if (on is not null && f.UsualIdentity != "" && now != f.UsualIdentity)
                    db.AddAlert(ts, FavouriteTaken,
                        $"Port {f.Port} has been taken by {on.Proc.Name}",
                        $"Port {f.Port}{hint} usually belongs to {f.Usual}. Now {on.Proc.Name} (PID {on.Proc.Pid}) is listening on it instead.",
                        f.Port, on.Sock.Proto);
            }

            // Owner is overwritten on every check, but Name is kept when the port is empty, so a
            // later gone message can still name the previous owner.
            state.Owner[port] = now;
            if (on is not null) state.Name[port] = on.Proc.Name;
        }

        // Forget ports that are no longer favourites, so dropping one and
        // adding it again later starts from a clean slate.
        foreach (string port in state.Owner.Keys.Where(k => !favourites.Contains(int.Parse(k))).ToList())
            state.Owner.Remove(port);
        // Saved on every check, so the next check compares against this one.
        db.SetState("favourites", state);

        // Remember who owned each favourite the first time this installation
        // sees one, so a takeover can be spotted afterwards.
        if (changed)
        {
            // Settings are read again and only the usual owners learned here are copied into
            // favourites that still lack one. This way changes saved since Record loaded its
            // settings are not overwritten.
            Settings fresh = db.LoadSettings();
            foreach (Favourite f in fresh.Favourites)
                if (f.UsualIdentity == "" && settings.Favourites.FirstOrDefault(x => x.Port == f.Port) is { UsualIdentity: not "" } was)
                {
                    f.Usual = was.Usual;
                    f.UsualIdentity = was.UsualIdentity;
                }
            db.SaveSettings(fresh);
        }
    }

    /// <summary>
    /// Persisted under "favourites" and keyed by port number as text, which is why it is parsed
    /// back with int.Parse.
    /// </summary>
    public sealed class FavState
    {
        public Dictionary<string, string> Owner { get; set; } = new();
        public Dictionary<string, string> Name { get; set; } = new();
    }
}
