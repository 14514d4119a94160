/*
 * Builds a made-up picture of a Windows machine and fills a database with invented history for it.
 * Snapshot stamps the current time into _now and then builds processes, listening sockets and
 * established connections with the P, L and C helpers. Those helpers date every start and creation
 * time as an offset back from _now, so Snapshot must set _now before any of them runs. Seed takes
 * that snapshot and, inside one db.Batch, writes past runs, per-listener spans and alerts. It then
 * stores favourite ports and a baseline time, drawing from a fixed random seed so the spread of
 * spans repeats.
 */
using System.Net;

namespace Switchboard.Core;

/// <summary>
/// The fabricated demo system: a fixed set of 16 processes, served as a live <see cref="Snapshot"/> so the whole app
/// can be tried on it. Some listeners carry an explanation, so the detail view reads like a real machine's.
/// </summary>
public static class Demo
{
    /// Windows' own directory.
    static readonly string Sys = Environment.SystemDirectory;
    const string User = @"DESKTOP\Sam";

    /// <summary>
    /// Time stamp that every helper subtracts its "minutes ago" or "seconds ago" from; it is set at
    /// the start of each Snapshot call.
    /// </summary>
    static long _now;

    /// <summary>
    /// Builds a Proc that started startedMin minutes before _now. Passing any services makes the
    /// parent services.exe (PID 812); with none, the parent is explorer.exe (PID 6120). Limited is
    /// set only when no user is given.
    /// </summary>
    static Proc P(int pid, string name, string? path, string description, string publisher, Signed signed,
        string? user, string? cmd, long startedMin, params Svc[] services)
    {
        // CatalogSigned needs both Signed.Yes and the exact publisher text "Microsoft Windows", so
        // spoolsv.exe gets it but the svchost entries, published as "Microsoft Windows Publisher",
        // do not.
        return new Proc
        {
            Pid = pid, Name = name, Path = path, Description = description, Publisher = publisher,
            Signed = signed, User = user, CommandLine = cmd, Started = _now - startedMin * Fmt.Min,
            ParentPid = services.Length > 0 ? 812 : 6120,
            ParentName = services.Length > 0 ? "services.exe" : "explorer.exe",
            Services = [.. services],
            Detailed = true,
            Limited = user is null,
            CatalogSigned = signed == Signed.Yes && publisher == "Microsoft Windows",
        };
    }
    /// <summary>
    /// Builds one listener for process p, opened openMin minutes before _now. A negative fw gives
    /// no firewall verdict at all; otherwise fw is the set of allowed profiles and the other
    /// profiles are counted as blocked.
    /// </summary>
    static Listener L(Proc p, bool tcp, string address, int port, long openMin, int fw, string rule = "", string explain = "")
    {
        var a = IPAddress.Parse(address);
        // An address containing ':' is treated as IPv6. Only TCP sockets get the Listen state,
        // while UDP ones are left at 0.
        var s = new Sock { Tcp = tcp, V6 = address.Contains(':'), Local = a, LocalPort = port, State = tcp ? TcpState.Listen : 0, Pid = p.Pid, Created = _now - openMin * Fmt.Min };
        // The service label comes from the process's first service only, and stays empty for
        // processes without services.
        return new Listener
        {
            Sock = s, Proc = p, Service = p.Services.Count > 0 ? Scanner.Label(p.Services[0]) : "", Explain = explain,
            Reach = s.Loopback ? Reach.ThisPc : s.Wildcard ? Reach.AnyNetwork : Reach.LocalNetwork,
            Adapter = s.Wildcard || s.Loopback ? "" : "Ethernet",
            Firewall = fw < 0 ? null : new FwVerdict { Known = true, Active = FwProfile.Private, Allowed = fw, Blocked = (FwProfile.Public | FwProfile.Private | FwProfile.Domain) & ~fw, Rules = rule == "" ? [] : [rule] },
        };
    }
    static Conn C(Proc p, int localPort, string remote, int remotePort, long forSec, string host = "")
    {
        var ip = IPAddress.Parse(remote);
        if (host != "") Rdns.Preset(ip, host);
        var loop = IPAddress.IsLoopback(ip);
        return new Conn { Proc = p, Sock = new Sock
        {
            Tcp = true, Local = IPAddress.Parse(loop ? "127.0.0.1" : "192.168.1.24"), LocalPort = localPort,
            Remote = ip, RemotePort = remotePort, State = TcpState.Established, Pid = p.Pid, Created = _now - forSec * Fmt.Sec,
        } };
    }
    /// <summary>
    /// Each call re-reads the clock, so all times are fresh relative to the moment of the call.
    /// </summary>
    public static Snapshot Snapshot()
    {
        _now = Fmt.Now;
        // Reverse lookups are switched off before C presets host names for the demo connections.
        Rdns.Enabled = false;
        var svc = Path.Combine(Sys, "svchost.exe");
        var system = P(4, "System", null, "The Windows kernel and its drivers", "Microsoft Windows", Signed.Yes, "SYSTEM", null, 8640);
        var httpd = P(7312, "httpd.exe", @"C:\Apache24\bin\httpd.exe", "Apache HTTP Server", "Apache Software Foundation", Signed.Yes, User, @"C:\Apache24\bin\httpd.exe -d C:/Apache24", 4450);
        var mysqld = P(5188, "mysqld.exe", @"C:\Program Files\MariaDB 11.4\bin\mysqld.exe", "MariaDB database server", "MariaDB Corporation Ab", Signed.Yes, "NT AUTHORITY\\NetworkService", null, 8636, new Svc("MariaDB", "MariaDB"));
        var ssh = P(9120, "ssh.exe", Path.Combine(Sys, @"OpenSSH\ssh.exe"), "OpenSSH client", "Microsoft Windows", Signed.Yes, User, "ssh -N -L 3307:db.internal:3306 deploy@bastion.example.net", 412);
        var node = P(14236, "node.exe", @"C:\Program Files\nodejs\node.exe", "Node.js JavaScript Runtime", "OpenJS Foundation", Signed.Yes, User, @"node .\node_modules\vite\bin\vite.js --host", 96);
        var python = P(11872, "python.exe", @"C:\Users\Sam\AppData\Local\Programs\Python\Python312\python.exe", "Python", "Python Software Foundation", Signed.Yes, User, "python -m http.server 8000", 38);
        var agent = P(15540, "sync-agent.exe", @"C:\Tools\sync-agent\sync-agent.exe", "", null, Signed.No, User, @"C:\Tools\sync-agent\sync-agent.exe --listen 0.0.0.0:8088", 17);
        var rdp = P(1244, "svchost.exe", svc, "Host Process for Windows Services", "Microsoft Windows Publisher", Signed.Yes, "NT AUTHORITY\\NetworkService", null, 8640, new Svc("TermService", "Remote Desktop Services"));
        var rpc = P(964, "svchost.exe", svc, "Host Process for Windows Services", "Microsoft Windows Publisher", Signed.Yes, "NT AUTHORITY\\NetworkService", null, 8640, new Svc("RpcSs", "Remote Procedure Call (RPC)"));
        var dnsCache = P(2380, "svchost.exe", svc, "Host Process for Windows Services", "Microsoft Windows Publisher", Signed.Yes, "NT AUTHORITY\\NetworkService", null, 8640, new Svc("Dnscache", "DNS Client"));
        var fdResPub = P(2716, "svchost.exe", svc, "Host Process for Windows Services", "Microsoft Windows Publisher", Signed.Yes, "NT AUTHORITY\\LocalService", null, 8640, new Svc("FDResPub", "Function Discovery Resource Publication"));
        var spooler = P(3104, "spoolsv.exe", Path.Combine(Sys, "spoolsv.exe"), "Spooler SubSystem App", "Microsoft Windows", Signed.Yes, "LocalSystem", null, 8640, new Svc("Spooler", "Print Spooler"));
        var wsl = P(13008, "wslrelay.exe", @"C:\Program Files\WSL\wslrelay.exe", "Windows Subsystem for Linux", "Microsoft Corporation", Signed.Yes, User, null, 205);
        var chrome = P(10452, "chrome.exe", @"C:\Program Files\Google\Chrome\Application\chrome.exe", "Google Chrome", "Google LLC", Signed.Yes, User, null, 540);
        var code = P(12660, "Code.exe", @"C:\Users\Sam\AppData\Local\Programs\Microsoft VS Code\Code.exe", "Visual Studio Code", "Microsoft Corporation", Signed.Yes, User, null, 300);
        var thunderbird = P(8804, "thunderbird.exe", @"C:\Program Files\Mozilla Thunderbird\thunderbird.exe", "Thunderbird", "Mozilla Corporation", Signed.Yes, User, null, 520);

        // Only the Private firewall profile is marked active, which matches the Active profile L
        // puts into every firewall verdict.
        var snap = new Snapshot { Ts = _now, ActiveProfiles = FwProfile.Private, WithConnections = true };
        // Processes are keyed by PID, so each of the sixteen PIDs must stay distinct or a later
        // entry replaces an earlier one.
        foreach (var p in new[] { system, httpd, mysqld, ssh, node, python, agent, rdp, rpc, dnsCache, fdResPub, spooler, wsl, chrome, code, thunderbird })
            snap.Procs[p.Pid] = p;
        // RDP's TCP and UDP listeners on port 3389, and Chrome and the DNS Client on UDP 5353, can
        // share a port because they differ in protocol or in process.
        snap.Listeners =
        [
            L(httpd, true, "0.0.0.0", 80, 4450, FwProfile.Public | FwProfile.Private | FwProfile.Domain, "Apache HTTP Server"),
            L(httpd, true, "0.0.0.0", 443, 4450, FwProfile.Public | FwProfile.Private | FwProfile.Domain, "Apache HTTP Server"),
            L(rpc, true, "0.0.0.0", 135, 8640, 0),
            L(system, true, "192.168.1.24", 139, 8640, 0, "", "NetBIOS session service, the older route to file and printer sharing. The kernel's NetBIOS-over-TCP/IP driver holds it once for each network adapter that has NetBIOS switched on."),
            L(system, true, "0.0.0.0", 445, 8640, FwProfile.Private, "File and Printer Sharing (SMB-In)", "File and printer sharing (SMB). The Windows kernel's file-server driver listens here for the Server service (LanmanServer). It closes if File and Printer Sharing is turned off or the Server service is stopped."),
            L(node, true, "0.0.0.0", 5173, 96, FwProfile.Private, "Node.js JavaScript Runtime"),
            L(wsl, true, "127.0.0.1", 8080, 205, -1, "", "WSL forwarding: this port is passed from Windows into a Linux distribution running under WSL 2. The program really listening is inside Linux; stopping this relay closes the port on the Windows side."),
            L(python, true, "127.0.0.1", 8000, 38, -1),
            L(agent, true, "0.0.0.0", 8088, 17, FwProfile.Private, "sync-agent"),
            L(mysqld, true, "127.0.0.1", 3306, 8636, -1),
            L(ssh, true, "127.0.0.1", 3307, 412, -1),
            L(rdp, true, "0.0.0.0", 3389, 8640, 0),
            L(rdp, false, "0.0.0.0", 3389, 8640, 0),
            L(system, true, "0.0.0.0", 5357, 8640, FwProfile.Private, "Network Discovery (WSD Events-In)",
                "Windows itself holds this port, through HTTP.sys (its built-in web listener), and hands what arrives to:\n" +
                "  •  HTTP://*:5357/3f9c2a61-77d0-4c1e-9d2b-5a1e8f0c4b7d/  →  svchost.exe (PID 2716, Function Discovery Resource Publication)\n" +
                "To close the port, stop the program or service named above; the System process itself cannot be stopped."),
            L(dnsCache, false, "0.0.0.0", 5353, 8640, FwProfile.Private, "mDNS (UDP-In)"),
            L(dnsCache, false, "0.0.0.0", 5355, 8640, FwProfile.Private, "Network Discovery (LLMNR-UDP-In)"),
            L(fdResPub, false, "0.0.0.0", 3702, 8640, FwProfile.Private, "Network Discovery (WSD-In)"),
            L(system, false, "192.168.1.24", 137, 8640, FwProfile.Private, "Network Discovery (NB-Name-In)", "NetBIOS name service: how older Windows networking finds PCs by name. Held by the kernel's NetBIOS-over-TCP/IP driver, once for each network adapter."),
            L(spooler, true, "0.0.0.0", 49669, 8640, 0),
            L(chrome, false, "0.0.0.0", 5353, 540, FwProfile.Public | FwProfile.Private | FwProfile.Domain, "Google Chrome (mDNS-In)"),
            L(code, true, "127.0.0.1", 5500, 71, -1),
        ];
        // Some entries are the two ends of one loopback link, such as chrome 52040 to node 5173
        // and its mirror. The local ports of the LAN connections to httpd and svchost match their
        // listeners.
        snap.Connections =
        [
            C(chrome, 51844, "142.250.183.14", 443, 1260, "del11s14-in-f14.1e100.net"),
            C(chrome, 51850, "151.101.1.69", 443, 420, "fastly.stackoverflow.com"),
            C(chrome, 51902, "140.82.113.26", 443, 3480, "lb-140-82-113-26-iad.github.com"),
            C(chrome, 52011, "104.18.32.47", 443, 95),
            C(chrome, 52040, "127.0.0.1", 5173, 61),
            C(node, 5173, "127.0.0.1", 52040, 61),
            C(code, 51377, "13.107.5.93", 443, 7200, "vscode-sync.trafficmanager.net"),
            C(code, 51402, "140.82.114.21", 443, 2710, "lb-140-82-114-21-iad.github.com"),
            C(thunderbird, 50921, "142.251.10.109", 993, 18400, "sg-in-f109.1e100.net"),
            C(thunderbird, 50977, "40.99.34.146", 993, 9120, "outlook.office365.com"),
            C(ssh, 50112, "203.0.113.40", 22, 24720, "bastion.example.net"),
            C(httpd, 80, "192.168.1.57", 61022, 14),
            C(httpd, 443, "192.168.1.57", 61030, 9),
            C(httpd, 49902, "127.0.0.1", 3306, 2900),
            C(mysqld, 3306, "127.0.0.1", 49902, 2900),
            C(python, 8000, "127.0.0.1", 52101, 5),
            C(rdp, 3389, "192.168.1.12", 53544, 1845),
            C(agent, 52200, "198.51.100.23", 8443, 640),
        ];
        return snap;
    }
    /// <summary>
    /// Fills db with a history for the demo machine: four past runs, spans of when each listener
    /// was open, four alerts, favourite ports and a baseline time.
    /// </summary>
    public static void Seed(Db db)
    {
        var now = Fmt.Now;
        var snap = Snapshot();
        // A fixed seed makes the random day offsets and span lengths repeat between calls,
        // provided the draw order in the loop below stays unchanged.
        var rnd = new Random(7);
        db.Batch(() =>
        {
            var start = now - 30 * Fmt.Day;
            // Each pair is days ago when a run started and days ago when it was last touched. The
            // final pair, (3.0, 0.0), is touched at now, so it is the current run.
            foreach (var (daysAgo, lastDays) in new[] { (30.0, 19.4), (17.3, 9.1), (9.05, 3.02), (3.0, 0.0) })
            {
                var r = db.StartRun(now - (long)(daysAgo * Fmt.Day));
                db.TouchRun(r, now - (long)(lastDays * Fmt.Day));
            }
            // Groups are keyed by protocol, port and PID, so listeners on the same port are kept
            // apart when they differ in protocol or process. Only the first listener of each group
            // is used.
            foreach (var g in snap.Listeners.GroupBy(l => (l.Sock.Proto, l.Sock.LocalPort, l.Proc.Pid)))
            {
                var l = g.First();
                // Service-hosted and system listeners get fixed spans instead of random daily
                // ones.
                if (l.Proc.Services.Count > 0 || l.Proc.IsSystem)
                {
                    // This first span starts 30 days back, and known: false records that its
                    // opening time is not really known.
                    AddSpan(start, now - 1676159999, false);
                    AddSpan(now - 1494720000, now - 518400000 - 420000);
                    // An open span from the socket's creation time with no close, so its LastSeen
                    // is now.
                    AddSpan(l.Sock.Created);
                    continue;
                }
                // "Occasional" programs get short, irregular daily spans. Every other program
                // without services, here httpd.exe and chrome.exe, gets nearly all-day spans.
                bool occasional = l.Proc.Name is "node.exe" or "python.exe" or "Code.exe" or "wslrelay.exe" or "ssh.exe" or "sync-agent.exe";
                for (int d = 29; d >= 1; d--)
                {
                    // Days 18 and 19 are skipped for every program, which leaves a gap in the
                    // history.
                    if (d is 18 or 19) continue;
                    // sync-agent.exe only gets history on days 2 and 1, so it looks new.
                    if (l.Proc.Name == "sync-agent.exe" && d > 2) continue;
                    // now % Fmt.Day rounds back to the start of the day, d days back, and a random
                    // 0–89 minutes is added after 4 hours. This draw is made on every day that is
                    // not skipped, even when no span follows.
                    var day = now - d * Fmt.Day - now % Fmt.Day + 4 * Fmt.Hour + rnd.Next(0, 90) * Fmt.Min;
                    // Roughly three days in four, a span of 3 to 8 hours plus 0–59 minutes is
                    // added. On the other days no span is added.
                    if (occasional && rnd.Next(4) != 0) AddSpan(day, day + (3 + rnd.Next(6)) * Fmt.Hour + rnd.Next(60) * Fmt.Min);
                    else if (!occasional && d % 7 == 3) AddSpan(day - 3 * Fmt.Hour, day + 20 * Fmt.Hour);
                    else if (!occasional) AddSpan(day - 4 * Fmt.Hour, day + 19 * Fmt.Hour + 50 * Fmt.Min);
                }
                // After the history, every listener gets one still-open span from its socket's
                // creation time.
                AddSpan(l.Sock.Created);

                // Writes one span for the current listener l. Passing closed also closes the span
                // at that time, while leaving it null keeps the span open with LastSeen = now.
                void AddSpan(long opened, long? closed = null, bool known = true)
                {
                    // A closed span reaching past the socket's creation is left out: the open span covers that time.
                    if (closed > l.Sock.Created) return;
                    // Exposed is copied from the listener, so history spans carry the same
                    // exposure as the live socket.
                    var id = db.InsertSpan(new SpanRow
                    {
                        Proto = l.Sock.Proto, Port = l.Sock.LocalPort, Addrs = l.Sock.LocalText, App = l.Proc.Name,
                        Identity = l.Proc.Identity, Service = l.Service, Pid = l.Proc.Pid,
                        Opened = opened, OpenedKnown = known, LastSeen = closed ?? now, Exposed = l.Exposed,
                    });
                    if (closed is long c)
                        db.CloseSpan(id, c, known: true);
                }
            }
            // Each alert is given a kind string, a title, a body, a port and a protocol, and is
            // dated as an offset back from now.
            db.AddAlert(now - 1020_000, "exposed", "sync-agent.exe is listening on port 8088",
                "sync-agent.exe has opened TCP port 8088 (usually used for alternative web port), reachable from the network for the first time. " +
                "Any network · firewall allows it on Private networks.", 8088, "TCP");
            db.AddAlert(now - 1020_000, "unsigned", "An unsigned program is listening: sync-agent.exe",
                "sync-agent.exe has no publisher's signature and has opened TCP port 8088. Any network. " +
                "File: C:\\Tools\\sync-agent\\sync-agent.exe", 8088, "TCP");
            db.AddAlert(now - 172800_000 - 18000_000, "fav-gone", "Port 3307 has stopped", "ssh.exe is no longer listening on port 3307 (MySQL (second instance or tunnel)). Nothing has the port now.", 3307, "TCP");
            db.AddAlert(now - 518400_000, "fav-taken", "Port 80 has been taken by python.exe",
                "Port 80 (web (HTTP)) usually belongs to httpd.exe. Now python.exe (PID 9916) is listening on it instead.", 80, "TCP");
        });
        // Runs after the batch, in which the four alerts above were added.
        db.TakeUnshownAlerts();
        var settings = db.LoadSettings();
        // Each favourite's usual owner is the first listener on that port in the snapshot. Port
        // 5432 has no listener there, so it falls back to postgres.exe and its install path.
        settings.Favourites = [.. new[] { 80, 443, 3306, 3307, 5432 }.Select(port =>
        {
            var listener = snap.On(port).FirstOrDefault();
            return new Favourite
            {
                Port = port,
                Usual = listener?.Proc.Name ?? "postgres.exe",
                UsualIdentity = listener?.Proc.Identity ?? @"c:\program files\postgresql\17\bin\postgres.exe",
            };
        })];
        db.SaveSettings(settings);
        // The seeding time is stored as text under the key "baseline".
        db.SetState("baseline", now.ToString());
    }
}
