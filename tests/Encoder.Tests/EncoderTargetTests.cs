/*
 * Checks two display values of an encoder target: the running-time text, and the random waveform
 * bars, whose height range depends on the target's status.
 */
using Encoder.Models;
using Xunit;

namespace Encoder.Tests;

public class EncoderTargetTests
{
    [Fact]
    public void RuntimeTextShowsTotalHours()
    {
        // Started 25 hours ago, so the hours keep counting past 24 instead of wrapping into days.
        var target = new EncoderTarget { StartedAt = DateTime.Now.AddHours(-25) };

        Assert.Equal("25:00:00", target.RuntimeText);
    }

    [Fact]
    public void WaveformBarsStayWithinTheirStatusRange()
    {
        var target = new EncoderTarget { Status = "Yayında" };
        // A fixed seed gives the same bar heights on every run.
        var random = new Random(7);
        var onAir = new List<double>();
        for (var i = 0; i < 10; i++)
        {
            target.UpdateWaveform(1.0, random);
            onAir.AddRange(target.WaveformBars);
        }

        target.Status = "Durduruldu";
        target.UpdateWaveform(1.0, random);

        Assert.All(onAir, height => Assert.InRange(height, 3, 19));
        Assert.Contains(onAir, height => height > 8);
        Assert.All(target.WaveformBars, height => Assert.InRange(height, 3, 8));
    }
}
