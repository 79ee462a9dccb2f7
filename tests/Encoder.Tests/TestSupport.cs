using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using NAudio.Wave;
using Xunit;

namespace Encoder.Tests;

internal static class TestSupport
{
    /// <summary>
    /// SettingsStore and LicenseService keep their files under the application-data folder, which
    /// on Linux follows XDG_CONFIG_HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());

    /// <summary>
    /// The program's own folder there, which SettingsStore and LicenseService create.
    /// </summary>
    public static string AppDataFolder =>
        Directory.GetDirectories(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!).Single();

    public static string BasicAuth(string credentials) =>
        "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials)) + "\r\n";

    public static string NewFolder() => Directory.CreateTempSubdirectory("encoder-tests-").FullName;

    public static string WriteToneWav(int sampleRate, int channels, double seconds = 1)
    {
        var path = Path.Combine(NewFolder(), "tone.wav");
        // More than two channels are written in the extensible format, as such files are.
        var format = channels > 2 ? new WaveFormatExtensible(sampleRate, 16, channels) : new WaveFormat(sampleRate, 16, channels);
        using var writer = new WaveFileWriter(path, format);
        for (var frame = 0; frame < sampleRate * seconds; frame++)
        {
            var sample = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * frame / sampleRate));
            for (var channel = 0; channel < channels; channel++)
            {
                writer.WriteSample(sample);
            }
        }

        return path;
    }

    /// <summary>
    /// Asserts that the data is MP3 frames back to back from its first byte, and returns how many
    /// whole frames it holds.
    /// </summary>
    public static int AssertMp3Frames(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var frames = 0;
        long expectedOffset = 0;
        try
        {
            while (Mp3Frame.LoadFromStream(stream) is { } frame)
            {
                Assert.Equal(expectedOffset, frame.FileOffset);
                expectedOffset += frame.FrameLength;
                frames++;
            }
        }
        catch (EndOfStreamException)
        {
            // A live stream may stop in the middle of a frame.
        }

        Assert.True(frames > 0, "no MP3 frame");
        return frames;
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// A TCP server on 127.0.0.1 for one test. Each connection's head (everything up to the first blank
/// line) goes to the answer function, whose reply is sent back unless it is null; all that the
/// client sends afterwards is kept as the connection's data until it closes.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<string, string?> _answer;
    private readonly List<TestConnection> _connections = new();

    public TestServer(Func<string, string?> answer)
    {
        _answer = answer;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public IReadOnlyList<TestConnection> Connections
    {
        get
        {
            lock (_connections)
            {
                return _connections.ToList();
            }
        }
    }

    public static string Http(int status, string body = "", string contentType = "text/plain") =>
        $"HTTP/1.1 {status} X\r\nContent-Type: {contentType}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}";

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n")
            {
                var next = stream.ReadByte();
                if (next < 0)
                {
                    return;
                }

                head.Add((byte)next);
            }

            var connection = new TestConnection(Encoding.UTF8.GetString(head.ToArray()));
            lock (_connections)
            {
                _connections.Add(connection);
            }

            var reply = _answer(connection.Head);
            if (reply is null)
            {
                return;
            }

            stream.Write(Encoding.UTF8.GetBytes(reply));
            var buffer = new byte[8192];
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                connection.Append(buffer, read);
            }
        }
        catch (IOException)
        {
        }
    }
}

internal sealed class TestConnection(string head)
{
    private readonly MemoryStream _data = new();

    public string Head { get; } = head;

    public string FirstLine => Head[..Head.IndexOf("\r\n", StringComparison.Ordinal)];

    public byte[] Data
    {
        get
        {
            lock (_data)
            {
                return _data.ToArray();
            }
        }
    }

    public void Append(byte[] buffer, int count)
    {
        lock (_data)
        {
            _data.Write(buffer, 0, count);
        }
    }
}
