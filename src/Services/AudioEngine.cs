/*
 * Captures whatever a sound card is playing and turns it into one 44.1 kHz, 16-bit stereo program
 * feed that is shared by every broadcast target and recorder. StartAudio builds the chain in this
 * order: capture buffer, format conversion, volume, equalizer, 16-bit conversion, output gain,
 * fan-out. A background pump then pulls that chain at real-time pace. Streamers and recorders live
 * in dictionaries guarded by _syncRoot, and the fan-out reaches them only through snapshot copies
 * taken under that lock. Start and stop methods swap entries in those dictionaries and dispose
 * removed objects outside the lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Encoder.Models;

namespace Encoder.Services;

public sealed class AudioEngine : IDisposable
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<Guid, BroadcastStreamer> _streamers = new();
    private readonly Dictionary<Guid, RecordingSink> _recorders = new();
    /// <summary>
    /// Every streamer and recorder is handed this format, so the end of the StartAudio chain must
    /// produce exactly this layout.
    /// </summary>
    private readonly WaveFormat _streamWaveFormat = new(44_100, 16, 2);

    private IWaveIn? _capture;
    private BufferedWaveProvider? _captureBuffer;
    private VolumeSampleProvider? _microphoneVolumeProvider;
    private SimpleEqualizerSampleProvider? _equalizerProvider;
    private OutputGainWaveProvider? _streamGainProvider;
    private FanoutWaveProvider? _fanoutProvider;
    private CancellationTokenSource? _audioPumpCancellation;
    private Task? _audioPumpTask;

    public event Action<string>? StatusChanged;
    public event Action<float>? LevelChanged;

    public bool IsAudioRunning { get; private set; }
    /// <summary>
    /// This counts every registered streamer, including ones that are no longer streaming;
    /// ActiveStreamCount counts only live ones.
    /// </summary>
    public bool IsBroadcasting
    {
        get
        {
            lock (_syncRoot)
            {
                return _streamers.Count > 0;
            }
        }
    }

    public int ActiveStreamCount
    {
        get
        {
            lock (_syncRoot)
            {
                return _streamers.Count(pair => pair.Value.IsStreaming);
            }
        }
    }

    public void StartAudio(string? microphoneDeviceId, string? outputDeviceId)
    {
        if (IsAudioRunning)
        {
            return;
        }

        // Throws InvalidOperationException if the device cannot be opened, and IsAudioRunning
        // stays false in that case.
        _capture = CreateSystemAudioCapture(outputDeviceId);
        // Holds two seconds of captured audio. When the pump falls behind, new data is dropped
        // instead of growing the buffer or throwing.
        _captureBuffer = new BufferedWaveProvider(_capture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true
        };

        ISampleProvider source = PrepareInput(_captureBuffer.ToSampleProvider());
        _microphoneVolumeProvider = new VolumeSampleProvider(source);
        _equalizerProvider = new SimpleEqualizerSampleProvider(_microphoneVolumeProvider);
        SampleToWaveProvider16 pcmProvider = new(_equalizerProvider);
        _streamGainProvider = new OutputGainWaveProvider(pcmProvider);
        _fanoutProvider = new FanoutWaveProvider(
            _streamGainProvider,
            GetStreamersSnapshot,
            GetRecordersSnapshot);
        // Forwarded through a lambda, so subscribers to LevelChanged do not need to be attached
        // before the chain is rebuilt.
        _fanoutProvider.LevelMeasured += level => LevelChanged?.Invoke(level);

        // The handler is attached before recording starts, so the first captured block is not
        // missed.
        _capture.DataAvailable += HandleCaptureDataAvailable;
        _capture.StartRecording();
        _audioPumpCancellation = new CancellationTokenSource();
        _audioPumpTask = Task.Run(
            () => PumpAudioAsync(_audioPumpCancellation.Token),
            _audioPumpCancellation.Token);

        IsAudioRunning = true;
        StatusChanged?.Invoke("Ses motoru aktif: ses kartı stereo yayın hazır");
    }

    public void StopAudio()
    {
        // Streamers and recorders are torn down before the chain they read from is released.
        StopBroadcast();

        try
        {
            _capture?.StopRecording();
        }
        catch
        {
        }

        if (_capture is not null)
        {
            _capture.DataAvailable -= HandleCaptureDataAvailable;
        }

        // Cancels the pump and waits up to one second for it. Errors from stopping or waiting are
        // ignored so the rest of the teardown always runs.
        _audioPumpCancellation?.Cancel();
        try
        {
            _audioPumpTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }
        _capture?.Dispose();
        _audioPumpTask = null;
        _audioPumpCancellation?.Dispose();
        _audioPumpCancellation = null;
        _capture = null;
        _captureBuffer = null;
        _microphoneVolumeProvider = null;
        _equalizerProvider = null;
        _streamGainProvider = null;
        _fanoutProvider = null;
        IsAudioRunning = false;
        // Resets listeners' meters, since no more measurements will arrive after the fan-out is
        // dropped.
        LevelChanged?.Invoke(0);
        StatusChanged?.Invoke("Ses motoru durdu");
    }

    public IReadOnlyList<string> StartBroadcast(
        IEnumerable<EncoderTarget> targets,
        double streamGainPercent)
    {
        if (!IsAudioRunning)
        {
            throw new InvalidOperationException("Önce ses motoru başlatılmalı");
        }

        // Any running set is replaced, not merged. With no enabled targets, the caller gets the
        // single "no active target" message instead of an empty list.
        StopBroadcast();
        List<string> results = new();
        foreach (EncoderTarget target in targets.Where(target => target.IsEnabled))
        {
            results.Add(StartTarget(target, streamGainPercent));
        }

        if (results.Count == 0)
        {
            results.Add("Aktif yayın hedefi yok");
        }

        return results;
    }

    public string StartTarget(EncoderTarget target, double streamGainPercent)
    {
        if (!IsAudioRunning)
        {
            throw new InvalidOperationException("Önce ses motoru başlatılmalı");
        }

        // Stopping first lets this method also restart a target that is already running, replacing
        // its streamer and recorder.
        StopTarget(target.Id);
        try
        {
            // The streamer works from a copy, so later edits to the target object do not change a
            // running stream's settings.
            EncoderTarget targetSnapshot = target.Clone();
            BroadcastStreamer streamer = new()
            {
                // Program level is already controlled before we reach the stream fan-out.
                StreamGain = 1.0f
            };
            // This sets the one shared gain stage, so starting any single target changes the level
            // for all targets already on air.
            SetStreamGain(streamGainPercent);
            streamer.StatusChanged += status =>
                StatusChanged?.Invoke($"{targetSnapshot.Name}: {status}");

            streamer.Start(targetSnapshot, _streamWaveFormat);
            lock (_syncRoot)
            {
                // The streamer is registered only after Start succeeds. If it throws, the catch
                // block reports the error and the exception is not passed to the caller.
                _streamers[target.Id] = streamer;
            }

            target.Status = "Yayında";
            target.StartedAt = DateTime.Now;
            StartRecorderIfNeeded(target);
            return $"{target.Name}: başladı";
        }
        catch (Exception exception)
        {
            target.Status = $"Hata: {exception.Message}";
            target.StartedAt = null;
            return $"{target.Name}: {exception.Message}";
        }
    }

    public void StopTarget(Guid targetId)
    {
        BroadcastStreamer? streamer = null;
        lock (_syncRoot)
        {
            if (_streamers.TryGetValue(targetId, out streamer))
            {
                _streamers.Remove(targetId);
            }
        }

        streamer?.Dispose();
        StopRecorder(targetId);
    }

    public void StopBroadcast()
    {
        List<BroadcastStreamer> streamers;
        List<RecordingSink> recorders;
        // The list is copied and cleared under the lock, and Dispose runs outside it, so a slow
        // dispose cannot block the fan-out's snapshot calls.
        lock (_syncRoot)
        {
            streamers = _streamers.Values.ToList();
            _streamers.Clear();
        }

        foreach (BroadcastStreamer streamer in streamers)
        {
            streamer.Dispose();
        }

        lock (_syncRoot)
        {
            recorders = _recorders.Values.ToList();
            _recorders.Clear();
        }

        foreach (RecordingSink recorder in recorders)
        {
            recorder.Dispose();
        }
    }

    public bool IsTargetStreaming(Guid targetId)
    {
        lock (_syncRoot)
        {
            return _streamers.TryGetValue(targetId, out BroadcastStreamer? streamer) &&
                   streamer.IsStreaming;
        }
    }

    public void SetMicrophoneVolume(double percent)
    {
        if (_microphoneVolumeProvider is not null)
        {
            // Percent maps to a linear factor clamped to 0–1.5. For example, 80 becomes 0.8, and
            // 200 is limited to 1.5.
            _microphoneVolumeProvider.Volume = (float)Math.Clamp(percent / 100, 0, 1.5);
        }
    }

    public void SetMonitorVolume(double percent)
    {
    }

    public void SetStreamGain(double percent)
    {
        if (_streamGainProvider is not null)
        {
            // Clamped to 0–1.25. For example, 100 gives unity gain and 150 is limited to 1.25.
            _streamGainProvider.Volume = (float)Math.Clamp(percent / 100, 0, 1.25);
        }
    }

    public void SetEqualizer(double preampDb, double bassDb, double midDb, double trebleDb)
    {
        // Before StartAudio, or after StopAudio, settings are silently dropped. Callers must apply
        // them again once the chain exists.
        if (_equalizerProvider is null)
        {
            return;
        }

        _equalizerProvider.PreampDb = (float)preampDb;
        _equalizerProvider.BassDb = (float)bassDb;
        _equalizerProvider.MidDb = (float)midDb;
        _equalizerProvider.TrebleDb = (float)trebleDb;
    }

    private void HandleCaptureDataAvailable(object? sender, WaveInEventArgs args)
    {
        // Runs on the capture thread. The buffer decouples it from the pump, which reads at its
        // own pace.
        _captureBuffer?.AddSamples(args.Buffer, 0, args.BytesRecorded);
    }

    private async Task PumpAudioAsync(CancellationToken cancellationToken)
    {
        int bytesPerSecond = _streamWaveFormat.AverageBytesPerSecond;
        // This transfers 20 ms per read: 44,100 × 2 channels × 2 bytes = 176,400 bytes/s, and
        // dividing by 50 gives 3,528 bytes, which is 0.02 s.
        byte[] transferBuffer = new byte[bytesPerSecond / 50];
        TimeSpan frameDuration =
            TimeSpan.FromSeconds(transferBuffer.Length / (double)bytesPerSecond);
        Stopwatch clock = Stopwatch.StartNew();
        // Deadlines are measured from the start of the stopwatch instead of from each wake-up, so
        // delay jitter does not add up into drift.
        TimeSpan nextDeadline = frameDuration;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Reading pulls audio through the whole chain. The data left in transferBuffer is
                // not used here. A failed read is reported, and the loop keeps its timing.
                _fanoutProvider?.Read(transferBuffer, 0, transferBuffer.Length);
            }
            catch (Exception exception)
            {
                StatusChanged?.Invoke($"Ses pompası hatası: {exception.Message}");
            }

            TimeSpan delay = nextDeadline - clock.Elapsed;
            if (delay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
            else if (clock.Elapsed - nextDeadline > TimeSpan.FromMilliseconds(500))
            {
                nextDeadline = clock.Elapsed;
            }

            nextDeadline += frameDuration;
        }
    }

    private IReadOnlyList<BroadcastStreamer> GetStreamersSnapshot()
    {
        lock (_syncRoot)
        {
            // Only streamers that report IsStreaming are returned, in a new list, so the fan-out
            // can iterate it without holding the lock.
            return _streamers.Values.Where(streamer => streamer.IsStreaming).ToList();
        }
    }

    private IReadOnlyList<RecordingSink> GetRecordersSnapshot()
    {
        lock (_syncRoot)
        {
            return _recorders.Values.ToList();
        }
    }

    private void StartRecorderIfNeeded(EncoderTarget target)
    {
        if (!target.Recording.IsEnabled)
        {
            return;
        }

        try
        {
            // A recorder that fails to open is reported through StatusChanged. Its target stays on
            // air.
            RecordingSink recorder = new(target, _streamWaveFormat);
            recorder.StatusChanged += status =>
                StatusChanged?.Invoke($"{target.Name}: {status}");
            recorder.Start();
            lock (_syncRoot)
            {
                _recorders[target.Id] = recorder;
            }
        }
        catch (Exception exception)
        {
            StatusChanged?.Invoke($"{target.Name}: kayıt açılamadı: {exception.Message}");
        }
    }

    private void StopRecorder(Guid targetId)
    {
        RecordingSink? recorder = null;
        lock (_syncRoot)
        {
            if (_recorders.TryGetValue(targetId, out recorder))
            {
                _recorders.Remove(targetId);
            }
        }

        recorder?.Dispose();
    }

    private static ISampleProvider PrepareInput(ISampleProvider source)
    {
        ISampleProvider prepared = source;
        // Resampling runs before the channel conversion, so each downmix step already works at
        // 44.1 kHz.
        if (prepared.WaveFormat.SampleRate != 44_100)
        {
            prepared = new WdlResamplingSampleProvider(prepared, 44_100);
        }

        if (prepared.WaveFormat.Channels == 1)
        {
            prepared = new MonoToStereoSampleProvider(prepared);
        }
        else if (prepared.WaveFormat.Channels > 2)
        {
            prepared = new DownmixToStereoSampleProvider(prepared);
        }

        return prepared;
    }

    private static IWaveIn CreateSystemAudioCapture(string? outputDeviceId)
    {
        try
        {
            using MMDeviceEnumerator enumerator = new();
            // A null or blank id selects the default multimedia playback device. Loopback capture
            // records what that device plays.
            MMDevice device = string.IsNullOrWhiteSpace(outputDeviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(outputDeviceId);
            return new WasapiLoopbackCapture(device);
        }
        catch (Exception exception)
        {
            // Device errors are rewrapped with a user-facing message, and the original exception
            // type is not kept.
            throw new InvalidOperationException(
                $"Ses kartı yakalama açılamadı: {exception.Message}");
        }
    }

    public void Dispose()
    {
        StopAudio();
    }

    /// <summary>
    /// Folds any channel count into stereo by averaging all channels of a frame and writing that
    /// value to both left and right.
    /// </summary>
    private sealed class DownmixToStereoSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly float[] _sourceBuffer;

        public DownmixToStereoSampleProvider(ISampleProvider source)
        {
            _source = source;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
            // Room for 8,192 frames of source audio, sized by the source channel count.
            _sourceBuffer = new float[8_192 * source.WaveFormat.Channels];
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int outputFrames = count / 2;
            int sourceChannels = _source.WaveFormat.Channels;
            // A request of 1,024 floats means 512 stereo frames. With 6 source channels, that is
            // 3,072 source samples, capped at the buffer size.
            int sourceCount = Math.Min(_sourceBuffer.Length,
                outputFrames * sourceChannels);
            int framesRead = _source.Read(_sourceBuffer, 0, sourceCount) / sourceChannels;

            for (int frame = 0; frame < framesRead; frame++)
            {
                float sum = 0;
                for (int channel = 0; channel < sourceChannels; channel++)
                {
                    sum += _sourceBuffer[frame * sourceChannels + channel];
                }

                // Averaging instead of summing keeps the result in the source's range. For
                // example, six channels at 0.5 give 0.5.
                float mono = sum / sourceChannels;
                buffer[offset + frame * 2] = mono;
                buffer[offset + frame * 2 + 1] = mono;
            }

            // The count returned is in output samples, two for each frame actually read. A short
            // source read therefore gives a short result.
            return framesRead * 2;
        }
    }
}
