using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class DemoTests
{
    [Fact]
    public void Demo_mode_serves_the_demo_machine_and_Seed_fills_the_store()
    {
        using var _ = new Scratch(demo: true);
        Assert.True(Paths.Demo);

        var snap = Scanner.Take(true);
        Assert.Same(snap, Scanner.Latest);
        Assert.True(snap.WithConnections);
        Assert.Equal("httpd.exe", snap.On(80).Single().Proc.Name);
        Assert.Equal(Reach.LocalNetwork, snap.On(139).Single().Reach);
        Assert.Equal(Reach.ThisPc, snap.On(3306).Single().Reach);
        Assert.NotEmpty(snap.Connections);

        using var db = new Db();
        Demo.Seed(db);

        Assert.Equal(4, db.Runs().Count);
        Assert.Equal(snap.Listeners.Count, db.OpenSpans().Count);
        Assert.True(db.SpanCount() > snap.Listeners.Count);
        Assert.Equal(4, db.Alerts().Count);
        Assert.Empty(db.TakeUnshownAlerts());
        Assert.Equal([80, 443, 3306, 3307, 5432], db.LoadSettings().Favourites.Select(f => f.Port));
        Assert.NotNull(db.GetState<string>("baseline"));
    }
}
