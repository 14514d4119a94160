/*
 * Checks the text and rules shown to users. Listener's short and long exposure text and its
 * Exposed flag follow its reach and firewall verdict. KnownPorts hints depend on port and
 * protocol. Browser links and the web-server guess depend on port, protocol, address and process
 * name. The On helper builds a bare listener with only the fields these need.
 */
using System.Net;
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class WordingTests
{
    /// <summary>
    /// UDP sockets get State 0, since only TCP uses Listen, and Proc carries only a name.
    /// </summary>
    static Listener On(Reach reach, FwVerdict? fw, string address = "0.0.0.0", int port = 8080, bool tcp = true, string name = "tool.exe") => new()
    {
        Sock = new Sock { Tcp = tcp, Local = IPAddress.Parse(address), LocalPort = port, State = tcp ? TcpState.Listen : 0 },
        Proc = new Proc { Name = name },
        Reach = reach,
        Firewall = fw,
    };

    [Fact]
    public void Exposure_follows_the_firewall_verdict()
    {
        const int Private = FwProfile.Private, Public = FwProfile.Public;
        // Each case gives the listener, the expected ExposureShort, the expected Exposure and
        // whether it counts as Exposed.
        var cases = new (Listener L, string Short, string Long, bool Exposed)[]
        {
            (On(Reach.ThisPc, null, "127.0.0.1"), "This PC only", "This PC only", false),
            (On(Reach.AnyNetwork, null), "Any network · firewall not readable", "Any network · firewall not readable", true),
            (On(Reach.AnyNetwork, new FwVerdict { Known = true, Off = 7, Active = Private }), "Any network · firewall off", "Any network · firewall is off", true),
            (On(Reach.LocalNetwork, new FwVerdict { Known = true, Allowed = Private, Active = Private }, "192.168.1.24"),
                "Local network · firewall lets it in", "Local network · firewall allows it on Private networks", true),
            (On(Reach.AnyNetwork, new FwVerdict { Known = true, Allowed = Public, Active = Private }),
                "Any network · firewall blocks it on this network", "Any network · firewall allows it on Public networks (not the kind in use now)", false),
            (On(Reach.AnyNetwork, new FwVerdict { Known = true, Via = Private, ViaAddresses = ["10.0.0.5"], Active = Private }),
                "Any network · let in through one adapter", "Any network · firewall allows it only through 10.0.0.5", true),
            (On(Reach.AnyNetwork, new FwVerdict { Known = true, Unsure = Private, Active = Private }),
                "Any network · firewall: needs administrator", "Any network · firewall: run as administrator to see", false),
            (On(Reach.AnyNetwork, new FwVerdict { Known = true, Blocked = 7, Active = Private }), "Any network · firewall blocks it", "Any network · firewall blocks it", false),
        };
        // Exposed is true for an unreadable or off firewall, a rule that lets it in on the active
        // profile, and a rule that lets it in through one adapter. It is false for local-only
        // listeners, a rule for another profile, a verdict that needs administrator rights, and a
        // block.
        foreach (var (l, shortText, longText, exposed) in cases)
        {
            Assert.Equal(shortText, l.ExposureShort);
            Assert.Equal(longText, l.Exposure);
            Assert.Equal(exposed, l.Exposed);
        }
    }

    [Fact]
    public void KnownPorts_hints_by_port_and_protocol()
    {
        Assert.Equal("secure web (HTTPS)", KnownPorts.Hint(443, true));
        Assert.Equal("HTTPS over QUIC", KnownPorts.Hint(443, false));
        Assert.Equal("DNS name look-ups", KnownPorts.Hint(53, false));
        Assert.Equal("DNS name look-ups", KnownPorts.Hint(53, true));
        // Port 137 has a hint only when the protocol is left out. With TCP given it returns an
        // empty string, and 443 over UDP gets a hint of its own.
        Assert.Equal("", KnownPorts.Hint(137, true));
        Assert.Equal("NetBIOS name service", KnownPorts.Hint(137));
        Assert.Equal("secure web (HTTPS)", KnownPorts.Hint(443));
        Assert.Equal("", KnownPorts.Hint(12345));
    }

    [Fact]
    public void Browser_links_are_offered_for_web_servers_only()
    {
        // 443 maps to https and 80 to http, with the default port left out of the link. The
        // wildcard and loopback addresses become localhost, and IPv6 addresses go in brackets.
        Assert.Equal("https://localhost/", KnownPorts.BrowserUrl(On(Reach.AnyNetwork, null, port: 443)));
        Assert.Equal("http://localhost:8080/", KnownPorts.BrowserUrl(On(Reach.ThisPc, null, "127.0.0.1")));
        Assert.Equal("http://192.168.1.24/", KnownPorts.BrowserUrl(On(Reach.LocalNetwork, null, "192.168.1.24", 80)));
        Assert.Equal("https://[fe80::1]:8443/", KnownPorts.BrowserUrl(new Listener
        {
            Sock = new Sock { Tcp = true, V6 = true, Local = IPAddress.Parse("fe80::1"), LocalPort = 8443 }, Proc = new Proc(),
        }));

        Assert.True(KnownPorts.LooksLikeWeb(On(Reach.ThisPc, null, port: 8080)));
        // An unknown port still looks like a web server when the process name says so. A UDP
        // socket on port 80 never does.
        Assert.True(KnownPorts.LooksLikeWeb(On(Reach.ThisPc, null, port: 12345, name: "Node.exe")));
        Assert.False(KnownPorts.LooksLikeWeb(On(Reach.ThisPc, null, port: 12345)));
        Assert.False(KnownPorts.LooksLikeWeb(On(Reach.ThisPc, null, port: 80, tcp: false)));
    }
}
