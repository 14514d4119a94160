/*
 * Checks two Stopper helpers: Critical, which refuses to stop core Windows processes by PID or by
 * name, and the mapping between a StopOutcome and the helper's process exit code. The round trip
 * keeps every StopResult, and the codes the helper produces itself map to set results.
 */
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class StopperTests
{
    [Fact]
    public void Critical_refuses_what_Windows_cannot_lose_and_lets_a_program_go()
    {
        Assert.NotNull(Stopper.Critical(new Proc { Pid = 0, Name = "System Idle Process" }));
        Assert.NotNull(Stopper.Critical(new Proc { Pid = 4, Name = "System" }));
        Assert.NotNull(Stopper.Critical(new Proc { Pid = 812, Name = "lsass.exe" }));
        // An all-capitals name is still refused.
        Assert.NotNull(Stopper.Critical(new Proc { Pid = 640, Name = "CSRSS.EXE" }));
        Assert.Null(Stopper.Critical(new Proc { Pid = 7312, Name = "httpd.exe" }));
    }

    [Fact]
    public void An_outcome_survives_the_helpers_exit_code()
    {
        // Code followed by FromCode must give back the same StopResult for every value in the
        // enum.
        foreach (var result in Enum.GetValues<StopResult>())
            Assert.Equal(result, Stopper.FromCode(Stopper.Code(new StopOutcome(result, "said"))).Result);
        // Program.Helper's own codes: 1 for arguments it cannot read, 5 for a PID gone or reused.
        Assert.Equal(StopResult.Failed, Stopper.FromCode(1).Result);
        Assert.Equal(StopResult.Gone, Stopper.FromCode(5).Result);
        // An exit code with no meaning of its own falls back to Failed.
        Assert.Equal(StopResult.Failed, Stopper.FromCode(-1).Result);
    }
}
