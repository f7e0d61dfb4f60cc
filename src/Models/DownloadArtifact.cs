namespace SyleTia.AccountLegacyUpdater.Models;

/// <summary>
/// A file the manifest offers: where to fetch it, and the size and SHA-256 it must have.
/// </summary>
public class DownloadArtifact
{
    public string? Url { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}
