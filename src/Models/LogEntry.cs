/*
 * One log line with a level, a message and a timestamp that defaults to the moment the entry is
 * created.
 */
namespace Encoder.Models;

public sealed class LogEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string Level { get; set; } = "Bilgi";
    public string Message { get; set; } = string.Empty;
    public string TimeText => Time.ToString("HH:mm:ss");
}
