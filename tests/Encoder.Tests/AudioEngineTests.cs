using System.Net;
using System.Net.Sockets;
using System.Text;
using Encoder.Models;
using Encoder.Services;
using NAudio.Wave;
using Xunit;

namespace Encoder.Tests;

public class AudioEngineTests
{
    private const string Accepted = "HTTP/1.0 200 OK\r\n\r\n";

    private static EncoderTarget IcecastTarget(TestServer server) =>
        new() { Name = "Test", Host = "127.0.0.1", Port = server.Port, MountOrStreamId = "/live", Password = "gizli" };

    private static TestConnection WaitForMp3(TestServer server)
    {
        TestSupport.WaitUntil(() => server.Connections.Count == 1 && server.Connections[0].Data.Length > 4_000, "MP3 data at the server");
        var connection = server.Connections[0];
        TestSupport.AssertMp3Frames(connection.Data);
        return connection;
    }

    [Fact]
    public void CapturedAudioReachesTheLevelMeter()
    {
        using var engine = new AudioEngine();
        var peak = 0f;
        engine.LevelChanged += level => peak = Math.Max(peak, level);

        engine.StartAudio(null, TestSupport.WriteToneWav(48_000, 2));

        TestSupport.WaitUntil(() => peak > 0.1f, "a level above 0");
    }

    [Fact]
    public void UnknownDeviceAndBroadcastWithoutAudioAreRefused()
    {
        using var engine = new AudioEngine();

        var error = Assert.Throws<InvalidOperationException>(() => engine.StartAudio(null, "/yok/cihaz.wav"));
        Assert.StartsWith("Ses kartı yakalama açılamadı:", error.Message);
        Assert.Throws<InvalidOperationException>(() => engine.StartBroadcast([new EncoderTarget()], 100));
    }

    [Fact]
    public void BroadcastsMp3ToIcecast()
    {
        using var server = new TestServer(_ => Accepted);
        using var engine = new AudioEngine();
        var target = IcecastTarget(server);
        engine.StartAudio(null, TestSupport.WriteToneWav(44_100, 2));

        var results = engine.StartBroadcast([target], 85);

        Assert.Equal(["Test: başladı"], results);
        Assert.Equal("Yayında", target.Status);
        var connection = WaitForMp3(server);
        Assert.Equal("SOURCE /live HTTP/1.0", connection.FirstLine);
        Assert.Contains(TestSupport.BasicAuth("source:gizli"), connection.Head);
    }

    [Fact]
    public void RefusedLoginMarksTheTargetWithTheServersAnswer()
    {
        using var server = new TestServer(_ => "HTTP/1.0 401 Unauthorized\r\n\r\n");
        using var engine = new AudioEngine();
        var target = IcecastTarget(server);
        engine.StartAudio(null, null);

        engine.StartBroadcast([target], 85);

        Assert.StartsWith("Hata:", target.Status);
        Assert.Contains("401 Unauthorized", target.Status);
        Assert.Null(target.StartedAt);
    }

    [Fact]
    public void BroadcastingTargetWithRecordingLeavesMp3File()
    {
        using var server = new TestServer(_ => Accepted);
        using var engine = new AudioEngine();
        var folder = TestSupport.NewFolder();
        var target = IcecastTarget(server);
        target.Recording = new RecordingSettings { IsEnabled = true, OutputFolder = folder, EndTime = "23:59:59" };
        engine.StartAudio(null, TestSupport.WriteToneWav(44_100, 2));

        engine.StartBroadcast([target], 85);
        TestSupport.WaitUntil(() => Directory.GetFiles(folder).Any(file => new FileInfo(file).Length > 4_000), "a recorded file");
        engine.StopAudio();

        TestSupport.AssertMp3Frames(File.ReadAllBytes(Assert.Single(Directory.GetFiles(folder))));
    }

    [Theory]
    [InlineData(22_050, 1)]
    [InlineData(44_100, 6)]
    public void OtherInputFormatsReachTheServerAsMp3(int sampleRate, int channels)
    {
        using var server = new TestServer(_ => Accepted);
        using var engine = new AudioEngine();
        engine.StartAudio(null, TestSupport.WriteToneWav(sampleRate, channels));

        engine.StartBroadcast([IcecastTarget(server)], 85);

        WaitForMp3(server);
    }

    [Fact]
    public void StopDuringAStalledWriteLeavesWholeMp3Frames()
    {
        // The server takes the login and reads nothing more until the streamer has stopped; small
        // segments (TCP_MAXSEG on Linux) and a small buffer soon make a write of the streamer block.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Server.ReceiveBufferSize = 4096;
        listener.Server.SetRawSocketOption(6, 2, BitConverter.GetBytes(536));
        listener.Start();
        using var stopped = new ManualResetEventSlim();
        TcpClient? server = null;
        var received = Task.Factory.StartNew(() =>
        {
            using var client = server = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var head = string.Empty;
            while (!head.EndsWith("\r\n\r\n") && stream.ReadByte() is var next and >= 0)
            {
                head += (char)next;
            }

            stream.Write(Encoding.ASCII.GetBytes(Accepted));
            stopped.Wait();
            var data = new MemoryStream();
            stream.CopyTo(data);
            return data.ToArray();
        }, TaskCreationOptions.LongRunning);
        using var streamer = new BroadcastStreamer();
        streamer.Start(new EncoderTarget { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port }, new WaveFormat(44_100, 16, 2));
        var second = new byte[44_100 * 4];
        for (var i = 0; i < 20; i++)
        {
            streamer.EnqueuePcm(second, 0, second.Length);
        }

        TestSupport.WaitUntil(() => server?.Available > 0, "MP3 data at the server");
        Thread.Sleep(500);
        streamer.Stop();
        stopped.Set();

        TestSupport.AssertMp3Frames(received.Result);
        listener.Stop();
    }
}
