/*
 * Holds application-wide audio preferences: the chosen microphone and output devices, microphone,
 * stream and monitor volumes, preamp and three-band tone gains, and the list of stream targets.
 */
using System.Collections.ObjectModel;

namespace Encoder.Models;

public sealed class AppSettings
{
    public string MicrophoneDeviceId { get; set; } = string.Empty;
    public string OutputDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Volumes start at 100 and 85 while monitor and all decibel gains start at zero.
    /// </summary>
    public double MicrophoneVolume { get; set; } = 100;
    public double StreamVolume { get; set; } = 85;
    public double MonitorVolume { get; set; }
    public double PreampDb { get; set; }
    public double BassDb { get; set; }
    public double MidDb { get; set; }
    public double TrebleDb { get; set; }
    public Collection<EncoderTarget> Targets { get; set; } = [];
}
