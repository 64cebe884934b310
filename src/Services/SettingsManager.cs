using Newtonsoft.Json;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Reads and writes an instance's settings.json. The file is plain JSON; the data directory's ACL
/// protects it.
/// </summary>
public class SettingsManager
{
    private readonly ILogger<SettingsManager> _logger;
    private readonly string _settingsFilePath;
    private readonly Settings _defaults;

    public SettingsManager(ILogger<SettingsManager> logger, string settingsFilePath, Settings defaults)
    {
        _logger = logger;
        _settingsFilePath = settingsFilePath;
        _defaults = defaults;
    }

    /// <summary>
    /// Loads the settings. A missing file is created with the defaults; fields the file leaves out
    /// keep their defaults.
    /// </summary>
    public Settings Load()
    {
        var settings = JsonConvert.DeserializeObject<Settings>(JsonConvert.SerializeObject(_defaults))!;
        if (!File.Exists(_settingsFilePath))
        {
            _logger.LogInformation("No settings file at {SettingsFile}; writing the defaults", _settingsFilePath);
            Save(settings);
            return settings;
        }

        JsonConvert.PopulateObject(File.ReadAllText(_settingsFilePath), settings);
        _logger.LogInformation("Settings loaded from {SettingsFile}", _settingsFilePath);
        return settings;
    }

    /// <summary>Writes the settings atomically: to a temporary file first, then moved into place.</summary>
    public void Save(Settings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsFilePath))!);
        var tmpPath = _settingsFilePath + ".tmp";
        File.WriteAllText(tmpPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        File.Move(tmpPath, _settingsFilePath, overwrite: true);
    }
}
