/*
 * Checks that a licence is accepted only after the server confirms it. With no licence server to
 * reach, both an activation and a saved licence file are rejected, and the licence file is neither
 * created nor changed.
 */
using Encoder.Services;
using Xunit;

namespace Encoder.Tests;

public class LicenseServiceTests
{
    private static string LicensePath => Path.Combine(TestSupport.AppDataFolder, "license.json");

    /// <summary>
    /// The service is built first because its constructor creates the application-data folder that
    /// LicensePath looks up. The file is then deleted so no licence from an earlier test remains.
    /// </summary>
    private static LicenseService NewServiceWithoutSavedLicense()
    {
        var service = new LicenseService();
        File.Delete(LicensePath);
        return service;
    }

    [Fact]
    public async Task NoSavedLicenseIsInvalid()
    {
        var result = await NewServiceWithoutSavedLicense().ValidateSavedLicenseAsync();

        Assert.False(result.IsValid);
        Assert.Equal("Lisans kodu girilmemiş.", result.Message);
    }

    [Fact]
    public async Task ActivationThatTheServerDoesNotConfirmSavesNothing()
    {
        var result = await NewServiceWithoutSavedLicense().ActivateAsync("ABCD-1234");

        Assert.False(result.IsValid);
        Assert.StartsWith("Lisans sunucusuna ulaşılamadı", result.Message);
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public async Task UnconfirmedSavedLicenseIsInvalidAndStaysOnDisk()
    {
        var service = NewServiceWithoutSavedLicense();
        // The file claims to be valid, but it is still checked with the server and must be left
        // exactly as written.
        const string saved = "{\"IsValid\":true,\"LicenseKey\":\"ABCD-1234\",\"Token\":\"eski-token\"}";
        File.WriteAllText(LicensePath, saved);

        var result = await service.ValidateSavedLicenseAsync();

        Assert.False(result.IsValid);
        Assert.Equal(saved, File.ReadAllText(LicensePath));
    }
}
