using Mint.Client;
using Switchboard.Core;
using Switchboard.Ui;
using Xunit;

namespace Switchboard.Tests;

public class LookupTests
{
    [Fact]
    public void A_free_port_says_so_with_its_usual_use()
    {
        var answer = Lookup.Answer(Demo.Snapshot(), 5432);

        Assert.True(answer.Free);
        Assert.Null(answer.Owner);
        Assert.False(answer.SingleOwner);
        Assert.Equal("Port 5432 is free: nothing on this PC is listening on it.  (usually used for PostgreSQL)", answer.Text);
    }

    [Fact]
    public void A_port_held_by_one_program_is_one_line_and_offers_Stop()
    {
        var snap = Demo.Snapshot();

        var answer = Lookup.Answer(snap, 3389);

        Assert.False(answer.Free);
        Assert.True(answer.SingleOwner);
        Assert.True(answer.Owner.Sock.Tcp);
        Assert.Equal(1244, answer.Owner.Proc.Pid);
        Assert.StartsWith("TCP+UDP 3389: svchost.exe (Host Process for Windows Services, PID 1244), service Remote Desktop Services (TermService) has had it since ", answer.Text);
        Assert.EndsWith(" · Any network · firewall blocks it  (usually used for Remote Desktop)", answer.Text);
        Assert.DoesNotContain("   |   ", answer.Text);
    }

    [Fact]
    public void A_port_held_by_two_programs_names_both_and_offers_no_Stop()
    {
        var answer = Lookup.Answer(Demo.Snapshot(), 5353);

        Assert.False(answer.Free);
        Assert.False(answer.SingleOwner);
        var lines = answer.Text.Split("   |   ");
        Assert.Equal(2, lines.Length);
        Assert.Contains(lines, l => l.StartsWith("UDP 5353: svchost.exe") && l.Contains("service DNS Client (Dnscache)"));
        Assert.Contains(lines, l => l.StartsWith("UDP 5353: chrome.exe (Google Chrome, PID 10452)"));
    }
}

public class FavStatusTests
{
    [Fact]
    public void A_favourite_is_checking_free_usual_or_taken()
    {
        var snap = Demo.Snapshot();
        var httpd = snap.On(80).Single().Proc;

        Assert.Equal((0, "checking…"), Of(null, new Favourite { Port = 80 }));
        Assert.Equal((0, "nothing listening"), Of(snap, new Favourite { Port = 5432, Usual = "postgres.exe", UsualIdentity = "postgres.exe" }));
        Assert.Equal((1, "httpd.exe"), Of(snap, new Favourite { Port = 80, Usual = "httpd.exe", UsualIdentity = httpd.Identity }));
        Assert.Equal((1, "httpd.exe"), Of(snap, new Favourite { Port = 80 }));
        Assert.Equal((2, "python.exe (usually httpd.exe)"), Of(snap, new Favourite { Port = 8000, Usual = "httpd.exe", UsualIdentity = httpd.Identity }));

        static (int, string) Of(Snapshot? snap, Favourite f) => FavStatus.Of(snap!, f) is var s ? (s.State, s.Text) : default;
    }
}

public class LicensingTests
{
    [Fact]
    public async Task The_gate_runs_a_fresh_trial_keeps_it_on_a_refused_key_and_locks_when_expired()
    {
        using var scratch = new Scratch();
        Licensing.Reload();
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.Status.ShortLabel());
        Assert.True(File.Exists(Path.Combine(Paths.LicenceDir, "trial")));

        var before = Licensing.Status;
        var result = await Licensing.Client.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
        Licensing.Set(result.Status);
        Assert.False(result.Success);
        Assert.Equal(before, Licensing.Status);
        Assert.True(Licensing.Full);

        Environment.SetEnvironmentVariable("SWITCHBOARD_DEV_EXPIRED", "1");
        Licensing.Reload();
        Assert.False(Licensing.Full);
        Assert.Equal("Trial ended", Licensing.ShortLabel(Licensing.Status));
        Licensing.Set((await Licensing.Client.RefreshAsync(force: true)).Status);
        Assert.False(Licensing.Full);
    }
}
