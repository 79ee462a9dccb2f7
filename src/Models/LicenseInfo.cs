/*
 * Carries the outcome of a license check, including validity, key, token, expiry, customer, plan
 * and stream limit, and builds a display label that prefers the plan name and falls back to the
 * license type when the plan is blank.
 */
namespace Encoder.Models;

public sealed class LicenseInfo
{
    public bool IsValid { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string PlanName { get; set; } = "PRO";
    public string LicenseType { get; set; } = "PRO";
    public int MaxStreams { get; set; } = 1;
    public string Message { get; set; } = string.Empty;

    public string DisplayText => string.IsNullOrWhiteSpace(PlanName) ? "Lisans: " + LicenseType : "Lisans: " + PlanName;
}
