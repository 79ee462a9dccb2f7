/*
 * Wraps a sample source and, for every sample read, applies preamp gain, then bass, mid and treble
 * filters chosen per channel, and finally clips the result to the range -1 to 1. All gains are
 * limited to plus or minus 12 dB. Changing a band gain rebuilds every filter under the same lock
 * that Read holds, so a read never sees a half-built filter set. Preamp changes need no rebuild
 * and take effect on the next Read.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace Encoder.Services;

public sealed class SimpleEqualizerSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Each channel gets its own filter because a biquad keeps state from earlier samples; sharing
    /// one across interleaved channels would blend them.
    /// </summary>
    private BiQuadFilter[] _bassFilters = Array.Empty<BiQuadFilter>();
    private BiQuadFilter[] _midFilters = Array.Empty<BiQuadFilter>();
    private BiQuadFilter[] _trebleFilters = Array.Empty<BiQuadFilter>();
    private float _preampDb;
    private float _bassDb;
    private float _midDb;
    private float _trebleDb;

    public SimpleEqualizerSampleProvider(ISampleProvider source)
    {
        _source = source;
        // Building at construction, with zero gains, guarantees the arrays are sized to the
        // channel count before the first Read indexes them.
        RebuildFilters();
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float PreampDb
    {
        get => _preampDb;
        set => _preampDb = Clamp(value);
    }

    public float BassDb
    {
        get => _bassDb;
        set
        {
            _bassDb = Clamp(value);
            RebuildFilters();
        }
    }

    public float MidDb
    {
        get => _midDb;
        set
        {
            _midDb = Clamp(value);
            RebuildFilters();
        }
    }

    public float TrebleDb
    {
        get => _trebleDb;
        set
        {
            _trebleDb = Clamp(value);
            RebuildFilters();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Filtering covers only the samples actually returned, and a zero or negative count passes
        // straight back without taking the lock.
        var read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        lock (_syncRoot)
        {
            var channels = Math.Max(1, WaveFormat.Channels);
            // Converts decibels to linear gain: 6 dB gives about 2.0 and -12 dB gives about 0.25.
            var preampGain = MathF.Pow(10f, _preampDb / 20f);

            for (var index = 0; index < read; index++)
            {
                // Samples are interleaved, so for stereo even indexes are the left channel and odd
                // indexes the right.
                var channel = index % channels;
                var value = buffer[offset + index] * preampGain;
                value = _bassFilters[channel].Transform(value);
                value = _midFilters[channel].Transform(value);
                value = _trebleFilters[channel].Transform(value);
                buffer[offset + index] = Math.Clamp(value, -1f, 1f);
            }
        }

        return read;
    }

    private void RebuildFilters()
    {
        lock (_syncRoot)
        {
            var channels = Math.Max(1, WaveFormat.Channels);
            // New filter objects start with empty history, so every band change briefly resets the
            // filter state of all channels.
            _bassFilters = new BiQuadFilter[channels];
            _midFilters = new BiQuadFilter[channels];
            _trebleFilters = new BiQuadFilter[channels];

            for (var channel = 0; channel < channels; channel++)
            {
                // Bass is a low shelf at 180 Hz, mid a peak at 1 kHz and treble a high shelf at
                // 4.6 kHz, each using the current clamped gain.
                _bassFilters[channel] = BiQuadFilter.LowShelf(WaveFormat.SampleRate, 180, 0.85f, _bassDb);
                _midFilters[channel] = BiQuadFilter.PeakingEQ(WaveFormat.SampleRate, 1000, 1.10f, _midDb);
                _trebleFilters[channel] = BiQuadFilter.HighShelf(WaveFormat.SampleRate, 4600, 0.85f, _trebleDb);
            }
        }
    }

    private static float Clamp(float value) => Math.Clamp(value, -12f, 12f);
}
