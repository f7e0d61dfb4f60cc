namespace SyleTia.AccountLegacyUpdater.Models;

/// <summary>
/// The settings kept in config.json: the saved game folder.
/// </summary>
public sealed class UpdaterConfig
{
    public int SchemaVersion { get; set; } = 1;
    public string WowPath { get; set; } = string.Empty;
    public DateTimeOffset SavedAtUtc { get; set; }
}
