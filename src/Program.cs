using Encoder.Models;
using Encoder.Services;

// The licence check comes first: without a licence that the server confirms, nothing else starts.
var licenseService = new LicenseService();
var license = await licenseService.ValidateSavedLicenseAsync();
if (!license.IsValid)
{
    Console.WriteLine(license.Message);
    Console.Write("Lisans kodu: ");
    var key = Console.ReadLine();
    if (string.IsNullOrWhiteSpace(key))
    {
        return 1;
    }

    license = await licenseService.ActivateAsync(key);
    if (!license.IsValid)
    {
        Console.WriteLine(license.Message);
        return 1;
    }
}

Console.WriteLine(license.DisplayText);

var settingsStore = new SettingsStore();
var settings = settingsStore.Load();

var update = await new UpdateService().CheckAsync();
Console.WriteLine(update.UpdateAvailable ? $"Yeni sürüm: {update.LatestVersion} {update.DownloadUrl}" : update.Message);

var engine = new AudioEngine();
engine.StatusChanged += message =>
{
    var entry = new LogEntry { Message = message };
    Console.WriteLine($"{entry.TimeText} [{entry.Level}] {entry.Message}");
};

try
{
    engine.StartAudio(settings.MicrophoneDeviceId, settings.OutputDeviceId);
}
catch (InvalidOperationException exception)
{
    Console.WriteLine(exception.Message);
    return 1;
}

engine.SetMicrophoneVolume(settings.MicrophoneVolume);
engine.SetEqualizer(settings.PreampDb, settings.BassDb, settings.MidDb, settings.TrebleDb);
foreach (var result in engine.StartBroadcast(settings.Targets, settings.StreamVolume))
{
    Console.WriteLine(result);
}

Console.WriteLine("Durdurmak için Enter'a basın.");
var listenerCountService = new ListenerCountService();
var enterPressed = Task.Run(Console.ReadLine);
while (!enterPressed.Wait(TimeSpan.FromSeconds(5)))
{
    foreach (var target in settings.Targets.Where(target => target.IsEnabled))
    {
        // Null means the count is unknown, so the last known value stays.
        target.ListenerCount = await listenerCountService.GetListenerCountAsync(target) ?? target.ListenerCount;
        Console.WriteLine($"{target.Name}  {target.ToEndpointText()}  {target.Status}  {target.RuntimeText}  Dinleyici: {target.ListenerCount}");
    }
}

engine.StopAudio();
settingsStore.Save(settings);
return 0;
