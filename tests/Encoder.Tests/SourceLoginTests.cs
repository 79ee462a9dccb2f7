/*
 * Checks how the streamer logs in as a source against a TestServer that accepts only one form of
 * login. For Shoutcast, the legacy password line and an HTTP SOURCE request are tried in turn, and
 * a DJ username replaces the source user. If every attempt is refused, the error carries each
 * attempt's answer. The probe reports the server's status line.
 */
using Encoder.Models;
using Encoder.Services;
using NAudio.Wave;
using Xunit;

namespace Encoder.Tests;

public class SourceLoginTests
{
    private const string Refused = "HTTP/1.0 401 Unauthorized\r\n\r\n";

    private static EncoderTarget Target(TestServer server, string serverType = "Shoutcast") => new()
    {
        ServerType = serverType, Host = "127.0.0.1", Port = server.Port, Password = "gizli"
    };

    private static BroadcastStreamer Start(EncoderTarget target)
    {
        var streamer = new BroadcastStreamer();
        streamer.Start(target, new WaveFormat(44_100, 16, 2));
        return streamer;
    }

    [Fact]
    public void ShoutcastV1PasswordLineStartsStreaming()
    {
        // The legacy login sends the password on its own line. TestServer answers only after a
        // blank line, so the login must end with one.
        using var server = new TestServer(head => head.StartsWith("gizli\r\n") ? "OK2\r\nicy-caps:11\r\n\r\n" : Refused);

        using var streamer = Start(Target(server));

        Assert.True(streamer.IsStreaming);
        Assert.Equal("gizli", Assert.Single(server.Connections).FirstLine);
    }

    [Fact]
    public void ShoutcastHttpSourceLoginFollowsARefusedV1Login()
    {
        using var server = new TestServer(head =>
            head.StartsWith("SOURCE /stream?sid=2 HTTP/1.0\r\n") && head.Contains(TestSupport.BasicAuth("source:gizli")) ? "HTTP/1.0 200 OK\r\n\r\n" : "invalid password\r\n");
        var target = Target(server);
        target.MountOrStreamId = "sid=2";

        using var streamer = Start(target);

        Assert.True(streamer.IsStreaming);
        // The legacy attempt comes first, and the mount value sid=2 becomes the query of the
        // /stream path.
        Assert.Equal(["gizli", "SOURCE /stream?sid=2 HTTP/1.0"], server.Connections.Select(connection => connection.FirstLine));
    }

    [Fact]
    public void ShoutcastDjLoginNeverTriesTheSourceUser()
    {
        using var server = new TestServer(_ => Refused);
        var target = Target(server);
        target.Username = "dj1";

        var error = Assert.Throws<InvalidOperationException>(() => Start(target));

        // With a DJ username there are exactly two attempts: HTTP as the DJ user, then the legacy
        // password line.
        Assert.Equal(2, server.Connections.Count);
        Assert.Contains(TestSupport.BasicAuth("dj1:gizli"), server.Connections[0].Head);
        Assert.Equal("gizli", server.Connections[1].FirstLine);
        Assert.Contains("DJ kullanıcı denemesi: Shoutcast yanıtı: HTTP/1.0 401 Unauthorized", error.Message);
        Assert.Contains("Legacy deneme: Shoutcast yanıtı: HTTP/1.0 401 Unauthorized", error.Message);
    }

    [Fact]
    public void ProbeReportsTheServersAnswer()
    {
        using var accepting = new TestServer(_ => "HTTP/1.0 200 OK\r\n\r\n");
        using var refusing = new TestServer(_ => "HTTP/1.0 403 Mountpoint in use\r\n\r\n");

        Assert.Equal("Source bağlantısı kabul edildi", BroadcastStreamer.ProbeSourceConnection(Target(accepting, "Icecast")));
        var error = Assert.Throws<InvalidOperationException>(() => BroadcastStreamer.ProbeSourceConnection(Target(refusing, "Icecast")));
        Assert.Equal("Icecast yanıtı: HTTP/1.0 403 Mountpoint in use", error.Message);
    }
}
