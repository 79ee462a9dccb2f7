/*
 * Checks a product license against a remote HTTP service and keeps the last accepted answer on
 * disk. ActivateAsync sends a typed key and ValidateSavedLicenseAsync resends the stored key and
 * token. Both go through PostAsync, which turns the server's JSON or any failure into a
 * LicenseInfo, and both overwrite the license file only when the result is valid. The machine
 * identifier is a SHA-256 hash of the host name, domain, user SID and registry machine GUID, and
 * it is sent with every request.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using Encoder.Models;
using Microsoft.Win32;

namespace Encoder.Services;

public sealed class LicenseService
{
    private const string ApiBaseUrl = "https://licensing.example/api";

    /// <summary>
    /// One client per service instance with an eight-second timeout. A timeout surfaces as an
    /// exception, which PostAsync turns into an invalid result.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly string _licenseFilePath;

    public LicenseService()
    {
        // The per-user application data folder is created up front so that later writes of
        // license.json don't fail on a missing directory.
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRAVANIA Encoder");
        Directory.CreateDirectory(appData);
        _licenseFilePath = Path.Combine(appData, "license.json");
    }

    /// <summary>
    /// Computed once when the instance is built, so every request from this instance carries the
    /// same identifier.
    /// </summary>
    public string MachineId { get; } = BuildMachineId();

    public async Task<LicenseInfo> ValidateSavedLicenseAsync(CancellationToken cancellationToken = default)
    {
        var saved = LoadSavedLicense();
        // Without both a key and a token the server is not contacted, and an invalid result comes
        // back at once.
        if (saved is null || string.IsNullOrWhiteSpace(saved.LicenseKey) || string.IsNullOrWhiteSpace(saved.Token))
        {
            return new LicenseInfo { IsValid = false, Message = "Lisans kodu girilmemiş." };
        }

        var response = await PostAsync("validate.php", new
        {
            license_key = saved.LicenseKey,
            token = saved.Token,
            machine_id = MachineId,
            machine_name = Environment.MachineName,
            app_version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "1.0.0"
        }, cancellationToken);

        // Only a valid answer replaces the saved file, so a rejected or failed check leaves the
        // previous key and token in place for the next attempt.
        if (response.IsValid)
        {
            SaveLicense(response);
        }

        return response;
    }

    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        // Only the key is trimmed before sending. The assembly version is sent when it is
        // available, and otherwise the fixed fallback string.
        var response = await PostAsync("activate.php", new
        {
            license_key = licenseKey.Trim(),
            machine_id = MachineId,
            machine_name = Environment.MachineName,
            device_name = Environment.UserName,
            app_version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "1.0.0"
        }, cancellationToken);

        if (response.IsValid)
        {
            SaveLicense(response);
        }

        return response;
    }

    private LicenseInfo? LoadSavedLicense()
    {
        try
        {
            // A missing file, an unreadable file or malformed JSON all yield null, which
            // ValidateSavedLicenseAsync treats as no key entered.
            return File.Exists(_licenseFilePath)
                ? JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(_licenseFilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void SaveLicense(LicenseInfo license)
    {
        // The whole LicenseInfo, token included, is written indented and replaces any earlier
        // file.
        var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_licenseFilePath, json);
    }

    private async Task<LicenseInfo> PostAsync(string endpoint, object payload, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync($"{ApiBaseUrl}/{endpoint}", payload, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // A non-2xx status gives an invalid result that carries only the numeric code, and the
            // already-read body is not parsed.
            if (!response.IsSuccessStatusCode)
            {
                return new LicenseInfo { IsValid = false, Message = $"Lisans sunucusu reddetti: {(int)response.StatusCode}" };
            }

            // Case-insensitive matching together with the JsonPropertyName attributes maps
            // snake_case fields such as license_key.
            var apiResponse = JsonSerializer.Deserialize<ApiLicenseResponse>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A body that is literally JSON null deserializes to null.
            if (apiResponse is null)
            {
                return new LicenseInfo { IsValid = false, Message = "Lisans sunucusu geçersiz yanıt verdi." };
            }

            // Missing fields get defaults. The plan name falls back to the license type and then
            // to "PRO", and a stream limit of zero or less becomes 1, so an absent max_streams
            // gives MaxStreams 1.
            return new LicenseInfo
            {
                IsValid = apiResponse.Ok,
                LicenseKey = apiResponse.LicenseKey ?? string.Empty,
                Token = apiResponse.Token ?? string.Empty,
                CustomerName = apiResponse.CustomerName ?? string.Empty,
                PlanName = apiResponse.PlanName ?? apiResponse.LicenseType ?? "PRO",
                LicenseType = apiResponse.LicenseType ?? "PRO",
                MaxStreams = apiResponse.MaxStreams <= 0 ? 1 : apiResponse.MaxStreams,
                ExpiresAt = ParseDate(apiResponse.ExpiresAt),
                Message = apiResponse.Message ?? string.Empty
            };
        }
        catch (Exception exception)
        {
            // Network errors, timeouts, cancellation and JSON parse errors all end here, so
            // callers get a LicenseInfo instead of an exception.
            return new LicenseInfo
            {
                IsValid = false,
                Message = "Lisans sunucusuna ulaşılamadı. Program açılmaz. Detay: " + exception.Message
            };
        }
    }

    private static DateTime? ParseDate(string? value)
    {
        // Parses with the current culture. Null, empty or unparseable text gives null.
        return DateTime.TryParse(value, out var parsed) ? parsed : null;
    }

    private static string BuildMachineId()
    {
        // A null or empty part still keeps its slot, so the joined string keeps the same separator
        // layout.
        var parts = new List<string?>
        {
            Environment.MachineName,
            Environment.UserDomainName,
            WindowsIdentity.GetCurrent().User?.Value ?? string.Empty,
            ReadMachineGuid()
        };

        using var sha256 = SHA256.Create();
        var raw = string.Join("|", parts);
        // The parts are joined with "|" and hashed as UTF-8, and the result is 64 lowercase hex
        // characters.
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // A missing key or value, or a registry access error, gives an empty string so that
            // building the machine ID still succeeds.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Shape of the server's JSON reply. An absent max_streams stays 0, and PostAsync raises it to
    /// 1.
    /// </summary>
    private sealed class ApiLicenseResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("license_key")]
        public string? LicenseKey { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("customer_name")]
        public string? CustomerName { get; set; }

        [JsonPropertyName("plan_name")]
        public string? PlanName { get; set; }

        [JsonPropertyName("license_type")]
        public string? LicenseType { get; set; }

        [JsonPropertyName("max_streams")]
        public int MaxStreams { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }
    }
}
