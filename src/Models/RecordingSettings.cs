namespace Encoder.Models;

/// <summary>
/// The weekly recording schedule of one target; StartTime and EndTime are parsed by RecordingSink
/// with TimeSpan.TryParse.
/// </summary>
public sealed class RecordingSettings
{
    public bool IsEnabled { get; set; }
    public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Encoder Kayıtları");
    public string Mode { get; set; } = "Saatlik";
    public string StartTime { get; set; } = "00:00";
    public string EndTime { get; set; } = "23:59";
    public bool Monday { get; set; } = true;
    public bool Tuesday { get; set; } = true;
    public bool Wednesday { get; set; } = true;
    public bool Thursday { get; set; } = true;
    public bool Friday { get; set; } = true;
    public bool Saturday { get; set; } = true;
    public bool Sunday { get; set; } = true;

    public RecordingSettings Clone() => (RecordingSettings)MemberwiseClone();
}
