using System.Collections.Generic;
using System.Linq;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>
/// The look-up's answer for one port.
/// </summary>
/// <param name="SingleOwner">
/// True when every socket on the port belongs to one process.
/// </param>
public sealed record LookupAnswer(int Port, bool Free, string Text, Listener Owner, bool SingleOwner);

/// <summary>
/// The port look-up: whether a port is free, and if not, which processes hold it.
/// </summary>
public static class Lookup
{
    public static LookupAnswer Answer(Snapshot snap, int port)
    {
        // Every socket listening on the port, from all processes and protocols.
        var on = snap.On(port).ToList();
        string hint = KnownPorts.Hint(port);
        string hintPart = !string.IsNullOrEmpty(hint) ? "  (usually used for " + hint + ")" : "";

        if (on.Count == 0)
            return new(port, true, $"Port {port} is free: nothing on this PC is listening on it.{hintPart}", null, false);

        // The sockets of one process make one line, whatever their protocols.
        var lines = new List<string>();
        foreach (var group in on.GroupBy(l => l.Sock.Pid))
        {
            // Chooses the representative socket: TCP first, then the earliest creation time, with
            // unknown times (0) sorted last.
            var l = group.OrderByDescending(l => l.Sock.Tcp).ThenBy(l => l.Sock.Created == 0 ? long.MaxValue : l.Sock.Created).First();
            var p = l.Proc;
            string protos = string.Join("+", group.Select(l => l.Sock.Proto).Distinct().Order());
            string who = p.Friendly != "" ? $"{p.Name} ({p.Friendly}, PID {p.Pid})" : $"{p.Name} (PID {p.Pid})";
            // Service names beginning "One of" are left out of the line.
            if (l.Service != "" && !l.Service.StartsWith("One of")) who += ", service " + l.Service;
            // The earliest known creation time across the group; 0 when none is known, which drops
            // the "since" wording.
            long since = group.Where(l => l.Sock.Created > 0).Select(l => l.Sock.Created).DefaultIfEmpty(0).Min();
            string when = since > 0 ? $" has had it since {Fmt.Since(since)} ({Fmt.Span(snap.Ts - since)})" : " has it";
            // The exposure shown is the widest of the group's sockets, so one wide socket is not
            // hidden behind a narrow one.
            var widest = group.OrderByDescending(l => l.Reach).ThenByDescending(l => l.Exposed).First();
            lines.Add($"{protos} {port}: {who}{when} · {widest.Exposure}");
        }
        // Owner prefers a TCP socket; SingleOwner is true only when all sockets share one PID.
        var first = on.OrderByDescending(l => l.Sock.Tcp).First();
        return new(port, false, string.Join("   |   ", lines) + hintPart, first, on.Select(l => l.Sock.Pid).Distinct().Count() == 1);
    }
}
