namespace Encoder.Models;

/// <summary>
/// The outcome of UpdateService.CheckAsync.
/// </summary>
public sealed class UpdateInfo
{
    public bool UpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Force { get; set; }
}
