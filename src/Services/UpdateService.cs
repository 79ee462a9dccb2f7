/*
 * Asks a remote JSON endpoint for the latest release and turns the reply into an UpdateInfo by
 * comparing the advertised version with the running assembly's version. The address comes from an
 * environment variable when it is set and otherwise falls back to a built-in one, and requests
 * give up after six seconds. Network errors, timeouts, cancellation and malformed JSON are all
 * caught and returned as an UpdateInfo holding only a message, so callers get a result instead of
 * an exception.
 */
using Encoder.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Encoder.Services;

public sealed class UpdateService
{
    private const string UpdateEndpoint = "https://updates.vendor.example/api/update.php";
    // ENCODER_UPDATE_URL points the check at another update server.
    private readonly string _updateEndpoint = Environment.GetEnvironmentVariable("ENCODER_UPDATE_URL") ?? UpdateEndpoint;
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version.
    /// </summary>
    public Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public async Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync<ApiUpdateResponse>(_updateEndpoint, cancellationToken);
            if (response is null || string.IsNullOrWhiteSpace(response.LatestVersion))
            {
                return new UpdateInfo { Message = "Güncelleme bilgisi alınamadı." };
            }

            // An unparseable version string falls back to the current version, which makes
            // UpdateAvailable false instead of failing the check.
            var latestVersion = Version.TryParse(NormalizeVersion(response.LatestVersion), out var parsedVersion)
                ? parsedVersion
                : CurrentVersion;

            return new UpdateInfo
            {
                UpdateAvailable = latestVersion > CurrentVersion,
                LatestVersion = response.LatestVersion,
                DownloadUrl = response.DownloadUrl ?? string.Empty,
                Message = response.Message ?? string.Empty,
                Force = response.Force
            };
        }
        catch (Exception ex)
        {
            return new UpdateInfo { Message = "Güncelleme kontrolü yapılamadı: " + ex.Message };
        }
    }

    private static string NormalizeVersion(string version)
    {
        // A leading v is removed and missing parts are padded, so "v1.4" becomes "1.4.0" and "2"
        // becomes "2.0.0"; strings with two or more dots pass through unchanged.
        var trimmed = version.Trim().TrimStart('v', 'V');
        return trimmed.Count(c => c == '.') switch
        {
            0 => trimmed + ".0.0",
            1 => trimmed + ".0",
            _ => trimmed
        };
    }

    /// <summary>
    /// Maps the snake_case JSON fields, and when force is absent it stays false.
    /// </summary>
    private sealed class ApiUpdateResponse
    {
        [JsonPropertyName("latest_version")]
        public string? LatestVersion { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("force")]
        public bool Force { get; set; }
    }
}
