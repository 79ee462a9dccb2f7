/*
 * Records an audio stream to MP3 files on a background worker. Callers Start the sink and then
 * feed PCM through EnqueuePcm, which copies each buffer into a concurrent queue and signals an
 * event. The worker drains the queue and writes chunks only inside the configured days and time
 * window. It opens a new timestamped file when none is open or when hourly rotation is due. Stop
 * cancels the worker, drops unwritten chunks and closes the file, and a lock guards the writer
 * because Stop and the worker can both close it.
 */
using System.Collections.Concurrent;
using Encoder.Models;
using NAudio.Lame;
using NAudio.Wave;

namespace Encoder.Services;

public sealed class RecordingSink : IDisposable
{
    private readonly ConcurrentQueue<byte[]> _queue = new();
    private readonly AutoResetEvent _queueEvent = new(false);
    private readonly EncoderTarget _target;
    private readonly RecordingSettings _settings;
    private readonly WaveFormat _waveFormat;
    private readonly object _writerLock = new();
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _workerTask;
    private LameMP3FileWriter? _writer;
    private DateTime _currentFileStart;
    private string _currentFilePath = string.Empty;

    public RecordingSink(EncoderTarget target, WaveFormat waveFormat)
    {
        // Target and settings are cloned, so later edits to the caller's objects don't change a
        // running recording.
        _target = target.Clone();
        _settings = _target.Recording.Clone();
        _waveFormat = waveFormat;
    }

    public bool IsRecording { get; private set; }

    public string CurrentFilePath => _currentFilePath;

    public event Action<string>? StatusChanged;

    public void Start()
    {
        // Restarting first tears down any previous worker and file.
        Stop();
        Directory.CreateDirectory(_settings.OutputFolder);
        // Loads the native LAME library from the application folder before any writer is created.
        LameDLL.LoadNativeDLL(new[] { AppDomain.CurrentDomain.BaseDirectory });
        _cancellationTokenSource = new CancellationTokenSource();
        _workerTask = Task.Run(() => ProcessQueue(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
        SetStatus("Kayit sistemi hazir");
    }

    public void EnqueuePcm(byte[] buffer, int offset, int count)
    {
        // Chunks that arrive before Start or after Stop are ignored.
        if (_cancellationTokenSource is null || count <= 0)
        {
            return;
        }

        // The data is copied because the caller may reuse its buffer after the call returns.
        var chunk = new byte[count];
        Buffer.BlockCopy(buffer, offset, chunk, 0, count);
        _queue.Enqueue(chunk);
        _queueEvent.Set();
    }

    public void Stop()
    {
        _cancellationTokenSource?.Cancel();
        // Wakes the worker so it sees cancellation without waiting out its 100 ms poll.
        _queueEvent.Set();
        // Waits at most one second, and errors from the worker task are ignored.
        try { _workerTask?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        // Pending chunks are discarded, not written.
        while (_queue.TryDequeue(out _)) { }
        CloseWriter();
        _workerTask = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        IsRecording = false;
    }

    private void ProcessQueue(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_queue.TryDequeue(out var chunk))
                {
                    WriteChunk(chunk, cancellationToken);
                    continue;
                }

                _queueEvent.WaitOne(100);
            }
        }
        catch (Exception exception)
        {
            // A write error ends the worker loop, and no further chunks are written until Start
            // runs again.
            IsRecording = false;
            SetStatus("Kayit hatasi: " + exception.Message);
        }
    }

    private void WriteChunk(byte[] chunk, CancellationToken cancellationToken)
    {
        var now = DateTime.Now;
        // Outside the schedule the open file is closed, so the next chunk inside the schedule
        // starts a new file.
        if (!IsInSchedule(now))
        {
            CloseWriter();
            return;
        }

        lock (_writerLock)
        {
            // Rechecked under the lock so that a chunk isn't written once Stop has begun closing
            // the writer.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (_writer is null || ShouldRotate(now))
            {
                OpenWriter(now);
            }

            _writer?.Write(chunk, 0, chunk.Length);
        }
    }

    private void OpenWriter(DateTime now)
    {
        CloseWriter();
        Directory.CreateDirectory(_settings.OutputFolder);
        _currentFileStart = now;
        // The file name is the sanitized target name plus the local start time in yyyyMMdd_HHmmss
        // form.
        _currentFilePath = Path.Combine(_settings.OutputFolder, $"{SanitizeFileName(_target.Name)}_{now:yyyyMMdd_HHmmss}.mp3");
        _writer = new LameMP3FileWriter(_currentFilePath, _waveFormat, _target.BitrateKbps);
        IsRecording = true;
        SetStatus($"Kayit basladi: {Path.GetFileName(_currentFilePath)}");
    }

    private bool ShouldRotate(DateTime now)
    {
        // Only the "Saatlik" mode rotates files.
        if (!string.Equals(_settings.Mode, "Saatlik", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Rotates when the clock hour or the date has changed since the file was opened. A file
        // opened at 14:59:50 rotates at the first chunk after 15:00:00.
        return now.Hour != _currentFileStart.Hour || now.Date != _currentFileStart.Date;
    }

    private void CloseWriter()
    {
        lock (_writerLock)
        {
            if (_writer is null)
            {
                return;
            }

            // Flush errors are ignored so that the writer is still disposed and cleared.
            try { _writer.Flush(); } catch { }
            _writer.Dispose();
            _writer = null;
            IsRecording = false;
            SetStatus("Kayit durdu");
        }
    }

    private bool IsInSchedule(DateTime now)
    {
        if (!IsDayEnabled(now.DayOfWeek))
        {
            return false;
        }

        // An unparseable start time defaults to midnight and an unparseable end time to 23:59:59,
        // which together cover the whole day.
        if (!TimeSpan.TryParse(_settings.StartTime, out var start))
        {
            start = TimeSpan.Zero;
        }

        if (!TimeSpan.TryParse(_settings.EndTime, out var end))
        {
            end = new TimeSpan(23, 59, 59);
        }

        var current = now.TimeOfDay;
        // When start is after end the window wraps midnight. With 22:00–02:00, 23:30 and 01:00 are
        // inside and 12:00 is not, and 01:00 is checked against the current day's flag.
        return start <= end
            ? current >= start && current <= end
            : current >= start || current <= end;
    }

    private bool IsDayEnabled(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => _settings.Monday,
        DayOfWeek.Tuesday => _settings.Tuesday,
        DayOfWeek.Wednesday => _settings.Wednesday,
        DayOfWeek.Thursday => _settings.Thursday,
        DayOfWeek.Friday => _settings.Friday,
        DayOfWeek.Saturday => _settings.Saturday,
        DayOfWeek.Sunday => _settings.Sunday,
        _ => false
    };

    private void SetStatus(string status) => StatusChanged?.Invoke(status);

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file name characters become underscores, and a name that is empty afterwards
        // becomes "yayin".
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "yayin" : sanitized;
    }

    public void Dispose()
    {
        // Stop runs before the event is disposed because Stop still signals it.
        Stop();
        _queueEvent.Dispose();
    }
}
