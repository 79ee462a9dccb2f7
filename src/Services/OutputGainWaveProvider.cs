/*
 * Wraps another wave provider, scales its samples by Volume as they are read, and passes the
 * format through unchanged.
 */
using NAudio.Wave;

namespace Encoder.Services;

public sealed class OutputGainWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    public float Volume { get; set; } = 1f;

    public OutputGainWaveProvider(IWaveProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        var bytesRead = _source.Read(buffer, offset, count);
        if (bytesRead <= 0)
        {
            return bytesRead;
        }

        // Volume is clamped to 0..1.25, and a factor within 0.0001 of 1 skips the loop entirely.
        var volume = Math.Clamp(Volume, 0f, 1.25f);
        if (Math.Abs(volume - 1f) < 0.0001f)
        {
            return bytesRead;
        }

        // Treats the data as 16-bit little-endian samples and leaves a trailing odd byte as is.
        // For example, 30000 × 1.25 = 37500 is clamped to 32767.
        for (var i = offset; i + 1 < offset + bytesRead; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            var adjusted = (short)Math.Clamp(sample * volume, short.MinValue, short.MaxValue);
            buffer[i] = (byte)(adjusted & 0xff);
            buffer[i + 1] = (byte)((adjusted >> 8) & 0xff);
        }

        return bytesRead;
    }
}
