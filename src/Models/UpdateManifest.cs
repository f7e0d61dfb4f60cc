namespace SyleTia.AccountLegacyUpdater.Models;

/// <summary>
/// The update manifest (latest.json), read with snake_case JSON names.
/// </summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }
    public string? Addon { get; set; }
    public string? Version { get; set; }
    public string? MinimumUpdaterVersion { get; set; }
    public DownloadArtifact? Archive { get; set; }
    public string? ReleasedAt { get; set; }
    public string? ReleasePageUrl { get; set; }
    public string? PatchNotesUrl { get; set; }
    public UpdaterArtifact? Updater { get; set; }
}
