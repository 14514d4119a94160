using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class DbTests
{
    [Fact]
    public void Purge_drops_closed_history_past_400_days_but_never_an_open_span()
    {
        using var _ = new Scratch();
        using var db = new Db();
        long now = Fmt.Now, old = now - 401 * Fmt.Day;
        long Span(long opened, long? closed)
        {
            var id = db.InsertSpan(new SpanRow { Port = 80, App = "a", Identity = "a", Opened = opened, LastSeen = closed ?? now });
            if (closed is long c) db.CloseSpan(id, c, true);
            return id;
        }
        var stale = Span(old - Fmt.Day, old);
        var recent = Span(old, now - 399 * Fmt.Day);
        var open = Span(old - 100 * Fmt.Day, null);
        db.AddAlert(old, "exposed", "old", "", 80, "TCP");
        db.AddAlert(now, "exposed", "new", "", 80, "TCP");
        db.StartRun(old);

        db.Purge(now);

        var left = db.Spans(0, long.MaxValue).Select(s => s.Id).ToList();
        Assert.DoesNotContain(stale, left);
        Assert.Contains(recent, left);
        Assert.Contains(open, left);
        Assert.Equal("new", Assert.Single(db.Alerts()).Title);
        Assert.Empty(db.Runs());
    }

    [Fact]
    public void TakeUnshownAlerts_hands_each_alert_out_once()
    {
        using var _ = new Scratch();
        using var db = new Db();
        db.AddAlert(1, "exposed", "one", "", 80, "TCP");
        db.AddAlert(2, "unsigned", "two", "", 81, "UDP");

        Assert.Equal(["one", "two"], db.TakeUnshownAlerts().Select(a => a.Title));
        Assert.Empty(db.TakeUnshownAlerts());
        db.AddAlert(3, "exposed", "three", "", 82, "TCP");
        Assert.Equal("three", Assert.Single(db.TakeUnshownAlerts()).Title);
        Assert.Equal(3, db.Alerts().Count);
    }
}
