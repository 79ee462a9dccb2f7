/*
 * Sits in an NAudio pull chain as a pass-through: each Read pulls PCM from the wrapped source,
 * hands the same bytes to every current streamer and recorder, then reports the block's peak
 * level. Both delegates are called on every Read, so sinks added or removed between reads take
 * effect with the next block.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace Encoder.Services;

public sealed class FanoutWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly Func<IReadOnlyList<BroadcastStreamer>> _streamersProvider;
    private readonly Func<IReadOnlyList<RecordingSink>> _recordersProvider;

    public event Action<float>? LevelMeasured;

    public FanoutWaveProvider(IWaveProvider source, Func<IReadOnlyList<BroadcastStreamer>> streamersProvider, Func<IReadOnlyList<RecordingSink>> recordersProvider)
    {
        _source = source;
        _streamersProvider = streamersProvider;
        _recordersProvider = recordersProvider;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// End of stream, or zero or negative bytes read, returns at once with no fan-out or level
    /// event.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        var bytesRead = _source.Read(buffer, offset, count);
        if (bytesRead <= 0)
        {
            return bytesRead;
        }

        foreach (var streamer in _streamersProvider())
        {
            streamer.EnqueuePcm(buffer, offset, bytesRead);
        }

        foreach (var recorder in _recordersProvider())
        {
            recorder.EnqueuePcm(buffer, offset, bytesRead);
        }

        LevelMeasured?.Invoke(CalculatePeakLevel(buffer, offset, bytesRead));
        return bytesRead;
    }

    /// <summary>
    /// Treats the block as 16-bit little-endian samples relative to the buffer's offset. Example: a
    /// sample of -32768 gives 32768/32767, just above 1.0.
    /// </summary>
    private static float CalculatePeakLevel(byte[] buffer, int offset, int count)
    {
        // 16-bit PCM akışındaki tepe noktalarını hesapla
        float peak = 0f;
        for (int i = offset; i + 1 < offset + count; i += 2)
        {
            float sample = Math.Abs((short)(buffer[i] | (buffer[i + 1] << 8)) / 32767f);
            if (sample > peak) peak = sample;
        }
        return peak;
    }
}
