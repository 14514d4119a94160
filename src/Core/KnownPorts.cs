using System.Collections.Generic;

namespace Switchboard.Core;

/// <summary>What a well-known or registered port normally serves, hand-chosen from the IANA service-name registry; anything not here gets an empty hint. 't' TCP, 'u' UDP, 'b' both.</summary>
public static class KnownPorts
{
    // Each known port and what it serves; a port that runs the same service over both
    // TCP and UDP (DNS, Kerberos) appears once as 'b'.
    private static readonly (int Port, char Proto, string Hint)[] List =
    {
        (20, 't', "FTP data"),
        (21, 't', "FTP file transfer"),
        (22, 't', "SSH remote login"),
        (23, 't', "Telnet"),
        (25, 't', "SMTP email delivery"),
        (53, 'b', "DNS name look-ups"),
        (67, 'u', "DHCP server"),
        (68, 'u', "DHCP client"),
        (69, 'u', "TFTP"),
        (80, 't', "web (HTTP)"),
        (88, 'b', "Kerberos sign-in"),
        (110, 't', "POP3 email"),
        (111, 'b', "RPC port mapper (NFS)"),
        (119, 't', "NNTP news"),
        (123, 'u', "NTP time sync"),
        (135, 't', "Windows RPC endpoint mapper"),
        (137, 'u', "NetBIOS name service"),
        (138, 'u', "NetBIOS datagrams"),
        (139, 't', "NetBIOS file sharing"),
        (143, 't', "IMAP email"),
        (161, 'u', "SNMP"),
        (162, 'u', "SNMP traps"),
        (389, 'b', "LDAP directory"),
        (443, 't', "secure web (HTTPS)"),
        (443, 'u', "HTTPS over QUIC"),
        (445, 't', "Windows file sharing (SMB)"),
        (465, 't', "SMTP email over TLS"),
        (500, 'u', "IPsec VPN key exchange"),
        (514, 'u', "syslog"),
        (515, 't', "LPD printing"),
        (546, 'u', "DHCPv6 client"),
        (547, 'u', "DHCPv6 server"),
        (554, 't', "RTSP video streaming"),
        (587, 't', "email submission"),
        (631, 't', "IPP printing"),
        (636, 't', "LDAP over TLS"),
        (853, 't', "DNS over TLS"),
        (873, 't', "rsync"),
        (902, 't', "VMware"),
        (912, 't', "VMware"),
        (993, 't', "IMAP email over TLS"),
        (995, 't', "POP3 email over TLS"),
        (1080, 't', "SOCKS proxy"),
        (1194, 'b', "OpenVPN"),
        (1433, 't', "Microsoft SQL Server"),
        (1434, 'u', "SQL Server browser"),
        (1521, 't', "Oracle database"),
        (1701, 'u', "L2TP VPN"),
        (1723, 't', "PPTP VPN"),
        (1883, 't', "MQTT messaging"),
        (1900, 'u', "SSDP device discovery (UPnP)"),
        (2049, 'b', "NFS file sharing"),
        (2179, 't', "Hyper-V virtual machine console"),
        (2181, 't', "ZooKeeper"),
        (2375, 't', "Docker API"),
        (2376, 't', "Docker API over TLS"),
        (2869, 't', "UPnP device host"),
        (3000, 't', "development web servers (Node, Rails, Grafana)"),
        (3001, 't', "development web servers"),
        (3128, 't', "web proxy (Squid)"),
        (3306, 't', "MySQL / MariaDB"),
        (3307, 't', "MySQL (second instance or tunnel)"),
        (3389, 'b', "Remote Desktop"),
        (3478, 'b', "STUN / TURN (calls)"),
        (3702, 'u', "WS-Discovery (network discovery)"),
        (4200, 't', "Angular development server"),
        (4369, 't', "Erlang port mapper"),
        (4500, 'u', "IPsec VPN (NAT traversal)"),
        (5000, 't', "development web servers (Flask, ASP.NET)"),
        (5001, 't', "development web servers (ASP.NET HTTPS)"),
        (5040, 't', "Windows connected devices platform"),
        (5050, 'u', "Windows connected devices platform"),
        (5060, 'b', "SIP calls"),
        (5173, 't', "Vite development server"),
        (5222, 't', "XMPP chat"),
        (5353, 'u', "mDNS (finding devices by name)"),
        (5355, 'u', "LLMNR (finding PCs by name)"),
        (5357, 't', "Windows network discovery"),
        (5432, 't', "PostgreSQL"),
        (5500, 't', "Live Server (editor preview)"),
        (5555, 't', "Android debug bridge over the network"),
        (5601, 't', "Kibana"),
        (5672, 't', "RabbitMQ"),
        (5900, 't', "VNC remote desktop"),
        (5938, 'b', "TeamViewer"),
        (5985, 't', "Windows Remote Management"),
        (5986, 't', "Windows Remote Management over TLS"),
        (6379, 't', "Redis"),
        (6443, 't', "Kubernetes API"),
        (6881, 'b', "BitTorrent"),
        (7680, 't', "Windows Update delivery optimisation"),
        (8000, 't', "development web servers"),
        (8008, 't', "alternative web port"),
        (8080, 't', "alternative web port (proxies, Tomcat, development servers)"),
        (8081, 't', "alternative web port"),
        (8088, 't', "alternative web port"),
        (8443, 't', "alternative HTTPS port"),
        (8883, 't', "MQTT over TLS"),
        (8888, 't', "Jupyter / alternative web port"),
        (9000, 't', "PHP-FPM, SonarQube, MinIO"),
        (9042, 't', "Cassandra"),
        (9090, 't', "Prometheus, Cockpit"),
        (9092, 't', "Kafka"),
        (9100, 't', "network printing (RAW)"),
        (9117, 't', "Jackett"),
        (9200, 't', "Elasticsearch"),
        (9229, 't', "Node.js debugger"),
        (9418, 't', "Git"),
        (10243, 't', "Windows Media Player sharing"),
        (11211, 'b', "Memcached"),
        (11434, 't', "Ollama"),
        (15672, 't', "RabbitMQ management"),
        (17500, 'b', "Dropbox LAN sync"),
        (25565, 't', "Minecraft server"),
        (27015, 'b', "Steam / Source game servers"),
        (27017, 't', "MongoDB"),
        (27036, 'b', "Steam Remote Play"),
        (32400, 't', "Plex"),
        (41641, 'u', "Tailscale"),
        (47001, 't', "Windows Remote Management"),
        (51820, 'u', "WireGuard VPN"),
    };

    /// <summary>Every mapping as a (port, tcp?) lookup table built once at start.</summary>
    private static readonly Dictionary<(int Port, bool Tcp), string> Map = Build();

    /// <summary>Fills the lookup table: a 'b' entry lands under both protocols, so a port serving both is found either way.</summary>
    private static Dictionary<(int, bool), string> Build()
    {
        var map = new Dictionary<(int, bool), string>();
        foreach (var (port, proto, hint) in List)
        {
            // A 'b' entry is written under both keys; a later entry for the same port and protocol
            // replaces an earlier one, so 443 keeps its separate TCP and UDP meanings.
            if (proto is 'b' or 't') map[(port, true)] = hint;
            if (proto is 'b' or 'u') map[(port, false)] = hint;
        }
        return map;
    }

    /// <summary>The plain-English mapping for a port and protocol, or "" when the port has nothing well-known to say about it.</summary>
    public static string Hint(int port, bool tcp) => Map.GetValueOrDefault((port, tcp), "");
    /// <summary>The hint for this port regardless of protocol, preferring the TCP meaning when both are listed.</summary>
    public static string Hint(int port) => Map.GetValueOrDefault((port, true)) ?? Map.GetValueOrDefault((port, false), "");

    /// <summary>Whether what is behind a listener looks like a web server, by its port or by the program behind it, so "open in browser" only offers itself where it makes sense.</summary>
    public static bool LooksLikeWeb(Listener l)
    {
        // Every UDP listener is ruled out at once, whatever its port or program.
        if (!l.Sock.Tcp) return false;
        var port = l.Sock.LocalPort;
        var webPort = port is 80 or 443 or 591 or 3000 or 3001 or 4200 or 5000 or 5001 or 5173 or 5500
            or 8000 or 8008 or 8080 or 8081 or 8088 or 8443 or 8888 or 9000 or 9090 or 9117;
        if (webPort) return true;
        // The name is lowered before the comparison, so "Node.exe" and "node.exe" both match.
        return l.Proc.Name.ToLowerInvariant() is "httpd.exe" or "nginx.exe" or "caddy.exe" or "node.exe" or "w3wp.exe" or "php.exe" or "python.exe" or "dotnet.exe" or "iisexpress.exe";
    }

    /// <summary>The address a web browser should be sent to so it lands on this server: https for the ports that are obviously secure, http otherwise.</summary>
    public static string BrowserUrl(Listener l)
    {
        var port = l.Sock.LocalPort;
        // Only these three ports get https; a TLS server on any other port is still offered as
        // http.
        var https = port is 443 or 5001 or 8443;
        var scheme = https ? "https" : "http";
        // The address to name: this machine itself when it listens on everything or on
        // its loopback, otherwise the address it is bound to. A wildcard binding has no
        // address any browser can go to.
        var host = l.Sock.Wildcard || l.Sock.Loopback ? "localhost" : l.Sock.LocalText;
        var standard = port == (https ? 443 : 80);
        return $"{scheme}://{host}{(standard ? "" : ":" + port)}/";
    }
}
