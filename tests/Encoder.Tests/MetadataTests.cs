/*
 * Checks the song-title update that a running streamer sends to its server. Each test opens a
 * source connection through StartStreaming. Gets separates the metadata GETs from that source
 * login, and Request splits a GET's first line into its path and decoded query. Icecast gets one
 * authenticated admin request, Shoutcast retries admin.cgi in a fixed order, and nothing is sent
 * while the streamer is not streaming.
 */
using System.Web;
using Encoder.Models;
using Encoder.Services;
using NAudio.Wave;
using Xunit;

namespace Encoder.Tests;

public class MetadataTests
{
    private static EncoderTarget Target(TestServer server, string serverType) => new()
    {
        ServerType = serverType, StreamName = "Radyo Bir", Host = "127.0.0.1", Port = server.Port, Password = "gizli"
    };

    private static BroadcastStreamer StartStreaming(EncoderTarget target)
    {
        var streamer = new BroadcastStreamer();
        streamer.Start(target, new WaveFormat(44_100, 16, 2));
        Assert.True(streamer.IsStreaming);
        return streamer;
    }

    private static List<TestConnection> Gets(TestServer server) =>
        server.Connections.Where(connection => connection.Head.StartsWith("GET ")).ToList();

    private static (string Path, System.Collections.Specialized.NameValueCollection Query) Request(TestConnection connection)
    {
        // The first line reads "METHOD target VERSION", so the second space-separated part is the
        // request target. Without a '?' the query is empty.
        var target = connection.FirstLine.Split(' ')[1];
        var parts = target.Split('?', 2);
        return (parts[0], HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : string.Empty));
    }

    [Fact]
    public async Task IcecastGetsStreamNameAndSongTitle()
    {
        // GET requests are metadata updates. Any other head is the source login and gets a bare
        // 200 status line.
        using var server = new TestServer(head => head.StartsWith("GET ") ? TestServer.Http(200) : "HTTP/1.0 200 OK\r\n\r\n");
        var target = Target(server, "Icecast");
        using var streamer = StartStreaming(target);

        Assert.True(await streamer.TryUpdateMetadataAsync(target, "Şarkı"));

        var get = Assert.Single(Gets(server));
        var (path, query) = Request(get);
        Assert.Equal("/admin/metadata", path);
        Assert.Equal("updinfo", query["mode"]);
        // The target sets no mount, so the request names /live. The song joins the stream name and
        // the title with " - ".
        Assert.Equal("/live", query["mount"]);
        Assert.Equal("Radyo Bir - Şarkı", query["song"]);
        Assert.Contains(TestSupport.BasicAuth("source:gizli"), get.Head);
    }

    [Fact]
    public async Task IcecastServerThatDoesNotAnswerGivesFalse()
    {
        // A null reply makes TestServer close the GET connection without answering it.
        using var server = new TestServer(head => head.StartsWith("GET ") ? null : "HTTP/1.0 200 OK\r\n\r\n");
        var target = Target(server, "Icecast");
        using var streamer = StartStreaming(target);

        Assert.False(await streamer.TryUpdateMetadataAsync(target, "Şarkı"));
    }

    [Fact]
    public async Task ShoutcastTriesAdminCgiInOrderUntilOneAnswers()
    {
        // Source logins get an OK2 answer. GETs get 401 unless they carry an Authorization header,
        // and only the third attempt sends one.
        using var server = new TestServer(head =>
            !head.StartsWith("GET ") ? "OK2\r\nicy-caps:11\r\n\r\n"
            : head.Contains("Authorization:") ? TestServer.Http(200)
            : TestServer.Http(401));
        var target = Target(server, "Shoutcast");
        using var streamer = StartStreaming(target);

        Assert.True(await streamer.TryUpdateMetadataAsync(target, "Şarkı"));

        var attempts = Gets(server).Select(Request).ToList();
        Assert.Equal(3, attempts.Count);
        Assert.All(attempts, attempt => Assert.Equal("/admin.cgi", attempt.Path));
        Assert.All(attempts, attempt => Assert.Equal("Radyo Bir - Şarkı", attempt.Query["song"]));
        // The order is: password without sid, then password with sid 1, then Basic authentication
        // as the source user with no pass parameter.
        Assert.Equal(("gizli", null), (attempts[0].Query["pass"], attempts[0].Query["sid"]));
        Assert.Equal(("gizli", "1"), (attempts[1].Query["pass"], attempts[1].Query["sid"]));
        Assert.Null(attempts[2].Query["pass"]);
        Assert.Contains(TestSupport.BasicAuth("source:gizli"), Gets(server)[2].Head);
    }

    [Fact]
    public async Task StreamerThatIsNotStreamingSendsNothing()
    {
        using var server = new TestServer(_ => TestServer.Http(200));
        using var streamer = new BroadcastStreamer();

        Assert.False(await streamer.TryUpdateMetadataAsync(Target(server, "Icecast"), "Şarkı"));
        // Waits so that a late connection would still show up before the empty check.
        Thread.Sleep(200);
        Assert.Empty(server.Connections);
    }
}
