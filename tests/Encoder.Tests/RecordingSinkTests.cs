/*
 * Checks that a recording sink encodes the PCM it is fed into an MP3 file named after the target,
 * and writes no file when the schedule enables no day.
 */
using Encoder.Models;
using Encoder.Services;
using NAudio.Wave;
using Xunit;

namespace Encoder.Tests;

public class RecordingSinkTests
{
    private static readonly WaveFormat StreamFormat = new(44_100, 16, 2);

    private static EncoderTarget Target(RecordingSettings recording) => new() { Name = "Radyo/Test", Recording = recording };

    private static void FeedOneSecond(RecordingSink sink)
    {
        // The stream format has 176,400 bytes per second (44,100 × 2 bytes × 2 channels). Each
        // chunk is therefore 3,528 bytes, or 20 ms, and 50 chunks make one second.
        var chunk = new byte[StreamFormat.AverageBytesPerSecond / 50];
        for (var i = 0; i < chunk.Length; i += 2)
        {
            // Every 16-bit sample slot is written, so the encoder gets a sine wave of amplitude
            // 8000 instead of silence.
            BitConverter.TryWriteBytes(chunk.AsSpan(i), (short)(8000 * Math.Sin(i / 40.0)));
        }

        for (var i = 0; i < 50; i++)
        {
            sink.EnqueuePcm(chunk, 0, chunk.Length);
        }
    }

    [Fact]
    public void RecordsMp3FileNamedAfterTarget()
    {
        var folder = TestSupport.NewFolder();
        using var sink = new RecordingSink(Target(new RecordingSettings { IsEnabled = true, OutputFolder = folder, EndTime = "23:59:59" }), StreamFormat);

        sink.Start();
        FeedOneSecond(sink);
        TestSupport.WaitUntil(() => sink.IsRecording && new FileInfo(sink.CurrentFilePath).Length > 10_000, "MP3 data");
        sink.Stop();

        var file = Assert.Single(Directory.GetFiles(folder));
        // The slash in the target name becomes an underscore, followed by 8 date digits and 6 time
        // digits.
        Assert.Matches(@"^Radyo_Test_\d{8}_\d{6}\.mp3$", Path.GetFileName(file));
        // One second at 44.1 kHz is about 38 MPEG-1 Layer III frames of 1,152 samples each, so
        // requiring 25 whole frames leaves a margin.
        Assert.True(TestSupport.AssertMp3Frames(File.ReadAllBytes(file)) >= 25);
    }

    [Fact]
    public void NoEnabledDayWritesNoFile()
    {
        var folder = TestSupport.NewFolder();
        var recording = new RecordingSettings
        {
            IsEnabled = true, OutputFolder = folder, EndTime = "23:59:59",
            Monday = false, Tuesday = false, Wednesday = false, Thursday = false, Friday = false, Saturday = false, Sunday = false
        };
        using var sink = new RecordingSink(Target(recording), StreamFormat);

        sink.Start();
        FeedOneSecond(sink);
        Thread.Sleep(500);
        sink.Stop();

        Assert.Empty(Directory.GetFiles(folder));
    }
}
