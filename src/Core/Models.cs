using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Switchboard.Core;

/// <summary>One row of the socket tables, before any process or firewall detail is attached, carrying the raw address and port exactly as the kernel tables report them.</summary>
public sealed class Sock
{
    public bool Tcp, V6;
    /// <summary>The local address exactly as the table reports it.</summary>
    public IPAddress Local = IPAddress.Any;
    public int LocalPort;
    public IPAddress? Remote;
    public int RemotePort, State, Pid;
    /// <summary>The socket's creation time as the table reports it.</summary>
    public long Created;
    /// <summary>The name of the module that owns this socket, when the table names one.</summary>
    public string? Module;

    public string Proto => Tcp ? "TCP" : "UDP";
    /// <summary>
    /// UDP has no connection state, so every UDP row counts as listening; a TCP row counts only in
    /// state 2.
    /// </summary>
    public bool Listening => !Tcp || State == TcpState.Listen;
    public bool Loopback => IPAddress.IsLoopback(Local);
    /// <summary>
    /// Both the IPv4 and the IPv6 any-address count, so a dual-stack wildcard reads the same as an
    /// IPv4 one.
    /// </summary>
    public bool Wildcard => Local.Equals(IPAddress.Any) || Local.Equals(IPAddress.IPv6Any);
    /// <summary>
    /// IPv6 addresses are bracketed so that a port appended after a colon stays readable, as in
    /// "[::1]:80".
    /// </summary>
    public string LocalText => V6 ? $"[{Local}]" : Local.ToString();
    public string RemoteText => Remote is null ? "" : (Remote.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{Remote}]" : Remote.ToString());

    /// <summary>The kernel's numbered state, put into its MIB_TCP_STATE words, so a line under Active connections can say what the socket is up to.</summary>
    public static string StateName(int s) => s switch
    {
        1 => "Closed",           2 => "Listening",        3 => "Connecting",
        4 => "Being accepted",   5 => "Connected",        6 or 7 => "Closing",
        8 => "Closed by the other side", 9 or 10 => "Closing", 11 => "Just closed", 12 => "Closed",
        _ => "",
    };
}

/// <summary>The kernel's TCP states that the code names, as the numbers <see cref="Sock.State"/> holds.</summary>
public static class TcpState
{
    public const int Listen = 2, Established = 5;
}

/// <summary>One service hosted in a process: its short name and its display name.</summary>
public sealed record Svc(string Name, string Display);

/// <summary>Whether a program's file carries a valid publisher's signature; Unknown until it has been read.</summary>
public enum Signed { Unknown, Yes, No }

/// <summary>Every detail about one process that a listener or connection might want, collected once per pid in a snapshot and shared by every row that process owns.</summary>
public sealed class Proc
{
    public int Pid, ParentPid, Session;
    public string Name = "", ParentName = "";
    public long Started;
    public string? Path, CommandLine, User, Publisher, Description;
    public Signed Signed;
    /// <summary>True where the signature was found in a Windows catalogue rather than in the file itself.</summary>
    public bool CatalogSigned;
    public bool Limited;
    /// <summary>True once the detail pass has run for this process, so it is not asked twice.</summary>
    public bool Detailed;
    public List<Svc> Services = new();

    /// <summary>What this process counts as in the known-good list: the file path when there is one, so two programs that happen to share a name stay apart, and otherwise just the name.</summary>
    public string Identity => (Path ?? Name).ToLowerInvariant();
    /// <summary>
    /// Pid 4 is the Windows System process, which owns the kernel's own sockets.
    /// </summary>
    public bool IsSystem => Pid == 4;
    /// <summary>The file's own description, when it differs from its name, so "svchost.exe" can read as "Service Host" on its own line.</summary>
    public string Friendly
    {
        get
        {
            var d = Description;
            // The name is compared without its extension, so a description of "svchost" for
            // "svchost.exe" still gives "".
            return d is { Length: > 0 } && !d.Equals(System.IO.Path.GetFileNameWithoutExtension(Name), StringComparison.OrdinalIgnoreCase) ? d : "";
        }
    }
}

/// <summary>The firewall's network profiles, as the bits of a <see cref="FwVerdict"/> mask.</summary>
public static class FwProfile
{
    public const int Domain = 1, Private = 2, Public = 4;
}

/// <summary>What the firewall would do to traffic aimed at one listener: each mask's bits name the network profiles (1 Domain, 2 Private, 4 Public); Known is false when the firewall's rules could not be read, in which case the masks mean nothing.</summary>
public sealed class FwVerdict
{
    public bool Known;
    /// <summary>Profiles on which the matching rules allow or block this port and protocol.</summary>
    public int Allowed, Blocked;
    /// <summary>Profiles on which the outcome could not be settled.</summary>
    public int Unsure;
    /// <summary>Profiles on which the firewall is switched off.</summary>
    public int Off;
    /// <summary>Profiles on which a rule lets the port in only through particular local addresses, listed in ViaAddresses.</summary>
    public int Via; public List<string> ViaAddresses = new();
    public List<string> Rules = new();
    /// <summary>Profiles in use right now.</summary>
    public int Active;
    /// <summary>True when a matching rule was limited to particular addresses.</summary>
    public bool Scoped;

    /// <summary>
    /// Open means allowed, firewall off, or let in through an adapter, on at least one profile in
    /// use now; with no active profile this is false.
    /// </summary>
    public bool OpenNow => ((Allowed | Off | Via) & Active) != 0;
    /// <summary>
    /// Unsure counts only when nothing already makes the port open on an active profile.
    /// </summary>
    public bool UnsureNow => !OpenNow && (Unsure & Active) != 0;

    /// <summary>The named networks a mask's bits stand for, comma-separated in the order Domain, Private, Public.</summary>
    public static string Profiles(int mask)
    {
        var names = new List<string>();
        if ((mask & FwProfile.Domain) != 0) names.Add("Domain");
        if ((mask & FwProfile.Private) != 0) names.Add("Private");
        if ((mask & FwProfile.Public) != 0) names.Add("Public");
        return string.Join(", ", names);
    }
}

/// <summary>How far a listening socket can be reached, narrowest first.</summary>
public enum Reach { ThisPc, LocalNetwork, AnyNetwork }

/// <summary>A row under the Exposed tab: a listening socket plus its owning process, with how far it can be reached and what the firewall does about it.</summary>
public sealed class Listener
{
    public required Sock Sock;
    public required Proc Proc;
    public Reach Reach;
    public FwVerdict? Firewall;
    /// <summary>When set, the listener counts as exposed regardless of its reach and the firewall.</summary>
    public bool DevExposed;
    public string Service = "", Adapter = "", Explain = "";
    /// <summary>One-line plain-English guess at what this port number usually serves, so an unfamiliar port has a lead rather than nothing.</summary>
    public string Hint => KnownPorts.Hint(Sock.LocalPort, Sock.Tcp);

    /// <summary>The identity of this listener: protocol, local address, port and pid.</summary>
    public string Key => $"{Sock.Proto}|{Sock.LocalText}|{Sock.LocalPort}|{Sock.Pid}";

    /// <summary>True when the listener can be reached from outside this PC and the firewall lets it in or cannot be read, or when it is marked exposed outright.</summary>
    public bool Exposed => DevExposed || (Reach != Reach.ThisPc && (Firewall is not { Known: true } f || f.OpenNow));
    public string ReachText => Reach == Reach.ThisPc ? "This PC only" : Reach == Reach.LocalNetwork ? "Local network" : "Any network";
    /// <summary>The same thing in three words, for a table where the exposure gets a column of its own rather than a sentence.</summary>
    public string ExposureShort
    {
        get
        {
            if (Reach == Reach.ThisPc) return ReachText;
            var f = Firewall;
            if (f is not { Known: true }) return ReachText + " · firewall not readable";
            // 7 is all three profile bits, so this line fires only when the firewall is off on
            // Domain, Private and Public together.
            if (f.Off == 7) return ReachText + " · firewall off";
            var open = f.Allowed | f.Off;
            // When no profile is marked active, any allowed profile is taken as letting it in,
            // rather than calling it blocked.
            if ((open & f.Active) != 0 || (open != 0 && f.Active == 0)) return ReachText + " · firewall lets it in";
            // The first address with an adapter name is shown; where none has one, the words "one
            // adapter" are used.
            if ((f.Via & f.Active) != 0) return ReachText + " · let in through " + (f.ViaAddresses.Select(SystemPorts.AdapterName).FirstOrDefault(n => n != "") ?? "one adapter");
            // Reached only when nothing lets it in on an active profile, so an allow or via rule
            // here belongs to networks not in use now.
            if (open != 0 || f.Via != 0) return ReachText + " · firewall blocks it on this network";
            // Unsure with no allow means the rules could not be settled, which the text ties to
            // running as administrator.
            return ReachText + (f.Unsure != 0 ? " · firewall: needs administrator" : " · firewall blocks it");
        }
    }
    /// <summary>
    /// The long form of ExposureShort, with the same checks in the same order, naming the profiles
    /// and adapters in full.
    /// </summary>
    public string Exposure
    {
        get
        {
            if (Reach == Reach.ThisPc) return ReachText;
            var f = Firewall;
            if (f is not { Known: true }) return ReachText + " · firewall not readable";
            if (f.Off == 7) return ReachText + " · firewall is off";
            var open = f.Allowed | f.Off;
            // With open 7 every profile is allowed, giving "all networks"; open 2 gives "Private
            // networks".
            var all = open == 7 ? "all networks" : FwVerdict.Profiles(open) + " networks";
            // The names of the adapters the rule lets this listener in through; where none
            // of the addresses has an adapter name, the addresses themselves are listed.
            var via = f.ViaAddresses.Select(SystemPorts.AdapterName).Where(n => n != "").Distinct().ToList();
            var onWhich = via.Count > 0 ? string.Join(", ", via) : string.Join(", ", f.ViaAddresses);
            // The order matters: an allow on an active profile wins over a via rule, which wins
            // over allows that only apply on inactive profiles.
            if ((open & f.Active) != 0 || (open != 0 && f.Active == 0)) return ReachText + " · firewall allows it on " + all;
            if ((f.Via & f.Active) != 0) return ReachText + " · firewall allows it only through " + onWhich;
            if (open != 0) return ReachText + " · firewall allows it on " + all + " (not the kind in use now)";
            if (f.Via != 0) return ReachText + " · firewall allows it only through " + onWhich + " (not in use now)";
            return ReachText + (f.Unsure != 0 ? " · firewall: run as administrator to see" : " · firewall blocks it");
        }
    }
}

/// <summary>A row under the Active connections tab: a conversation with a peer, with its remote end as the kernel tables report it.</summary>
public sealed class Conn
{
    public required Sock Sock;
    public required Proc Proc;
    public string Service = "";

    /// <summary>The identity of this connection, covering both ends and the process.</summary>
    public string Key => $"{Sock.LocalText}|{Sock.LocalPort}|{Sock.RemoteText}|{Sock.RemotePort}|{Sock.Pid}";
}

/// <summary>A point-in-time picture of every listening socket and connection on the machine, with each row's owning process already looked up.</summary>
public sealed class Snapshot
{
    public long Ts;
    public bool Elevated;
    /// <summary>The firewall profiles in use, as a mask (1 Domain, 2 Private, 4 Public).</summary>
    public int ActiveProfiles;
    public string? FirewallNote;
    /// <summary>Whether this snapshot also collected the active connections.</summary>
    public bool WithConnections;
    public List<Listener> Listeners = new();
    public List<Conn> Connections = new();
    /// <summary>The process details, keyed by pid.</summary>
    public Dictionary<int, Proc> Procs = new();
    /// <summary>
    /// The port is matched alone, so TCP and UDP listeners and every address on that port are all
    /// returned.
    /// </summary>
    public IEnumerable<Listener> On(int port) => Listeners.Where(l => l.Sock.LocalPort == port);
}

/// <summary>One entry of the favourites list: a port and what usually listens on it.</summary>
public sealed class Favourite
{
    public int Port { get; set; }
    /// <summary>The name of what usually listens on this port.</summary>
    public string Usual { get; set; } = "";
    /// <summary>The identity of the program that usually listens on this port.</summary>
    public string UsualIdentity { get; set; } = "";
}

public sealed class Settings
{
    /// <summary>"system" (follow Windows), "dark" or "light".</summary>
    public string Theme { get; set; } = "system";
    public List<Favourite> Favourites { get; set; } = new();
    public bool AlertNewExposed { get; set; } = true;
    public bool AlertFavourite { get; set; } = true;
    public bool AlertUnsigned { get; set; } = true;
    /// <summary>Whether peer addresses are looked up to show host names.</summary>
    public bool ReverseLookup { get; set; } = true;
}

/// <summary>One row of the span recorder's table: when an open port was first seen, when it was last seen, when it closed if it already has, and the program, service and addresses it was last seen with.</summary>
public sealed class SpanRow
{
    public long Id;
    public int Port, Pid;
    public long Opened, LastSeen;
    public long? Closed;
    /// <summary>
    /// ClosedKnown starts true and OpenedKnown false, so a fresh row claims no known opening time
    /// until one is set.
    /// </summary>
    public bool OpenedKnown, ClosedKnown = true;
    public bool Exposed;
    public string App = "", Identity = "", Service = "", Proto = "TCP", Addrs = "";

    /// <summary>The span's end for display and the duration column: the closing time when one is known, now otherwise.</summary>
    public long End(long now) => Closed ?? now;
}
