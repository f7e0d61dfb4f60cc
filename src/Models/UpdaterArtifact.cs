namespace SyleTia.AccountLegacyUpdater.Models;

/// <summary>
/// The updater executable the manifest offers, with its own version.
/// </summary>
public sealed class UpdaterArtifact : DownloadArtifact
{
    public string? Version { get; set; }
}
