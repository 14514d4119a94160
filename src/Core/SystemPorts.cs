using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Switchboard.Core;

/// <summary>
/// What Windows itself holds open. When a program registers a URL with HTTP.sys, the listening
/// socket is owned by the System process rather than by the program that registered it.
/// </summary>
/// <remarks>
/// The other thing here is the port proxy. "netsh interface portproxy add" hands a connection to
/// a port Windows is itself listening on over to another address. The IP Helper service
/// (iphlpsvc) does it, so the port appears under that service.
/// </remarks>
public static partial class SystemPorts
{
    /// <summary>
    /// These four fields are only ever swapped for a new object inside Refresh, never changed in
    /// place. A reader outside the lock therefore sees either the old table or the new one, never a
    /// half-filled one. Volatile makes the swap visible to other threads.
    /// </summary>
    private static volatile List<HttpUrl> _urls = new();
    private static volatile List<Reservation> _reserved = new();
    private static volatile List<ProxyRule> _proxy = new();
    private static volatile Dictionary<IPAddress, Adapter> _adapters = new();
    private static long _at;
    private static readonly object Gate = new();

    // Processes that hold a port on this machine on behalf of something they serve, usually a
    // Linux distribution under WSL, a container or a Hyper-V virtual machine.
    private static readonly Dictionary<string, string> Forwarders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wslrelay.exe"] = "WSL forwarding: this port is passed from Windows into a Linux distribution running under WSL 2. The program really listening is inside Linux; stopping this relay closes the port on the Windows side.",
        ["wslhost.exe"] = "Part of WSL (Windows Subsystem for Linux): it holds this port on behalf of a Linux distribution.",
        ["wslservice.exe"] = "The WSL service (Windows Subsystem for Linux): it holds this port on behalf of a Linux distribution.",
        ["com.docker.backend.exe"] = "Docker Desktop forwarding: this is a port published by a container. The program really listening is inside the container; stop or re-create the container in Docker to close it.",
        ["vpnkit.exe"] = "Docker Desktop forwarding (its network bridge): this is a port published by a container.",
        ["docker-proxy.exe"] = "Docker forwarding: this is a port published by a container.",
        ["dockerd.exe"] = "The Docker engine: it holds this port for its own control interface or for a container.",
        ["vmms.exe"] = "Hyper-V Virtual Machine Management: it holds this port for managing or connecting to virtual machines.",
        ["vmwp.exe"] = "A Hyper-V virtual machine's worker process: the port belongs to that virtual machine.",
        ["vmcompute.exe"] = "The Hyper-V Host Compute Service, which runs containers and WSL 2 virtual machines.",
        ["vmmem"] = "A virtual machine's memory process (WSL 2 or Hyper-V).",
    };

    // Ports the System process holds for kernel drivers, by (TCP, port).
    private static readonly Dictionary<(bool, int), string> Kernel = new()
    {
        [(true, 445)] = "File and printer sharing (SMB). The Windows kernel's file-server driver listens here for the Server service (LanmanServer). It closes if File and Printer Sharing is turned off or the Server service is stopped.",
        [(true, 139)] = "NetBIOS session service, the older route to file and printer sharing. The kernel's NetBIOS-over-TCP/IP driver holds it once for each network adapter that has NetBIOS switched on.",
        [(false, 137)] = "NetBIOS name service: how older Windows networking finds PCs by name. Held by the kernel's NetBIOS-over-TCP/IP driver, once for each network adapter.",
        [(false, 138)] = "NetBIOS datagram service, used by older Windows network browsing. Held by the kernel's NetBIOS-over-TCP/IP driver, once for each network adapter.",
    };

    // What is usually behind an HTTP.sys port.
    private static readonly Dictionary<int, string> HttpSysUsual = new()
    {
        [80] = "web sites served through Windows (IIS and other programs that use HTTP.sys)",
        [443] = "secure web sites served through Windows (IIS and other programs that use HTTP.sys)",
        [5357] = "network discovery (Web Services for Devices), which lets this PC be found by others on the network",
        [5358] = "network discovery over a secure channel (Web Services for Devices)",
        [5985] = "Windows Remote Management (PowerShell remoting)",
        [5986] = "Windows Remote Management over a secure channel",
        [47001] = "Windows Remote Management's local listener",
        [2869] = "UPnP device discovery (the SSDP Discovery and UPnP Device Host services)",
        [10243] = "Windows Media Player network sharing",
        [10245] = "Windows Media Player network sharing",
        [8005] = "a program using Windows' built-in web listener",
        [3387] = "Remote Desktop Gateway",
        [5000] = "a program using Windows' built-in web listener",
    };

    public static IReadOnlyList<HttpUrl> HttpUrls => _urls;
    public static IReadOnlyList<Reservation> Reservations => _reserved;
    public static IReadOnlyList<ProxyRule> ProxyRules => _proxy;

    [GeneratedRegex(@"^\s+(https?://\S+)\s*$", RegexOptions.IgnoreCase)] private static partial Regex UrlLine();
    [GeneratedRegex(@"^\s+(\d{1,10})\s*$")] private static partial Regex NumberLine();

    [GeneratedRegex(@"(https?://\S+)", RegexOptions.IgnoreCase)] private static partial Regex AnyUrl();
    [GeneratedRegex(@"^https?://[^/]*?:(\d+)/", RegexOptions.IgnoreCase)] private static partial Regex UrlPort();

    /// <summary>
    /// Once on start, then at most every 30 seconds unless forced.
    /// </summary>
    public static void Refresh(bool force = false)
    {
        lock (Gate)
        {
            // Forcing skips only the 30-second wait. The lock still makes concurrent callers take
            // turns.
            if (!force && _at != 0 && Environment.TickCount64 - _at < 30_000) return;
            // The stamp is set before any read, so a refresh that fails still waits the full 30
            // seconds before trying again. A value of zero means Refresh has never run.
            _at = Environment.TickCount64;
            // a read that fails keeps what was there, because a command can be blocked by policy
            // and the table is then better stale than empty.
            try { _adapters = ReadAdapters(); } catch (Exception ex) { Log.Write("Adapters: " + ex.Message); }
            try { _proxy = ReadProxyRules(); } catch (Exception ex) { Log.Write("Port-proxy rules: " + ex.Message); }

            // The two netsh calls run concurrently, so together they take as long as the slower one.
            var state = Task.Run(() => Netsh("http show servicestate view=requestq"));
            var urls = Task.Run(() => Netsh("http show urlacl"));

            try { _urls = ParseServiceState(state.GetAwaiter().GetResult()); }
            catch (Exception ex) { Log.Write("HTTP.sys state: " + ex.Message); }

            try { _reserved = ParseReservations(urls.GetAwaiter().GetResult()); }
            catch (Exception ex) { Log.Write("URL reservations: " + ex.Message); }
        }
    }

    private static string Netsh(string args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        // Reading starts before the wait. If netsh writes more than the pipe holds while nobody
        // reads, it blocks and would never exit.
        var read = p.StandardOutput.ReadToEndAsync();
        // After 8 seconds the process is killed. A timeout or a failed call throws, so Refresh
        // keeps the old table.
        if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } throw new TimeoutException("netsh " + args + " timed out"); }
        string text = read.GetAwaiter().GetResult();
        if (p.ExitCode != 0) throw new IOException($"netsh {args} failed ({p.ExitCode})");
        return text;
    }

    /// <summary>The port written in the URL, or the scheme's default port when none is written.</summary>
    private static int PortOf(string url)
    {
        var m = UrlPort().Match(url);
        return m.Success && int.TryParse(m.Groups[1].Value, out var p)
            ? p
            : (url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
    }

    /// <summary>
    /// One consumer per queue, with that queue's URLs under it. Without the queue header every
    /// URL would wear the last consumer's name.
    /// </summary>
    public static List<HttpUrl> ParseServiceState(string text)
    {
        var result = new List<HttpUrl>();
        var pids = new List<int>();
        var urls = new List<string>();

        // One queue's URLs all take the PIDs collected for that queue. A queue with no URLs adds
        // nothing.
        void Flush()
        {
            // The PIDs are copied because the same list is cleared and reused for the next queue.
            foreach (var u in urls) result.Add(new HttpUrl(u, PortOf(u), [.. pids]));
            pids.Clear();
            urls.Clear();
        }

        bool seenHeader = false;
        foreach (var raw in text.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (raw.Length == 0) continue;

            // A line at column zero starts a new queue, except lines ending in ": " and dashed rules.
            if (!char.IsWhiteSpace(raw[0]))
            {
                // Header lines ending in ": " and dashed rules are skipped without closing the
                // queue. Only other unindented lines start a new one.
                if (raw.EndsWith(": ") || raw.StartsWith('-')) continue;
                if (seenHeader) Flush();
                seenHeader = true;
                continue;
            }

            var url = UrlLine().Match(raw);
            if (url.Success) { urls.Add(url.Groups[1].Value); continue; }

            // A consumer PID is indented the same as the URL but is a bare number. It is read
            // only while no URL has been seen yet for that consumer.
            var n = NumberLine().Match(raw);
            // Only a bare number counts as a PID. The check on urls.Count stops numbers that come
            // after a URL line from being taken as consumers.
            if (n.Success && int.TryParse(n.Groups[1].Value, out var pid) && urls.Count == 0) pids.Add(pid);
        }
        // The last queue has no header after it, so it is closed here. Empty input gives an empty
        // list.
        Flush();
        return result;
    }

    /// <summary>
    /// Each reserved URL with the user that follows it; the user is the text after the first
    /// colon on the next line that carries one.
    /// </summary>
    public static List<Reservation> ParseReservations(string text)
    {
        var result = new List<Reservation>();
        string? url = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();

            var u = AnyUrl().Match(line);
            // URL lines contain colons too, so they are matched first. A second URL with no user
            // between replaces the first, and the first is dropped.
            if (u.Success) { url = u.Groups[1].Value; continue; }
            if (url is null) continue;

            var colon = line.IndexOf(':');
            // The colon must not be the first or the last character, so "User: " with nothing
            // after it is skipped and the URL stays open.
            if (colon > 0 && colon + 1 < line.Length)
            {
                result.Add(new Reservation(url, PortOf(url), line[(colon + 1)..].Trim()));
                url = null;
            }
        }
        return result;
    }

    /// <summary>A registry key that may be absent is a row of nothing, not a failure.</summary>
    private static List<ProxyRule> ReadProxyRules()
    {
        var result = new List<ProxyRule>();
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\PortProxy");
        if (root is null) return result;

        // Each subkey is an address family pairing, and only the subkeys that have a tcp key under
        // them carry rules.
        foreach (var family in root.GetSubKeyNames())
        using (var tcp = root.OpenSubKey(family + @"\tcp"))
        {
            if (tcp is null) continue;
            foreach (var source in tcp.GetValueNames())
            {
                var from = source.Split('/');
                var to = (tcp.GetValue(source) as string ?? "").Split('/');
                if (from.Length == 2 && to.Length == 2
                    && int.TryParse(from[1], out var lp) && int.TryParse(to[1], out var cp))
                    result.Add(new ProxyRule(from[0], lp, to[0], cp));
            }
        }
        return result;
    }

    /// <summary>Each local address with the adapter it belongs to, and whether that adapter is virtual.</summary>
    private static Dictionary<IPAddress, Adapter> ReadAdapters()
    {
        var result = new Dictionary<IPAddress, Adapter>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var desc = nic.Name + " " + nic.Description;
            // Virtual is guessed from the adapter's name and description only. An address held by
            // two adapters keeps the one enumerated last.
            bool virt = desc.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
                     || desc.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
                     || desc.Contains("WSL", StringComparison.OrdinalIgnoreCase)
                     || desc.Contains("Docker", StringComparison.OrdinalIgnoreCase);
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                result[addr.Address] = new Adapter(nic.Name, nic.Description, virt);
        }
        return result;
    }

    public static string AdapterName(string address)
        => IPAddress.TryParse(address, out var ip) && _adapters.TryGetValue(ip, out var a) ? a.Name : "";

    /// <summary>
    /// Whether a socket is reachable from outside this machine, and the adapter it is bound to.
    /// </summary>
    public static (Reach, string) ReachOf(Sock s)
    {
        // Loopback is tested before wildcard, so a socket that is both counts as this PC only.
        if (s.Loopback) return (Reach.ThisPc, "");
        if (s.Wildcard) return (Reach.AnyNetwork, "");
        string label = _adapters.TryGetValue(s.Local, out var a) ? a.Name : "";
        // An address on no known adapter still gets a reach, with an empty label.
        return (IsPrivate(s.Local) ? Reach.LocalNetwork : Reach.AnyNetwork, label);
    }

    public static bool IsPrivate(IPAddress a)
    {
        // Loopback counts as private here, even though ReachOf handles it separately.
        if (IPAddress.IsLoopback(a)) return true;
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = a.GetAddressBytes();
            // This covers 10/8, 172.16/12, 192.168/16, link-local 169.254/16 and 100.64/10. Any
            // other IPv4 address is treated as public.
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);   // carrier grade NAT
        }
        return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6UniqueLocal;
    }

    /// <summary>A plain account of a port: the program holding it, what it is for, and where else reaches it.</summary>
    public static string Explain(Sock s, Proc p, Dictionary<int, Proc> procs)
    {
        var lines = new List<string>();

        if (p.IsSystem)
        {
            // HTTP.sys registrations are TCP only, so a UDP socket never lists URLs or
            // reservations.
            var urls = s.Tcp ? _urls.Where(u => u.Port == s.LocalPort).ToList() : [];
            var reservations = s.Tcp ? _reserved.Where(r => r.Port == s.LocalPort).ToList() : [];

            if (urls.Count > 0)
            {
                lines.Add("Windows itself holds this port, through HTTP.sys (its built-in web listener), and hands what arrives to:");
                // At most eight URLs are listed, and the rest are given as a count.
                foreach (var u in urls.Take(8))
                {
                    // A PID no longer in the process table is shown by number alone.
                    var who = u.Pids.Select(pid => procs.TryGetValue(pid, out var pr)
                        ? $"{pr.Name} (PID {pid}{(pr.Services.Count > 0 ? ", " + string.Join(", ", pr.Services.Select(v => v.Display)) : "")})"
                        : $"PID {pid}").ToList();
                    lines.Add("  •  " + u.Url + "  →  " + (who.Count > 0
                        ? string.Join(", ", who)
                        : "a program that is not saying which"));
                }
                if (urls.Count > 8) lines.Add($"  •  and {urls.Count - 8} more");
                lines.Add("To close the port, stop the program or service named above; the System process itself cannot be stopped.");
            }
            else if (Kernel.TryGetValue((s.Tcp, s.LocalPort), out var known))
            {
                lines.Add(known);
            }
            else if (reservations.Count > 0)
            {
                lines.Add("Windows itself holds this port through HTTP.sys (its built-in web listener). No program is registered on it right now that Windows will name, but these addresses are reserved on it:");
                foreach (var r in reservations.Take(8))
                    lines.Add("  •  " + r.Url + "  reserved for " + r.User);
            }
            else if (s.Tcp && HttpSysUsual.ContainsKey(s.LocalPort))
            {
                // A usual HTTP.sys port, but no registration on it could be read.
                lines.Add("Windows itself holds this port through HTTP.sys (its built-in web listener).");
            }
            else
            {
                lines.Add("Windows itself (the System process) holds this port for one of its kernel drivers. Windows does not say which one, and the System process cannot be stopped.");
            }

            // The usual-purpose line is added only when no live URL named a consumer, and never on
            // a kernel port.
            if (s.Tcp && urls.Count == 0 && HttpSysUsual.TryGetValue(s.LocalPort, out var usual)
                && !Kernel.ContainsKey((true, s.LocalPort)))
                lines.Add("On this port that is usually " + usual + ".");
        }
        else if (Forwarders.TryGetValue(p.Name, out var forwarder))
        {
            lines.Add(forwarder);
        }

        if (s.Tcp)
        {
            // A port-proxy row cannot name the program at the other end. It can only say where
            // the connection is passed on to.
            if (p.Services.Any(v => v.Name.Equals("iphlpsvc", StringComparison.OrdinalIgnoreCase)))
            {
                // Rules are matched on port alone, regardless of listen address, so several rules
                // on one port each add a line.
                foreach (var rule in _proxy.Where(r => r.ListenPort == s.LocalPort))
                {
                    var target = $"{rule.ConnectAddress}:{rule.ConnectPort}";
                    var onVirtual = IPAddress.TryParse(rule.ConnectAddress, out var tip)
                                    && _adapters.Any(a => a.Value.Virtual && SameSubnet20(a.Key, tip))
                        ? " (an address on a WSL or Hyper-V virtual network)"
                        : "";
                    lines.Add("Port-proxy rule: Windows' IP Helper service listens here only to pass connections on to " + target + onVirtual + ". Nothing on this PC answers on this port itself. The rule was added with \"netsh interface portproxy\"; removing the rule closes the port.");
                }
            }
        }

        // The Internet Connection Sharing line is added for both TCP and UDP on ports 53 and 67.
        if (p.Services.Any(v => v.Name.Equals("SharedAccess", StringComparison.OrdinalIgnoreCase))
            && s.LocalPort is 53 or 67)
            lines.Add("Internet Connection Sharing: Windows answers name and address requests here for a shared or virtual network (a mobile hotspot, WSL, or a Hyper-V virtual switch).");

        // The virtual-adapter note applies to any holder, not only System, but never to wildcard
        // or loopback sockets.
        if (!s.Wildcard && !s.Loopback && _adapters.TryGetValue(s.Local, out var a) && a.Virtual)
            lines.Add($"It is bound to \"{a.Name}\", a virtual network adapter ({a.Description}), so it is reachable from the virtual machines or Linux distributions on that network rather than from your real network.");

        return string.Join("\n", lines);
    }

    private static bool SameSubnet20(IPAddress a, IPAddress b)
    {
        if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || b.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var x = a.GetAddressBytes(); var y = b.GetAddressBytes();
        return x[0] == y[0] && x[1] == y[1] && (x[2] & 0xF0) == (y[2] & 0xF0);
    }

    public sealed record HttpUrl(string Url, int Port, List<int> Pids);
    public sealed record Reservation(string Url, int Port, string User);
    public sealed record ProxyRule(string ListenAddress, int ListenPort, string ConnectAddress, int ConnectPort);
    private sealed record Adapter(string Name, string Description, bool Virtual);
}
