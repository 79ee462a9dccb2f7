/*
 * Checks how listener counts are read from a server's status pages. A local TestServer answers
 * only the paths each test expects and gives 404 for the rest. A blank host or a closed port gives
 * null instead of a count.
 */
using System.Net;
using System.Net.Sockets;
using Encoder.Models;
using Encoder.Services;
using Xunit;

namespace Encoder.Tests;

public class ListenerCountServiceTests
{
    private static Task<int?> Count(int port, string serverType, string mount, string host = "127.0.0.1") =>
        new ListenerCountService().GetListenerCountAsync(new EncoderTarget { ServerType = serverType, Host = host, Port = port, MountOrStreamId = mount });

    [Fact]
    public async Task IcecastCountsTheTargetsMount()
    {
        // There are two sources. Only the one whose listen URL ends in the target's mount is
        // counted, so the answer is 7, and the mount given without a leading slash still matches.
        const string status = """{"icestats":{"source":[{"listenurl":"http://127.0.0.1:8000/other","listeners":3},{"listenurl":"http://127.0.0.1:8000/live","listeners":7}]}}""";
        using var server = new TestServer(head => head.StartsWith("GET /status-json.xsl ") ? TestServer.Http(200, status, "application/json") : TestServer.Http(404));

        Assert.Equal(7, await Count(server.Port, "Icecast", "live"));
    }

    [Fact]
    public async Task ShoutcastReadsStatsThenFallsBackTo7Html()
    {
        using var server = new TestServer(head =>
            head.StartsWith("GET /stats?sid=2 ") ? TestServer.Http(200, "<SHOUTCASTSERVER><CURRENTLISTENERS>5</CURRENTLISTENERS></SHOUTCASTSERVER>", "text/xml")
            : head.StartsWith("GET /7.html ") ? TestServer.Http(200, "<html><body>4,1,9,32,4,128,Şarkı</body></html>", "text/html")
            : TestServer.Http(404));

        Assert.Equal(5, await Count(server.Port, "Shoutcast", "sid=2"));
        // For sid=3 the stats page returns 404, so the count comes from 7.html, whose first
        // comma-separated field is 4.
        Assert.Equal(4, await Count(server.Port, "Shoutcast", "sid=3"));
    }

    [Fact]
    public async Task BlankHostOrUnreachableServerIsUnknown()
    {
        // Binding port 0 and then stopping leaves a free port with nothing listening on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        Assert.Null(await Count(8000, "Icecast", "/live", host: " "));
        Assert.Null(await Count(port, "Icecast", "/live"));
        Assert.Null(await Count(port, "Shoutcast", "1"));
    }
}
