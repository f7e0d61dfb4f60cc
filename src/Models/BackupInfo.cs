namespace SyleTia.AccountLegacyUpdater.Models;

/// <summary>
/// A complete backup: its folder, the addon copy inside it, and the version it holds.
/// </summary>
public sealed record BackupInfo(string DirectoryPath, string AddonPath, string Version, DateTimeOffset CreatedAtUtc);
