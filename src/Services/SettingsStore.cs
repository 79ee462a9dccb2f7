/*
 * Loads and saves the application settings as indented JSON in a file under the user's application
 * data folder, and creates that folder on construction.
 */
using Encoder.Models;
using System.Text.Json;

namespace Encoder.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public SettingsStore()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRAVANIA Encoder");
        Directory.CreateDirectory(appData);
        _settingsPath = Path.Combine(appData, "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        // A missing, unreadable or malformed file, or a file holding JSON null, gives default
        // settings instead of an exception.
        try
        {
            var json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // Overwrites the whole file, and write errors propagate to the caller.
        File.WriteAllText(_settingsPath, json);
    }
}
