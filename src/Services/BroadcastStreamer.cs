/*
 * Sends live PCM audio as MP3 to an Icecast or Shoutcast server over a raw TCP socket, and pushes
 * now-playing titles to the same server over HTTP. Start opens the socket, writes a hand-built
 * text handshake, judges the single reply, and only then wraps the socket in a LAME MP3 writer and
 * starts a background worker. EnqueuePcm copies each gain-scaled chunk into a concurrent queue and
 * signals an auto-reset event, and the worker drains that queue into the encoder. Stop and every
 * failed handshake attempt go through DisposeConnection, which flushes and releases the writer,
 * stream and socket. ProbeSourceConnection runs the same handshakes on a throwaway instance
 * without starting the encoder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Lame;
using NAudio.Wave;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Concurrent;

namespace Encoder.Services;

public sealed class BroadcastStreamer : IDisposable
{
    /// <summary>
    /// Chunks are added on the caller's thread in EnqueuePcm and removed only by ProcessQueue on
    /// the worker, or discarded by Stop.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _queue = new();
    /// <summary>
    /// Set on every enqueue and by Stop, so the worker wakes at once instead of sleeping out its
    /// 100 ms wait.
    /// </summary>
    private readonly AutoResetEvent _queueEvent = new(false);
    /// <summary>
    /// Shared by all metadata calls; the four-second timeout bounds each HTTP attempt separately,
    /// so the Shoutcast path can try several in turn.
    /// </summary>
    private readonly HttpClient _metadataClient = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Set by Start before StartWriter, which throws while it is null; cleared again by Stop.
    /// </summary>
    private WaveFormat? _encoderWaveFormat;
    private System.Threading.CancellationTokenSource? _cancellationTokenSource;
    private System.Threading.Tasks.Task? _workerTask;
    private TcpClient? _tcpClient;
    private NetworkStream? _networkStream;
    private LameMP3FileWriter? _mp3Writer;
    private Models.EncoderTarget? _activeSettings;
    /// <summary>
    /// Applied in EnqueuePcm only when it differs from 1 by more than 0.001, so the default 0.85
    /// scales every chunk.
    /// </summary>
    public float StreamGain { get; set; } = 0.85f;
    /// <summary>
    /// Becomes true only at the end of StartWriter, and false in Stop or when the worker fails;
    /// while false, EnqueuePcm and metadata updates do nothing.
    /// </summary>
    public bool IsStreaming { get; private set; }
    public string LastStatus { get; private set; } = "Yayın kapalı";
    /// <summary>
    /// Raised from SetStatus, which also runs on the worker thread after a write error, so handlers
    /// can be called off the caller's thread.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Runs on a separate instance, so an active stream's socket and queue are left alone. It
    /// returns a status text on acceptance and throws on rejection. The using disposal closes the
    /// probe socket on both outcomes.
    /// </summary>
    public static string ProbeSourceConnection(Models.EncoderTarget settings)
    {
        using var probe = new BroadcastStreamer();
        return probe.ProbeInternal(settings.Clone());
    }

    /// <summary>
    /// Stop runs first, so a second Start tears down the earlier socket and worker before fields
    /// are overwritten. The LAME native library is loaded from the application base directory.
    /// StartWriter reads the bitrate from the clone held in _activeSettings.
    /// </summary>
    public void Start(Models.EncoderTarget settings, WaveFormat waveFormat)
    {
        Stop();
        NAudio.Lame.LameDLL.LoadNativeDLL(new[] { AppDomain.CurrentDomain.BaseDirectory });
        _activeSettings = settings.Clone();
        _encoderWaveFormat = waveFormat;

        // The Shoutcast path does its own cleanup and status reporting, so it returns here.
        if (string.Equals(settings.ServerType, "Shoutcast", StringComparison.OrdinalIgnoreCase))
        {
            StartShoutcast(settings);
            return;
        }

        try
        {
            // The writer is created only after the handshake is accepted, because it writes
            // encoded MP3 straight to this stream and the request text must reach the server
            // first.
            OpenConnection(settings);
            SendIcecastHeaders(settings);
            ValidateIcecastHandshake();
            StartWriter();
        }
        catch
        {
            // A failed start closes its socket, as the Shoutcast attempts do.
            DisposeConnection();
            throw;
        }

        SetStatus("Icecast yayını başladı");
    }

    /// <summary>
    /// The caller's buffer is refilled on its next read, so the chunk is copied before it is
    /// queued. A zero or negative count is ignored. Example: with gain 0.85 the copy is scaled;
    /// with gain 1.0005 it is queued unchanged.
    /// </summary>
    public void EnqueuePcm(byte[] buffer, int offset, int count)
    {
        if (!IsStreaming || count <= 0)
        {
            return;
        }

        var payload = new byte[count];
        Buffer.BlockCopy(buffer, offset, payload, 0, count);
        
        // Basit ses normalizasyonu (Gain)
        if (Math.Abs(StreamGain - 1.0f) > 0.001f)
        {
            ApplyStreamGain(payload, count);
        }

        _queue.Enqueue(payload);
        // Wakes the worker if it is blocked in its 100 ms wait.
        _queueEvent.Set();
    }

    public void Stop()
    {
        // Cleared first, so EnqueuePcm stops adding chunks while the worker shuts down.
        IsStreaming = false;
        _cancellationTokenSource?.Cancel();
        // Wakes the worker so it sees the cancellation without waiting out its timeout.
        _queueEvent.Set();

        try
        {
            // The worker gets one second to leave; a slow network write that still runs then is
            // ended by shutting the socket down, and the worker is awaited, so the writer below is
            // never flushed or disposed while in use. Any exception from these steps is ignored.
            if (_workerTask?.Wait(TimeSpan.FromSeconds(1)) == false)
            {
                _tcpClient?.Client.Shutdown(SocketShutdown.Both);
                _workerTask.Wait();
            }
        }
        catch
        {
        }

        // Leftover chunks are dropped, so a later Start does not encode stale audio.
        while (_queue.TryDequeue(out _))
        {
        }

        // Works even when nothing was started, because every member is reached through a null
        // check; with no worker the Wait above yields null and is skipped.
        DisposeConnection();
        _activeSettings = null;
        _encoderWaveFormat = null;

        SetStatus("Yayın kapalı");
    }

    /// <summary>
    /// Uses the settings passed in, not those saved by Start. It returns false at once when not
    /// streaming or when the host is blank or the port is not positive.
    /// </summary>
    public async Task<bool> TryUpdateMetadataAsync(Models.EncoderTarget settings, string songTitle, CancellationToken cancellationToken = default)
    {
        if (!IsStreaming || string.IsNullOrWhiteSpace(settings.Host) || settings.Port <= 0)
        {
            return false;
        }

        if (string.Equals(settings.ServerType, "Shoutcast", StringComparison.OrdinalIgnoreCase))
        {
            return await TryUpdateShoutcastMetadataAsync(settings, songTitle, cancellationToken);
        }

        return await TryUpdateIcecastMetadataAsync(settings, songTitle, cancellationToken);
    }

    /// <summary>
    /// Tries up to three handshakes on fresh sockets. For a username that is set and is not
    /// "source", it tries the DJ-style HTTP request, then the v1 password line, then throws with
    /// both messages. For any other username, it tries the v1 password line, then the HTTP request
    /// as "source". Example: "dj1" gives DJ then v1; "" or "Source" gives v1 then HTTP. Each
    /// failure calls DisposeConnection, so the old socket is closed before OpenConnection replaces
    /// the fields.
    /// </summary>
    private void StartShoutcast(Models.EncoderTarget settings)
    {
        Exception? legacyError = null;
        Exception? legacyObjectError = null;
        var preferredLegacyOnly = ShouldUseLegacyOnly(settings);

        if (preferredLegacyOnly)
        {
            try
            {
                OpenConnection(settings);
                SendShoutcastDjHttpHeaders(settings);
                ValidateShoutcastHandshake();
                StartWriter();
                SetStatus("Shoutcast yayını başladı");
                return;
            }
            catch (Exception ex)
            {
                legacyError = ex;
                DisposeConnection();
            }
        }

        try
        {
            OpenConnection(settings);
            SendShoutcastLegacyHeaders(settings);
            ValidateShoutcastHandshake();
            StartWriter();
            SetStatus("Shoutcast yayını başladı");
            return;
        }
        catch (Exception ex)
        {
            legacyObjectError = ex;
            DisposeConnection();
        }

        if (preferredLegacyOnly)
        {
            var userError = legacyError is null ? string.Empty : $" DJ kullanıcı denemesi: {legacyError.Message}.";
            throw new InvalidOperationException($"Shoutcast DJ bağlantısı kurulamadı.{userError} Legacy deneme: {legacyObjectError?.Message ?? "Bilinmeyen hata"}");
        }

        try
        {
            OpenConnection(settings);
            SendShoutcastSourceHttpHeaders(settings);
            ValidateShoutcastHandshake();
            StartWriter();
            SetStatus("Shoutcast yayını başladı");
            return;
        }
        catch (Exception httpObjectError)
        {
            DisposeConnection();
            var v1Error = legacyObjectError is null ? string.Empty : $" Shoutcast v1 deneme: {legacyObjectError.Message}.";
            throw new InvalidOperationException($"Shoutcast bağlantısı kurulamadı.{v1Error} HTTP deneme: {httpObjectError.Message}");
        }
    }

    /// <summary>
    /// The bitrate falls back to 128 kbps only when no settings are held; Start always sets them
    /// first. IsStreaming is set last, so EnqueuePcm queues nothing until the writer and worker
    /// exist.
    /// </summary>
    private void StartWriter()
    {
        if (_encoderWaveFormat is null)
        {
            throw new InvalidOperationException("Encoder ses formatı hazır değil");
        }

        var bitrate = _activeSettings?.BitrateKbps ?? 128;
        _mp3Writer = new LameMP3FileWriter(_networkStream!, _encoderWaveFormat, bitrate);
        _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // The worker runs on the thread pool and is the only code that writes audio to the writer
        // while streaming.
        _workerTask = System.Threading.Tasks.Task.Run(() => ProcessQueue(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
        IsStreaming = true;
    }

    /// <summary>
    /// Connects synchronously with the trimmed host. The 3-second read timeout bounds the wait for
    /// the handshake reply. The write timeout makes a stalled encoder write throw, which ends the
    /// worker through its catch.
    /// </summary>
    private void OpenConnection(Models.EncoderTarget settings)
    {
        _tcpClient = new TcpClient();
        _tcpClient.Connect(settings.Host.Trim(), settings.Port);
        _networkStream = _tcpClient.GetStream();
        _networkStream.ReadTimeout = 3000;
        _networkStream.WriteTimeout = 3000;
    }

    /// <summary>
    /// The flush may fail on a dead socket, so its error is ignored and the rest of the teardown
    /// still runs. The writer is disposed before the stream it writes to. This method neither waits
    /// for the worker nor changes IsStreaming or _activeSettings; Stop does those.
    /// </summary>
    private void DisposeConnection()
    {
        try
        {
            _mp3Writer?.Flush();
        }
        catch
        {
        }

        _mp3Writer?.Dispose();
        _networkStream?.Dispose();
        _tcpClient?.Dispose();
        _cancellationTokenSource?.Dispose();
        _workerTask = null;
        _cancellationTokenSource = null;
        _mp3Writer = null;
        _networkStream = null;
        _tcpClient = null;
    }

    /// <summary>
    /// Drains chunks as fast as they arrive; when the queue is empty it waits up to 100 ms or until
    /// signalled, then checks the token again. Any exception, including a write timeout or the
    /// socket shutdown from Stop, ends the loop, clears IsStreaming and reports the message. The
    /// socket stays open until Stop runs.
    /// </summary>
    private void ProcessQueue(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_queue.TryDequeue(out var payload))
                {
                    _mp3Writer?.Write(payload, 0, payload.Length);
                    continue;
                }

                _queueEvent.WaitOne(100);
            }
        }
        catch (Exception ex)
        {
            IsStreaming = false;
            SetStatus($"Yayın hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds an HTTP/1.0 SOURCE request with Basic credentials; the username defaults to "source"
    /// when blank. Example: mount "live" becomes "SOURCE /live HTTP/1.0". The empty line at the end
    /// closes the header block.
    /// </summary>
    private void SendIcecastHeaders(Models.EncoderTarget settings)
    {
        var mount = NormalizeMount(settings.MountOrStreamId);
        var username = string.IsNullOrWhiteSpace(settings.Username) ? "source" : settings.Username.Trim();
        var credential = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{settings.Password}"));
        var request = new StringBuilder();
        request.Append($"SOURCE {mount} HTTP/1.0\r\n");
        request.Append("User-Agent: BRAVANIA-Encoder/1.0\r\n");
        request.Append($"Authorization: Basic {credential}\r\n");
        request.Append("Content-Type: audio/mpeg\r\n");
        request.Append($"ice-audio-info: bitrate={settings.BitrateKbps};samplerate=44100;channels=2\r\n");
        request.Append($"Ice-Bitrate: {settings.BitrateKbps}\r\n");
        request.Append("Ice-Public: 1\r\n");
        AppendStreamInfoHeaders(request, settings, "\r\n");
        request.Append("\r\n");

        WriteHandshake(request.ToString());
    }

    /// <summary>
    /// Same request as SendShoutcastDjHttpHeaders, but always sent as user "source". The stream id
    /// comes from ParseSourceId, so "stream2" gives "sid=2".
    /// </summary>
    private void SendShoutcastSourceHttpHeaders(Models.EncoderTarget settings)
    {
        var sid = ParseSourceId(settings.MountOrStreamId);
        var credential = Convert.ToBase64String(Encoding.ASCII.GetBytes($"source:{settings.Password}"));
        var request = new StringBuilder();
        request.Append($"SOURCE /stream?sid={sid} HTTP/1.0\r\n");
        request.Append("User-Agent: BRAVANIA-Encoder/1.0\r\n");
        request.Append($"Authorization: Basic {credential}\r\n");
        request.Append("Content-Type: audio/mpeg\r\n");
        request.Append("icy-pub:1\r\n");
        request.Append($"icy-br:{settings.BitrateKbps}\r\n");
        AppendStreamInfoHeaders(request, settings, "\r\n");
        request.Append("\r\n");

        WriteHandshake(request.ToString());
    }

    private void SendShoutcastDjHttpHeaders(Models.EncoderTarget settings)
    {
        var sid = ParseSourceId(settings.MountOrStreamId);
        var username = string.IsNullOrWhiteSpace(settings.Username) ? "source" : settings.Username.Trim();
        var credential = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{settings.Password}"));
        var request = new StringBuilder();
        request.Append($"SOURCE /stream?sid={sid} HTTP/1.0\r\n");
        request.Append("User-Agent: BRAVANIA-Encoder/1.0\r\n");
        request.Append($"Authorization: Basic {credential}\r\n");
        request.Append("Content-Type: audio/mpeg\r\n");
        request.Append("icy-pub:1\r\n");
        request.Append($"icy-br:{settings.BitrateKbps}\r\n");
        AppendStreamInfoHeaders(request, settings, "\r\n");
        request.Append("\r\n");

        WriteHandshake(request.ToString());
    }

    /// <summary>
    /// The v1 form has no request line: its first line is the bare password, followed by icy
    /// headers and an empty line.
    /// </summary>
    private void SendShoutcastLegacyHeaders(Models.EncoderTarget settings)
    {
        var request = new StringBuilder();
        request.Append($"{settings.Password}\r\n");
        request.Append("icy-pub:1\r\n");
        request.Append($"icy-br:{settings.BitrateKbps}\r\n");
        request.Append("icy-reset:1\r\n");
        request.Append("icy-charset:utf-8\r\n");
        request.Append("content-type:audio/mpeg\r\n");
        AppendStreamInfoHeaders(request, settings, "\r\n");
        request.Append("\r\n");

        WriteHandshake(request.ToString());
    }

    /// <summary>
    /// Each of the four values goes out under three header families (icy-, ice- and x-audiocast-).
    /// Blank values are still sent, as empty header lines.
    /// </summary>
    private static void AppendStreamInfoHeaders(StringBuilder request, Models.EncoderTarget settings, string lineEnding)
    {
        var name = SanitizeHeaderValue(settings.StreamName);
        var url = SanitizeHeaderValue(settings.SiteUrl);
        var description = SanitizeHeaderValue(settings.Description);
        var genre = SanitizeHeaderValue(settings.Genre);
        
        // 1. Standart ICY
        request.Append($"icy-name:{name}{lineEnding}");
        request.Append($"icy-url:{url}{lineEnding}");
        request.Append($"icy-description:{description}{lineEnding}");
        request.Append($"icy-genre:{genre}{lineEnding}");
        request.Append($"icy-charset:UTF-8{lineEnding}");
        request.Append($"icy-reset:1{lineEnding}");
        
        // 2. Legacy Ice
        request.Append($"ice-name:{name}{lineEnding}");
        request.Append($"ice-url:{url}{lineEnding}");
        request.Append($"ice-description:{description}{lineEnding}");
        request.Append($"ice-genre:{genre}{lineEnding}");
        request.Append($"ice-charset:UTF-8{lineEnding}");
        request.Append($"ice-public:1{lineEnding}");
        
        // 3. Audiocast
        request.Append($"x-audiocast-name:{name}{lineEnding}");
        request.Append($"x-audiocast-url:{url}{lineEnding}");
        request.Append($"x-audiocast-description:{description}{lineEnding}");
        request.Append($"x-audiocast-genre:{genre}{lineEnding}");
    }

    /// <summary>
    /// Replacing CR and LF keeps a value on its own header line, so it cannot end the header block
    /// early. Example: "Rock\r\nPop" becomes "Rock  Pop"; null or whitespace becomes empty.
    /// </summary>
    private static string SanitizeHeaderValue(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Passes on an empty reply, which includes a read timeout, and on any reply containing "200"
    /// or "OK" anywhere, in any case. Example: "HTTP/1.0 401 Unauthorized" contains neither and
    /// throws with the reply text.
    /// </summary>
    private void ValidateIcecastHandshake()
    {
        var response = ReadHandshakeResponse();
        if (string.IsNullOrWhiteSpace(response)
            || response.Contains("200", StringComparison.OrdinalIgnoreCase)
            || response.Contains("OK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new InvalidOperationException($"Icecast yanıtı: {response.Trim()}");
    }

    /// <summary>
    /// Also passes on "OK2" and "icy-caps" replies. Example: "Invalid password" matches none of the
    /// checks and throws.
    /// </summary>
    private void ValidateShoutcastHandshake()
    {
        var response = ReadHandshakeResponse();
        if (string.IsNullOrWhiteSpace(response)
            || response.Contains("OK2", StringComparison.OrdinalIgnoreCase)
            || response.Contains("200", StringComparison.OrdinalIgnoreCase)
            || response.Contains("OK", StringComparison.OrdinalIgnoreCase)
            || response.Contains("icy-caps", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new InvalidOperationException($"Shoutcast yanıtı: {response.Trim()}");
    }

    /// <summary>
    /// Makes one read of up to 1024 bytes, so a reply split across packets is judged only on its
    /// first part. An IOException, including the 3-second timeout, yields an empty string, which
    /// both validators accept.
    /// </summary>
    private string ReadHandshakeResponse()
    {
        if (_networkStream is null || !_networkStream.CanRead)
        {
            return string.Empty;
        }

        var buffer = new byte[1024];
        try
        {
            var bytesRead = _networkStream.Read(buffer, 0, buffer.Length);
            return bytesRead > 0 ? Encoding.ASCII.GetString(buffer, 0, bytesRead) : string.Empty;
        }
        catch (System.IO.IOException)
        {
            return string.Empty;
        }
    }

    private void WriteHandshake(string request)
    {
        // Sent as UTF-8, so non-ASCII stream names reach the server as UTF-8 bytes. OpenConnection
        // must have run first.
        var requestBytes = Encoding.UTF8.GetBytes(request);
        _networkStream!.Write(requestBytes, 0, requestBytes.Length);
        _networkStream.Flush();
    }

    /// <summary>
    /// Follows the same attempt order as StartShoutcast, but stops after the handshake without
    /// creating the writer. An accepted socket stays open until the probe instance is disposed. On
    /// the Icecast path, connection and rejection errors propagate unchanged to the caller.
    /// </summary>
    private string ProbeInternal(Models.EncoderTarget settings)
    {
        if (string.Equals(settings.ServerType, "Shoutcast", StringComparison.OrdinalIgnoreCase))
        {
            Exception? legacyError = null;
            Exception? legacyObjectError = null;

            if (ShouldUseLegacyOnly(settings))
            {
                try
                {
                    OpenConnection(settings);
                    SendShoutcastDjHttpHeaders(settings);
                    ValidateShoutcastHandshake();
                    return "DJ/source bağlantısı kabul edildi";
                }
                catch (Exception ex)
                {
                    legacyError = ex;
                    DisposeConnection();
                }
            }

            try
            {
                OpenConnection(settings);
                SendShoutcastLegacyHeaders(settings);
                ValidateShoutcastHandshake();
                return "DJ/source bağlantısı kabul edildi";
            }
            catch (Exception ex)
            {
                legacyObjectError = ex;
                DisposeConnection();
            }

            if (ShouldUseLegacyOnly(settings))
            {
                throw new InvalidOperationException($"DJ/source bağlantısı reddedildi. DJ kullanıcı denemesi: {legacyError?.Message}. Legacy deneme: {legacyObjectError?.Message}");
            }

            try
            {
                OpenConnection(settings);
                SendShoutcastSourceHttpHeaders(settings);
                ValidateShoutcastHandshake();
                return "Source bağlantısı kabul edildi";
            }
            catch (Exception httpObjectError)
            {
                DisposeConnection();
                throw new InvalidOperationException($"Source bağlantısı reddedildi. V1: {legacyObjectError?.Message} HTTP: {httpObjectError.Message}");
            }
        }

        OpenConnection(settings);
        SendIcecastHeaders(settings);
        ValidateIcecastHandshake();
        return "Source bağlantısı kabul edildi";
    }

    /// <summary>
    /// Sends GET /admin/metadata with mode, mount and song over Basic auth. Example: mount "live",
    /// stream "Night" and song "Track" give mount=%2Flive and song=Night%20-%20Track. Any 2xx
    /// status counts as success.
    /// </summary>
    private async Task<bool> TryUpdateIcecastMetadataAsync(Models.EncoderTarget settings, string songTitle, CancellationToken cancellationToken)
    {
        var metadataTitle = BuildMetadataTitle(settings, songTitle);
        var mount = NormalizeMount(settings.MountOrStreamId);
        var uri = BuildUri(
            settings.Host,
            settings.Port,
            "/admin/metadata",
            new Dictionary<string, string>
            {
                ["mode"] = "updinfo",
                ["mount"] = mount,
                ["song"] = metadataTitle
            });

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = BuildBasicAuth(string.IsNullOrWhiteSpace(settings.Username) ? "source" : settings.Username.Trim(), settings.Password);
        // An unreachable or slow server gives false, as on the Shoutcast path.
        try
        {
            using var response = await _metadataClient.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the attempts in order: password in the query without sid, then the same with sid,
    /// then Basic auth as the given username when one is set, then sid with Basic auth as "source".
    /// It returns true on the first 2xx; non-success statuses and exceptions move on to the next
    /// attempt. A cancelled token makes each remaining attempt fail at once, giving false.
    /// </summary>
    private async Task<bool> TryUpdateShoutcastMetadataAsync(Models.EncoderTarget settings, string songTitle, CancellationToken cancellationToken)
    {
        var metadataTitle = BuildMetadataTitle(settings, songTitle);
        var sid = ParseSourceId(settings.MountOrStreamId);
        var attempts = new List<(Uri Uri, AuthenticationHeaderValue? Authorization)>
        {
            (BuildUri(settings.Host, settings.Port, "/admin.cgi", new Dictionary<string, string>{["mode"]="updinfo", ["pass"]=settings.Password, ["song"]=metadataTitle, ["title"]=metadataTitle, ["name"]=settings.StreamName, ["description"]=settings.Description, ["genre"]=settings.Genre, ["url"]=settings.SiteUrl}), null),
            (BuildUri(settings.Host, settings.Port, "/admin.cgi", new Dictionary<string, string>{["sid"]=sid.ToString(), ["mode"]="updinfo", ["pass"]=settings.Password, ["song"]=metadataTitle, ["title"]=metadataTitle, ["name"]=settings.StreamName, ["description"]=settings.Description, ["genre"]=settings.Genre, ["url"]=settings.SiteUrl}), null)
        };

        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            attempts.Add((BuildUri(settings.Host, settings.Port, "/admin.cgi", new Dictionary<string, string> { ["mode"] = "updinfo", ["song"] = metadataTitle, ["title"] = metadataTitle, ["name"] = settings.StreamName, ["description"] = settings.Description, ["genre"] = settings.Genre, ["url"] = settings.SiteUrl }), BuildBasicAuth(settings.Username.Trim(), settings.Password)));
        }

        attempts.Add((BuildUri(settings.Host, settings.Port, "/admin.cgi", new Dictionary<string, string>{["sid"]=sid.ToString(), ["mode"]="updinfo", ["song"]=metadataTitle, ["title"]=metadataTitle, ["name"]=settings.StreamName, ["description"]=settings.Description, ["genre"]=settings.Genre, ["url"]=settings.SiteUrl}), BuildBasicAuth("source", settings.Password)));

        foreach (var attempt in attempts)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, attempt.Uri);
                if (attempt.Authorization is not null)
                {
                    request.Headers.Authorization = attempt.Authorization;
                }

                using var response = await _metadataClient.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Treats the chunk as little-endian 16-bit samples; an odd trailing byte is left unchanged.
    /// Example: bytes 00 40 are 16384, and ×0.85 gives 13926.4, rounded to 13926. With gain 2.0, a
    /// sample of 20000 gives 40000, which is clamped to 32767.
    /// </summary>
    private void ApplyStreamGain(byte[] payload, int count)
    {
        // 16-bit PCM formatı üzerinde kazanç uygula
        for (int i = 0; i + 1 < count; i += 2)
        {
            short sample = (short)(payload[i] | (payload[i + 1] << 8));
            float value = sample * StreamGain;

            // Kırpılmayı önle (Clamping)
            short adjusted = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)Math.Round(value)));
            payload[i] = (byte)(adjusted & 0xFF);
            payload[i + 1] = (byte)((adjusted >> 8) & 0xFF);
        }
    }

    /// <summary>
    /// Handlers run synchronously on whichever thread calls this.
    /// </summary>
    private void SetStatus(string status)
    {
        LastStatus = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// True for a non-blank username other than "source" in any case. The name is compared
    /// untrimmed, so " source " counts as a DJ name.
    /// </summary>
    private static bool ShouldUseLegacyOnly(Models.EncoderTarget settings)
    {
        return !string.IsNullOrWhiteSpace(settings.Username)
            && !string.Equals(settings.Username, "source", StringComparison.OrdinalIgnoreCase);
    }

    private static int ParseSourceId(string? mountOrStreamId)
    {
        // Collects every digit anywhere in the text: "sid=12" gives 12, "a1b2" gives 12. No
        // digits, zero, or a digit run too long for int falls back to 1.
        var digits = new string((mountOrStreamId ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var sid) && sid > 0 ? sid : 1;
    }

    private static string NormalizeMount(string? mount)
    {
        // A blank mount becomes "/live", and a missing leading slash is added: "main" becomes
        // "/main".
        var value = string.IsNullOrWhiteSpace(mount) ? "/live" : mount.Trim();
        return value.StartsWith('/') ? value : $"/{value}";
    }

    /// <summary>
    /// "{stream name} - {song title}" when both are set; with only one of them, that one; the
    /// description only when both are empty.
    /// </summary>
    private static string BuildMetadataTitle(Models.EncoderTarget settings, string songTitle)
    {
        var artist = SanitizeHeaderValue(settings.StreamName);
        var track = SanitizeHeaderValue(songTitle);
        var description = SanitizeHeaderValue(settings.Description);

        if (!string.IsNullOrWhiteSpace(artist))
        {
            return string.IsNullOrWhiteSpace(track) ? artist : $"{artist} - {track}";
        }

        if (string.IsNullOrWhiteSpace(track))
        {
            // The description may itself be empty, and BuildUri then leaves the title out of the
            // query.
            return description;
        }

        return track;
    }

    /// <summary>
    /// Encoding.ASCII turns non-ASCII characters in the name or password into '?'.
    /// </summary>
    private static AuthenticationHeaderValue BuildBasicAuth(string username, string password)
    {
        var bytes = Encoding.ASCII.GetBytes($"{username}:{password}");
        return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Pairs with blank values are dropped, so an empty password leaves out "pass" entirely. Keys
    /// and values are percent-escaped, and the scheme is always plain http.
    /// </summary>
    private static Uri BuildUri(string host, int port, string path, IReadOnlyDictionary<string, string> queryParameters)
    {
        var query = string.Join("&", queryParameters
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

        return new UriBuilder("http", host.Trim(), port, path) { Query = query }.Uri;
    }

    /// <summary>
    /// Stop runs before the event and HTTP client are released; the instance cannot be started
    /// again afterwards.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _queueEvent.Dispose();
        _metadataClient.Dispose();
    }
}
