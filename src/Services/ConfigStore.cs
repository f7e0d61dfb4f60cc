/*
 * Loads and saves the updater's settings as config.json in a data folder, defaulting to the
 * per-user location in AppConstants. Save validates the path first and replaces the file through a
 * temporary copy. Load treats a missing or unusable file as no settings but reports read and parse
 * failures.
 */
using System.Text.Json;
using SyleTia.AccountLegacyUpdater.Models;

namespace SyleTia.AccountLegacyUpdater.Services;

public sealed class ConfigStore(string? dataRoot = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _dataRoot = Path.GetFullPath(dataRoot ?? AppConstants.DefaultDataRoot);

    public string DataRoot => _dataRoot;
    public string ConfigPath => Path.Combine(_dataRoot, "config.json");

    public UpdaterConfig? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var config = JsonSerializer.Deserialize<UpdaterConfig>(File.ReadAllText(ConfigPath), JsonOptions);
            // A schema other than 1 or a blank path returns null, the same as a missing file.
            if (config?.SchemaVersion != 1 || string.IsNullOrWhiteSpace(config.WowPath)) return null;
            return config;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new UpdaterException($"The saved settings could not be read from:\n{ConfigPath}", exception);
        }
    }

    public void Save(string wowPath)
    {
        var normalized = WowPathValidator.Validate(wowPath, requireExecutable: true);
        Directory.CreateDirectory(_dataRoot);
        var config = new UpdaterConfig { WowPath = normalized, SavedAtUtc = DateTimeOffset.UtcNow };
        var temporaryPath = ConfigPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(config, JsonOptions));
            // Writing a uniquely named temporary file and moving it over config.json means readers
            // see the old or the new settings instead of a partly written file.
            File.Move(temporaryPath, ConfigPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdaterException($"Settings could not be saved under:\n{_dataRoot}", exception);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }
}
