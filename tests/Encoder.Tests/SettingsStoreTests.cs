/*
 * Checks that settings survive a save and a load through separate store instances, and that a
 * truncated settings file loads as defaults.
 */
using System.Text.Json;
using Encoder.Models;
using Encoder.Services;
using Xunit;

namespace Encoder.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SavedSettingsLoadBackEqual()
    {
        var settings = new AppSettings
        {
            OutputDeviceId = "/tmp/cihaz.wav",
            StreamVolume = 70,
            TrebleDb = -3,
            Targets =
            {
                new EncoderTarget
                {
                    Name = "Gece",
                    ServerType = "Shoutcast",
                    Recording = new RecordingSettings { IsEnabled = true, Mode = "Tek", OutputFolder = "/tmp/kayit", StartTime = "22:00", EndTime = "02:00", Sunday = false }
                }
            }
        };

        new SettingsStore().Save(settings);
        var loaded = new SettingsStore().Load();

        // Comparing the JSON of both objects checks every serialized field at once, including the
        // nested target and its overnight recording schedule.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        Assert.False(loaded.Targets.Single().Recording.Sunday);
    }

    [Fact]
    public void MalformedFileLoadsDefaults()
    {
        // Constructing a store creates the application-data folder that AppDataFolder needs before
        // the file can be written.
        new SettingsStore();
        File.WriteAllText(Path.Combine(TestSupport.AppDataFolder, "settings.json"), "{ \"StreamVolume\": ");

        var loaded = new SettingsStore().Load();

        Assert.Equal(85, loaded.StreamVolume);
        Assert.Empty(loaded.Targets);
    }
}
