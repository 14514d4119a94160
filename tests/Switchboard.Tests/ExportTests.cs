using System.Net;
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class ExportTests
{
    [Fact]
    public void Csv_quotes_only_what_needs_it_and_counts_data_rows()
    {
        using var scratch = new Scratch();
        var file = Path.Combine(scratch.Dir, "out.csv");

        int n = Export.Csv(file, ["Port", "Note, with comma"],
            [["80", "say \"hi\""], ["443", "two\nlines"], ["8080", null!]]);

        Assert.Equal(3, n);
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(file).Take(3));
        Assert.Equal("Port,\"Note, with comma\"\r\n80,\"say \"\"hi\"\"\"\r\n443,\"two\nlines\"\r\n8080,\r\n".Replace("\r\n", Environment.NewLine),
            File.ReadAllText(file));
    }

    [Fact]
    public void Details_lists_known_facts_only()
    {
        var proc = new Proc { Pid = 4242, Name = "tool.exe", ParentName = null! };
        var web = new Listener
        {
            Sock = new Sock { Tcp = true, Local = IPAddress.Loopback, LocalPort = 80, State = TcpState.Listen, Pid = 4242 },
            Proc = proc, Reach = Reach.ThisPc,
        };
        var other = new Listener { Sock = new Sock { Local = IPAddress.Any, LocalPort = 5353, Pid = 4242 }, Proc = proc, Reach = Reach.AnyNetwork };
        var snap = new Snapshot { Listeners = [web, other] };

        var lines = Export.Details(web, snap).Split(Environment.NewLine);

        Assert.Equal(
        [
            "Port: TCP 80 (usually used for web (HTTP))",
            "Bound to: 127.0.0.1",
            "Exposure: This PC only",
            "Program: tool.exe",
            "PID: 4242",
            "Signature: Not known",
            "Also listening on: UDP 5353",
        ], lines);
    }
}
