// Stand-in for the Windows loopback capture of NAudio.Wasapi (MMDeviceEnumerator, MMDevice,
// WasapiLoopbackCapture), which needs Windows' Core Audio. A device here is a WAV file playing on
// that output: its id is the file's path. The default device is an idle output that plays nothing.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render
    }

    public enum Role
    {
        Multimedia
    }

    public sealed class MMDevice
    {
        internal MMDevice(string? wavPath)
        {
            WavPath = wavPath;
        }

        /// <summary>
        /// The WAV file that plays on this output; null for the idle default output.
        /// </summary>
        internal string? WavPath { get; }
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new(null);

        public MMDevice GetDevice(string id)
        {
            if (!File.Exists(id))
            {
                throw new ArgumentException("Ses cihazı bulunamadı: " + id);
            }

            return new MMDevice(id);
        }

        public void Dispose()
        {
        }
    }
}

namespace NAudio.Wave
{
    /// <summary>
    /// Delivers what plays on the device at real-time pace: consecutive slices of its WAV file,
    /// starting over at the end, or nothing at all on the idle output.
    /// </summary>
    public sealed class WasapiLoopbackCapture : IWaveIn
    {
        private readonly byte[] _audio;
        private CancellationTokenSource? _cancellation;
        private Task? _worker;

        public WasapiLoopbackCapture(MMDevice device)
        {
            if (device.WavPath is null)
            {
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
                _audio = [];
                return;
            }

            using var reader = new WaveFileReader(device.WavPath);
            WaveFormat = reader.WaveFormat.Encoding == WaveFormatEncoding.Extensible ? StandardFormat(reader.WaveFormat) : reader.WaveFormat;
            _audio = new byte[reader.Length];
            reader.ReadExactly(_audio);
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            _worker = Task.Run(() => Play(token), token);
        }

        public void StopRecording()
        {
            if (_cancellation is null)
            {
                return;
            }

            _cancellation.Cancel();
            try { _worker?.Wait(TimeSpan.FromSeconds(1)); } catch { }
            _cancellation.Dispose();
            _cancellation = null;
            _worker = null;
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => StopRecording();

        /// <summary>
        /// An extensible format in its plain PCM or IEEE-float form, as Windows' capture hands it on.
        /// The sub-format GUID, after the valid bits and the channel mask, starts with that format's tag.
        /// </summary>
        private static WaveFormat StandardFormat(WaveFormat format)
        {
            var encoding = (WaveFormatEncoding)BitConverter.ToUInt16(((WaveFormatExtraData)format).ExtraData, 6);
            return WaveFormat.CreateCustomFormat(encoding, format.SampleRate, format.Channels,
                format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample);
        }

        private async Task Play(CancellationToken token)
        {
            // Slices of 20 ms, whole frames only.
            var slice = Math.Max(WaveFormat.BlockAlign, WaveFormat.AverageBytesPerSecond / 50 / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
            var clock = Stopwatch.StartNew();
            var nextDeadline = TimeSpan.Zero;
            var position = 0;

            while (!token.IsCancellationRequested && _audio.Length > 0)
            {
                var count = Math.Min(slice, _audio.Length - position);
                var buffer = new byte[count];
                Buffer.BlockCopy(_audio, position, buffer, 0, count);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
                position = (position + count) % _audio.Length;

                nextDeadline += TimeSpan.FromSeconds(count / (double)WaveFormat.AverageBytesPerSecond);
                var delay = nextDeadline - clock.Elapsed;
                if (delay > TimeSpan.Zero)
                {
                    try { await Task.Delay(delay, token); } catch (TaskCanceledException) { }
                }
            }
        }
    }
}
