/*
 * Describes one stream destination: server connection, audio format, metadata, recording options
 * and live on-air state. Only IsEnabled, ListenerCount, StartedAt and Status raise change
 * notifications, through SetField, so a bound view sees them update. RuntimeText is derived from
 * StartedAt and the clock, so it changes only when StartedAt is set or RefreshRuntime is called.
 * UpdateWaveform rewrites the bar heights in place from an audio level, and Clone yields an
 * independent copy that keeps the same Id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Encoder.Models;

public sealed class EncoderTarget : INotifyPropertyChanged
{
    private string _status = "Durduruldu";
    private bool _isEnabled = true;
    private int _listenerCount;
    private DateTime? _startedAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }
    public string Name { get; set; } = "Yeni Yayın";
    public string ServerType { get; set; } = "Icecast";
    public string Codec { get; set; } = "MP3";
    public int SampleRate { get; set; } = 44100;
    public string Channels { get; set; } = "Stereo";
    public string MicrophoneDeviceId { get; set; } = string.Empty;
    public string OutputDeviceId { get; set; } = string.Empty;
    public string Host { get; set; } = "host10.streaming.example";
    public int Port { get; set; } = 8000;
    public string MountOrStreamId { get; set; } = "/live";
    public string Username { get; set; } = "source";
    public string Password { get; set; } = string.Empty;
    public string StreamName { get; set; } = "Yeni Yayın";
    public string SiteUrl { get; set; } = "https://www.vendor.example";
    public string Description { get; set; } = "Canlı yayın";
    public string Genre { get; set; } = "Radyo";
    public int BitrateKbps { get; set; } = 128;
    public bool PublicStream { get; set; } = true;
    public bool AutoConnect { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public RecordingSettings Recording { get; set; } = new();
    public ObservableCollection<double> WaveformBars { get; set; } = CreateDefaultWaveform();

    public int ListenerCount
    {
        get => _listenerCount;
        // Negative counts are stored as zero, so a decrement below zero cannot show a negative
        // listener total.
        set => SetField(ref _listenerCount, Math.Max(0, value));
    }

    public DateTime? StartedAt
    {
        get => _startedAt;
        set
        {
            SetField(ref _startedAt, value);
            // RuntimeText depends on StartedAt, so its notification is raised here too, even when
            // SetField skipped an unchanged value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RuntimeText)));
        }
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    /// <summary>
    /// Shows the total hours, so 25 hours on air shows as 25:00:00.
    /// </summary>
    public string RuntimeText => StartedAt is null ? "00:00:00" : FormatRuntime(DateTime.Now - StartedAt.Value);

    public EncoderTarget Clone()
    {
        // Recording and WaveformBars are copied into new objects, so editing the clone's bars or
        // recording options leaves this instance untouched, while Id is kept so both still
        // identify the same target.
        return new EncoderTarget
        {
            Id = Id,
            IsEnabled = IsEnabled,
            Name = Name,
            ServerType = ServerType,
            Codec = Codec,
            SampleRate = SampleRate,
            Channels = Channels,
            MicrophoneDeviceId = MicrophoneDeviceId,
            OutputDeviceId = OutputDeviceId,
            Host = Host,
            Port = Port,
            MountOrStreamId = MountOrStreamId,
            Username = Username,
            Password = Password,
            StreamName = StreamName,
            SiteUrl = SiteUrl,
            Description = Description,
            Genre = Genre,
            BitrateKbps = BitrateKbps,
            PublicStream = PublicStream,
            AutoConnect = AutoConnect,
            AutoReconnect = AutoReconnect,
            Recording = Recording.Clone(),
            WaveformBars = new ObservableCollection<double>(WaveformBars),
            ListenerCount = ListenerCount,
            StartedAt = StartedAt,
            Status = Status
        };
    }

    /// <summary>
    /// With the defaults this yields "Icecast  host10.streaming.example:8000/live", two spaces
    /// after the server type and the mount appended directly after the port.
    /// </summary>
    public string ToEndpointText() => $"{ServerType}  {Host}:{Port}{MountOrStreamId}";

    /// <summary>
    /// RuntimeText reads DateTime.Now on each get, so nothing announces its change over time;
    /// callers must invoke this periodically for a bound clock to tick.
    /// </summary>
    public void RefreshRuntime()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RuntimeText)));
    }

    public void UpdateWaveform(double level, Random random)
    {
        // Only an exact match with this status text counts as live; any other status value draws
        // the idle pattern.
        var active = Status == "Yayında";
        var waveLevel = active ? Math.Clamp(level, 0.12, 1.0) : 0.18;
        for (var index = 0; index < WaveformBars.Count; index++)
        {
            // Live bars range from 3 to 3 + 16 × waveLevel, so a level of 0.5 gives 3 to 11 and
            // silence, clamped to 0.12, gives 3 to about 4.9; idle bars range from 3 to 8.
            var height = active
                ? 3 + random.NextDouble() * 16 * waveLevel
                : 3 + random.NextDouble() * 5;
            // Assigning by index keeps the same collection instance, so each bar raises a replace
            // notification instead of the view rebinding a new list.
            WaveformBars[index] = Math.Round(height, 1);
        }
    }

    /// <summary>
    /// Hours come from TotalHours rather than the TimeSpan format, so 1 day 2 hours 3 minutes 7
    /// seconds renders as 26:03:07.
    /// </summary>
    private static string FormatRuntime(TimeSpan elapsed) => $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";

    /// <summary>
    /// Produces 24 bars whose heights cycle 4, 5, 6, 7, 8 before any audio arrives.
    /// </summary>
    private static ObservableCollection<double> CreateDefaultWaveform() =>
        new(Enumerable.Range(0, 24).Select(index => 4d + index % 5));

    /// <summary>
    /// The equality check suppresses events for unchanged values; CallerMemberName fills in the
    /// calling property's name.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
