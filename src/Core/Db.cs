/*
 * Keeps a SQLite history of port spans, runs, one-shot "seen" keys, queued alerts and JSON
 * settings blobs, all through one shared connection. The constructor creates the data directory,
 * opens the connection, switches to WAL and creates any missing tables and indexes. Every
 * statement is built by Cmd and run by Exec, Query or a direct scalar call, each inside a lock on
 * _gate, so only one thread uses the connection at a time. A span or run is an interval: a span
 * with a NULL closed column is still open. Purge trims old history.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Switchboard.Core;

/// <summary>The historical store: port spans (plus whether each end is known/observed), detected runs, one-shot alerts (newly seen), and small named blobs (settings).</summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// Monitor locks are reentrant, so Batch and TakeUnshownAlerts can hold this lock and still
    /// call Exec or Query on the same thread.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // busy_timeout makes a locked database wait up to 5000 ms before failing.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        Exec("""
            CREATE TABLE IF NOT EXISTS spans (id INTEGER PRIMARY KEY AUTOINCREMENT, proto TEXT NOT NULL, port INTEGER NOT NULL, addrs TEXT NOT NULL, app TEXT NOT NULL,
                identity TEXT NOT NULL, service TEXT NOT NULL, pid INTEGER NOT NULL, opened INTEGER NOT NULL, opened_known INTEGER NOT NULL, closed INTEGER,
                closed_known INTEGER NOT NULL DEFAULT 1, last_seen INTEGER NOT NULL, exposed INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS spans_opened ON spans (opened);
            CREATE INDEX IF NOT EXISTS spans_closed ON spans (closed);
            CREATE INDEX IF NOT EXISTS spans_port ON spans (port);
            CREATE TABLE IF NOT EXISTS runs (id INTEGER PRIMARY KEY AUTOINCREMENT, start INTEGER NOT NULL, last INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS seen (key TEXT PRIMARY KEY, ts INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, kind TEXT NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL,
                port INTEGER NOT NULL DEFAULT 0, proto TEXT NOT NULL DEFAULT 'TCP', shown INTEGER NOT NULL DEFAULT 0);
            """);
    }

    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // A null value is bound as DBNull.Value, because the provider rejects a plain null
        // parameter value.
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    /// <summary>Runs a batch of statements as one transaction (keeps inserts/closes atomic if something throws midway).</summary>
    public void Batch(Action work)
    {
        // The lock is held for the whole transaction, so statements from other threads cannot
        // interleave between BEGIN and COMMIT. On an exception the work is rolled back and the
        // exception is rethrown.
        lock (_gate)
        {
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string name, object? value)[] args)
    {
        var list = new List<T>();
        // The reader is drained and disposed inside the lock, so the connection is free again
        // before the list is returned.
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(map(r));
        }
        return list;
    }

    // ---- state -----------------------------------------------------------------

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    public T? GetState<T>(string key) where T : class
    {
        string? json;
        // A missing key makes ExecuteScalar return null, which leaves json null.
        lock (_gate) { using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)); json = c.ExecuteScalar() as string; }
        if (json == null) return null;
        // Unreadable or mismatched JSON gives null rather than an exception, so LoadSettings falls
        // back to a fresh Settings.
        try { return JsonSerializer.Deserialize<T>(json); } catch { return null; }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- spans -----------------------------------------------------------------

    private static SpanRow Span(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Proto = r.GetString(1), Port = r.GetInt32(2), Addrs = r.GetString(3), App = r.GetString(4),
        Identity = r.GetString(5), Service = r.GetString(6), Pid = r.GetInt32(7), Opened = r.GetInt64(8),
        OpenedKnown = r.GetInt64(9) != 0, Closed = r.IsDBNull(10) ? null : r.GetInt64(10), ClosedKnown = r.GetInt64(11) != 0,
        LastSeen = r.GetInt64(12), Exposed = r.GetInt64(13) != 0,
    };

    /// <summary>
    /// The column order must match the ordinal reads in Span.
    /// </summary>
    private const string SpanCols = "id, proto, port, addrs, app, identity, service, pid, opened, opened_known, closed, closed_known, last_seen, exposed";

    public List<SpanRow> OpenSpans() => Query($"SELECT {SpanCols} FROM spans WHERE closed IS NULL", Span);

    public long InsertSpan(SpanRow s)
    {
        lock (_gate)
        {
            // closed is left NULL, which marks the span open. closed_known takes its default of 1
            // until CloseSpan sets it.
            using var c = Cmd("""
                INSERT INTO spans (proto, port, addrs, app, identity, service, pid, opened, opened_known, last_seen, exposed)
                VALUES (@proto, @port, @addrs, @app, @identity, @service, @pid, @opened, @known, @seen, @exposed); SELECT last_insert_rowid();
                """,
                ("@proto", s.Proto), ("@port", s.Port), ("@addrs", s.Addrs), ("@app", s.App), ("@identity", s.Identity),
                ("@service", s.Service), ("@pid", s.Pid), ("@opened", s.Opened), ("@known", s.OpenedKnown ? 1 : 0),
                ("@seen", s.LastSeen), ("@exposed", s.Exposed ? 1 : 0));
            // The new row id is written back into s.Id as well as returned, so UpdateSpan and
            // CloseSpan can target it later.
            return s.Id = (long)c.ExecuteScalar()!;
        }
    }

    public void CloseSpan(long id, long ts, bool known) =>
        Exec("UPDATE spans SET closed = @ts, closed_known = @known WHERE id = @id", ("@ts", ts), ("@known", known ? 1 : 0), ("@id", id));

    /// <summary>
    /// Updates every open span at once, with no per-span filter.
    /// </summary>
    public void TouchOpenSpans(long ts) => Exec("UPDATE spans SET last_seen = @ts WHERE closed IS NULL", ("@ts", ts));

    public void UpdateSpan(SpanRow s) =>
        Exec("UPDATE spans SET addrs = @addrs, pid = @pid, exposed = @exposed WHERE id = @id", ("@addrs", s.Addrs), ("@pid", s.Pid), ("@exposed", s.Exposed ? 1 : 0), ("@id", s.Id));

    public List<SpanRow> Spans(long from, long to) =>
        Query($"SELECT {SpanCols} FROM spans WHERE opened <= @to AND (closed IS NULL OR closed >= @from) ORDER BY opened", Span, ("@from", from), ("@to", to));

    public long SpanCount()
    {
        lock (_gate) { using var c = Cmd("SELECT COUNT(*) FROM spans"); return (long)c.ExecuteScalar()!; }
    }

    // ---- runs ------------------------------------------------------------------

    public long StartRun(long ts)
    {
        // start and last both begin at ts; TouchRun then moves last forward.
        lock (_gate) { using var c = Cmd("INSERT INTO runs (start, last) VALUES (@ts, @ts); SELECT last_insert_rowid();", ("@ts", ts)); return (long)c.ExecuteScalar()!; }
    }

    public void TouchRun(long id, long ts) => Exec("UPDATE runs SET last = @ts WHERE id = @id", ("@ts", ts), ("@id", id));

    /// <summary>
    /// Uses the same overlap test as Spans. The default bounds return every run.
    /// </summary>
    public List<(long Start, long Last)> Runs(long from = 0, long to = long.MaxValue) =>
        Query("SELECT start, last FROM runs WHERE start <= @to AND last >= @from ORDER BY start", r => (r.GetInt64(0), r.GetInt64(1)), ("@from", from), ("@to", to));

    // ---- seen / alerts -----------------------------------------------------------

    public bool Seen(string key) { lock (_gate) { using var c = Cmd("SELECT 1 FROM seen WHERE key = @k", ("@k", key)); return c.ExecuteScalar() != null; } }
    /// <summary>
    /// INSERT OR IGNORE keeps the first timestamp when a key is marked again.
    /// </summary>
    public void MarkSeen(string key, long ts) => Exec("INSERT OR IGNORE INTO seen (key, ts) VALUES (@k, @ts)", ("@k", key), ("@ts", ts));

    public void AddAlert(long ts, string kind, string title, string message, int port, string proto) =>
        Exec("INSERT INTO alerts (ts, kind, title, message, port, proto) VALUES (@ts, @kind, @title, @message, @port, @proto)",
            ("@ts", ts), ("@kind", kind), ("@title", title), ("@message", message), ("@port", port), ("@proto", proto));

    private static AlertRow Alert(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt32(5), r.GetString(6));

    // newest first, for the in-window log
    public List<AlertRow> Alerts(int limit = 200) =>
        Query("SELECT id, ts, kind, title, message, port, proto FROM alerts ORDER BY ts DESC, id DESC LIMIT @n", Alert, ("@n", limit));

    public List<AlertRow> TakeUnshownAlerts()
    {
        // The lock spans the select and the update, so an alert added by another thread in between
        // cannot be flagged shown without being returned.
        lock (_gate)
        {
            var rows = Query("SELECT id, ts, kind, title, message, port, proto FROM alerts WHERE shown = 0 ORDER BY ts, id", Alert);
            // WHERE shown = 0 matches exactly the rows just read, because no insert can run while
            // the lock is held.
            if (rows.Count > 0) Exec("UPDATE alerts SET shown = 1 WHERE shown = 0");
            return rows;
        }
    }

    public void Purge(long now)
    {
        // The cutoff is 400 times Fmt.Day before now.
        long cut = now - 400 * Fmt.Day;
        // Open spans are kept whatever their age, because only spans with a non-NULL closed before
        // the cutoff are deleted. The seen and state tables are left untouched.
        Exec("""
            DELETE FROM spans WHERE closed IS NOT NULL AND closed < @cut;
            DELETE FROM runs WHERE last < @cut;
            DELETE FROM alerts WHERE ts < @cut;
            """, ("@cut", cut));
    }
}
