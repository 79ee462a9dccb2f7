// Stand-in for a Shoutcast server, which cannot be had on this machine. It listens on 127.0.0.1 and
// does what the encoder expects of such a server: v1 (bare password) and HTTP SOURCE logins, one
// source a stream, stream data relayed to listeners, /stats and /7.html listener counts, and
// /admin.cgi song titles.
// Start: dotnet run --project stubs/ShoutcastServer -- <port> <password>
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using System.Web;
using System.Xml.Linq;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Kullanım: ShoutcastServer <port> <parola>");
    return 2;
}

var server = new ShoutcastServer(args[1]);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Shoutcast sunucusu 127.0.0.1:{port} adresinde dinliyor");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => server.ServeAsync(client));
}

internal sealed class StreamState
{
    public readonly List<(IPAddress Address, Channel<byte[]> Data)> Listeners = new();
    public string Title = string.Empty;
    public string Song = string.Empty;
    public string Bitrate = "0";
    public bool SourceConnected;
    public int Peak;
}

internal sealed class ShoutcastServer(string password)
{
    private const int MaxListeners = 32;
    private readonly ConcurrentDictionary<int, StreamState> _streams = new();

    public async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var network = client.GetStream();
        try
        {
            var firstLine = ReadLine(network);
            if (firstLine.StartsWith("GET ", StringComparison.Ordinal))
            {
                await ServeGetAsync(client, firstLine.Split(' ')[1], ReadHeaders(network));
            }
            else if (firstLine.StartsWith("SOURCE ", StringComparison.Ordinal))
            {
                var headers = ReadHeaders(network);
                if (!IsPassword(BasicAuthPassword(headers)))
                {
                    Refuse(client, "HTTP/1.0 401 Unauthorized\r\n\r\n");
                    return;
                }

                ReceiveSource(client, StreamId(Query(firstLine.Split(' ')[1])),
                    "HTTP/1.0 200 OK\r\n\r\n", "HTTP/1.0 403 Stream In Use\r\n\r\n", headers);
            }
            else if (IsPassword(firstLine))
            {
                // Shoutcast v1: the first line is the bare password, the stream is stream 1, and
                // the headers follow the answer.
                ReceiveSource(client, 1, "OK2\r\nicy-caps:11\r\n\r\n", "Stream In Use\r\n", null);
            }
            else
            {
                Refuse(client, "invalid password\r\n");
            }
        }
        catch (IOException)
        {
        }
    }

    private async Task ServeGetAsync(TcpClient client, string target, Dictionary<string, string> headers)
    {
        var path = target.Split('?')[0];
        var query = Query(target);
        var sid = StreamId(query);
        var stream = Stream(sid);
        switch (path)
        {
            case "/stream":
            case "/" when query["sid"] is null:
                await ServeListenerAsync(client, stream);
                break;
            case "/stats":
                var stats = new XElement("SHOUTCASTSERVER",
                    new XElement("CURRENTLISTENERS", ListenerCount(stream)),
                    new XElement("SONGTITLE", stream.Song),
                    new XElement("SERVERTITLE", stream.Title));
                Answer(client, 200, "text/xml", stats.ToString());
                break;
            case "/7.html":
                stream = Stream(1);
                int listeners, unique;
                lock (stream.Listeners)
                {
                    listeners = stream.Listeners.Count;
                    unique = stream.Listeners.Select(item => item.Address).Distinct().Count();
                }

                var status = stream.SourceConnected ? 1 : 0;
                Answer(client, 200, "text/html",
                    $"<html><body>{listeners},{status},{stream.Peak},{MaxListeners},{unique},{stream.Bitrate},{stream.Song}</body></html>");
                break;
            case "/admin.cgi" when IsPassword(query["pass"]) || IsPassword(BasicAuthPassword(headers)):
                if (query["mode"] != "updinfo" || query["song"] is null)
                {
                    Answer(client, 400, "text/plain", "Geçersiz istek");
                    break;
                }

                stream.Song = query["song"]!;
                Answer(client, 200, "text/plain", "OK");
                break;
            case "/admin.cgi":
                Answer(client, 401, "text/plain", "Yetkisiz");
                break;
            default:
                Answer(client, 404, "text/plain", "Bulunamadı");
                break;
        }
    }

    private async Task ServeListenerAsync(TcpClient client, StreamState stream)
    {
        var data = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        var entry = (((IPEndPoint)client.Client.RemoteEndPoint!).Address, data);
        lock (stream.Listeners)
        {
            if (stream.Listeners.Count >= MaxListeners)
            {
                Answer(client, 503, "text/plain", "Sunucu dolu");
                return;
            }

            stream.Listeners.Add(entry);
            stream.Peak = Math.Max(stream.Peak, stream.Listeners.Count);
        }

        var network = client.GetStream();
        using var disconnected = new CancellationTokenSource();
        try
        {
            Write(network, $"HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nicy-name:{stream.Title}\r\n\r\n");
            // A listener sends nothing more, so a finished read means it has left.
            _ = network.ReadAsync(new byte[1]).AsTask().ContinueWith(_ => disconnected.Cancel());
            while (true)
            {
                var chunk = await data.Reader.ReadAsync(disconnected.Token);
                await network.WriteAsync(chunk, disconnected.Token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException)
        {
        }
        finally
        {
            lock (stream.Listeners)
            {
                stream.Listeners.Remove(entry);
            }
        }
    }

    /// <summary>
    /// A stream takes one source, so a login for a stream that has one gets the refusal. Otherwise
    /// the source gets the answer and what it sends is relayed; the stream is free again once the
    /// source leaves, however it leaves.
    /// </summary>
    private void ReceiveSource(TcpClient client, int sid, string answer, string refusal, Dictionary<string, string>? headers)
    {
        var stream = Stream(sid);
        if (!Claim(stream))
        {
            Refuse(client, refusal);
            return;
        }

        var network = client.GetStream();
        try
        {
            Write(network, answer);
            headers ??= ReadHeaders(network);
            stream.Title = headers.GetValueOrDefault("icy-name") ?? headers.GetValueOrDefault("ice-name") ?? string.Empty;
            stream.Bitrate = headers.GetValueOrDefault("icy-br") ?? "0";
            Console.WriteLine($"Yayın {sid}: kaynak bağlandı ({stream.Title})");
            var buffer = new byte[16_384];
            int read;
            while ((read = network.Read(buffer)) > 0)
            {
                var chunk = buffer[..read];
                lock (stream.Listeners)
                {
                    foreach (var (_, data) in stream.Listeners)
                    {
                        data.Writer.TryWrite(chunk);
                    }
                }
            }
        }
        finally
        {
            stream.SourceConnected = false;
            Console.WriteLine($"Yayın {sid}: kaynak ayrıldı");
        }
    }

    private static bool Claim(StreamState stream)
    {
        lock (stream)
        {
            if (stream.SourceConnected)
            {
                return false;
            }

            stream.SourceConnected = true;
            return true;
        }
    }

    private StreamState Stream(int sid) => _streams.GetOrAdd(sid, _ => new StreamState());

    private static int ListenerCount(StreamState stream)
    {
        lock (stream.Listeners)
        {
            return stream.Listeners.Count;
        }
    }

    private bool IsPassword(string? value) => value == password;

    private static int StreamId(System.Collections.Specialized.NameValueCollection query) =>
        int.TryParse(query["sid"], out var sid) && sid > 0 ? sid : 1;

    private static System.Collections.Specialized.NameValueCollection Query(string target) =>
        HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : string.Empty);

    /// <summary>
    /// The password of a Basic Authorization header; any user name is accepted.
    /// </summary>
    private static string? BasicAuthPassword(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Authorization", out var value) || !value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(value[6..].Trim()));
        var colon = credentials.IndexOf(':');
        return colon < 0 ? null : credentials[(colon + 1)..];
    }

    private static Dictionary<string, string> ReadHeaders(NetworkStream network)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string line;
        while ((line = ReadLine(network)).Length > 0)
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        return headers;
    }

    /// <summary>
    /// Reads byte by byte, so that nothing after the line is taken from the stream.
    /// </summary>
    private static string ReadLine(NetworkStream network)
    {
        var bytes = new List<byte>();
        int next;
        while ((next = network.ReadByte()) >= 0 && next != '\n')
        {
            bytes.Add((byte)next);
        }

        if (next < 0 && bytes.Count == 0)
        {
            throw new IOException("Bağlantı kapandı");
        }

        return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    private static void Write(NetworkStream network, string text) => network.Write(Encoding.UTF8.GetBytes(text));

    private static void Answer(TcpClient client, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        Write(client.GetStream(), $"HTTP/1.0 {status} {(HttpStatusCode)status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        client.GetStream().Write(bytes);
    }

    /// <summary>
    /// Answers, then waits for the source to close, so that what it sent unread does not reset the
    /// connection before the answer is read.
    /// </summary>
    private static void Refuse(TcpClient client, string answer)
    {
        Write(client.GetStream(), answer);
        client.Client.Shutdown(SocketShutdown.Send);
        while (client.GetStream().Read(new byte[4096]) > 0)
        {
        }
    }
}
