/*
 * Checks SystemPorts' two text parsers. ParseServiceState walks request queues and gives each
 * registered URL its port and that queue's process IDs. ParseReservations pairs each reserved URL
 * with its port and the first non-empty user after it.
 */
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class SystemPortsTests
{
    [Fact]
    public void ParseServiceState_gives_each_queue_its_own_consumers()
    {
        // The bare 12 under Registered URLs is not a URL, and the expected count of three shows
        // that it is skipped.
        const string text = """
            Snapshot of HTTP service state (Request Queue View):
            -----------------------------------------------------------------

            Request queue name: Request queue is unnamed.
                Version: 2.0
                Process IDs:
                    2716
                Registered URLs:
                    HTTP://*:5357/3F9C2A61/
                    HTTPS://+:443/SECURE/
                    12

            Request queue name: Request queue is unnamed.
                Process IDs:
                    4000
                    4001
                Registered URLs:
                    HTTP://+:80/Temporary_Listen_Addresses/
            """;

        // The line endings are turned into CRLF, so the parser must work with Windows line breaks.
        var urls = SystemPorts.ParseServiceState(text.Replace("\n", "\r\n"));

        Assert.Equal(3, urls.Count);
        Assert.Equal([5357, 443, 80], urls.Select(u => u.Port));
        // Both URLs in the first queue share that queue's single PID, 2716, and the PIDs 4000 and
        // 4001 don't leak back into it.
        Assert.Equal([2716], urls[0].Pids);
        Assert.Equal([2716], urls[1].Pids);
        Assert.Equal("HTTP://+:80/Temporary_Listen_Addresses/", urls[2].Url);
        Assert.Equal([4000, 4001], urls[2].Pids);
        // Empty input gives an empty list.
        Assert.Empty(SystemPorts.ParseServiceState(""));
    }

    [Fact]
    public void ParseReservations_pairs_each_url_with_the_user_after_it()
    {
        // The second reservation has an empty User line before the real one, so the parser must
        // skip blank users.
        const string text = """
            URL Reservations:
            -----------------

                Reserved URL            : http://*:5357/
                    User: NT AUTHORITY\LOCAL SERVICE
                        Listen: Yes

                Reserved URL            : https://*:5358/
                    User: 
                    User: NT AUTHORITY\NETWORK SERVICE
            """;

        var reserved = SystemPorts.ParseReservations(text);

        Assert.Equal(2, reserved.Count);
        // Reservation compares by value, so each expected entry is built whole: URL, port, then
        // user.
        Assert.Equal(new SystemPorts.Reservation("http://*:5357/", 5357, @"NT AUTHORITY\LOCAL SERVICE"), reserved[0]);
        Assert.Equal(new SystemPorts.Reservation("https://*:5358/", 5358, @"NT AUTHORITY\NETWORK SERVICE"), reserved[1]);
    }
}
