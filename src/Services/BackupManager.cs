/*
 * Copies the live addon folder into a Backups folder with a JSON metadata file, and lists those
 * backups newest first. CreateBackup builds each backup under a .staging name and renames it only
 * after the copy and metadata are written. GetBackups skips .staging folders and any folder whose
 * metadata or TOC version does not check out, so a half-written backup is not listed.
 */
using System.Text.Json;
using SyleTia.AccountLegacyUpdater.Models;

namespace SyleTia.AccountLegacyUpdater.Services;

public sealed class BackupManager(string dataRoot)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The full path is resolved once in the constructor, so a relative dataRoot is fixed against
    /// the working directory at that moment.
    /// </summary>
    private readonly string _backupsRoot = Path.Combine(Path.GetFullPath(dataRoot), "Backups");

    public string BackupsRoot => _backupsRoot;

    public BackupInfo? CreateBackup(string wowRoot, string? installedVersion)
    {
        var livePath = WowPathValidator.GetAddonPath(wowRoot);
        // With no live addon there is nothing to back up: null is returned and no folder is
        // created.
        if (!Directory.Exists(livePath)) return null;
        FileTree.EnsureNoReparsePoints(livePath);
        // A version supplied by the caller is used as given; otherwise it is read from the live
        // TOC file.
        var version = installedVersion ?? TocVersionReader.Read(Path.Combine(livePath, AppConstants.AddonTocName)).Version;
        var safeVersion = SanitizeVersion(version);

        Directory.CreateDirectory(_backupsRoot);
        var createdAt = DateTimeOffset.UtcNow;
        // The folder name is the UTC time to the millisecond, the sanitized version and a GUID, so
        // two backups made in the same millisecond still get different names.
        var backupDirectory = Path.Combine(
            _backupsRoot,
            $"{createdAt:yyyyMMdd-HHmmssfff}-{safeVersion}-{Guid.NewGuid():N}");
        var stagingDirectory = backupDirectory + ".staging";

        try
        {
            Directory.CreateDirectory(stagingDirectory);
            var copiedAddonPath = Path.Combine(stagingDirectory, AppConstants.AddonName);
            FileTree.CopyDirectory(livePath, copiedAddonPath);
            var metadata = new BackupMetadata
            {
                SchemaVersion = 1,
                Version = version,
                CreatedAtUtc = createdAt,
                OriginalWowPath = Path.GetFullPath(wowRoot)
            };
            File.WriteAllText(Path.Combine(stagingDirectory, "backup.json"), JsonSerializer.Serialize(metadata, JsonOptions));
            // Renaming last makes the backup appear complete in one step. A crash before this
            // leaves only a .staging folder, which GetBackups ignores.
            Directory.Move(stagingDirectory, backupDirectory);
            return new BackupInfo(backupDirectory, Path.Combine(backupDirectory, AppConstants.AddonName), version, createdAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or UpdaterException)
        {
            try
            {
                if (Directory.Exists(stagingDirectory)) FileTree.DeleteDirectoryWithin(stagingDirectory, _backupsRoot);
            }
            catch
            {
                // The original backup failure is more actionable than cleanup failure details.
            }
            throw new UpdaterException("The current addon could not be backed up, so no replacement was attempted.", exception);
        }
    }

    public IReadOnlyList<BackupInfo> GetBackups()
    {
        if (!Directory.Exists(_backupsRoot)) return [];
        var backups = new List<BackupInfo>();
        foreach (var backupDirectory in Directory.EnumerateDirectories(_backupsRoot))
        {
            if (backupDirectory.EndsWith(".staging", StringComparison.OrdinalIgnoreCase)) continue;
            var addonPath = Path.Combine(backupDirectory, AppConstants.AddonName);
            var metadataPath = Path.Combine(backupDirectory, "backup.json");
            if (!Directory.Exists(addonPath) || !File.Exists(metadataPath)) continue;
            try
            {
                var metadata = JsonSerializer.Deserialize<BackupMetadata>(File.ReadAllText(metadataPath), JsonOptions);
                // A wrong schema, unreadable JSON, a TOC version that differs from the recorded
                // one, or linked content each drop that entry silently instead of failing the
                // whole list.
                if (metadata?.SchemaVersion != 1) continue;
                var toc = TocVersionReader.Read(Path.Combine(addonPath, AppConstants.AddonTocName));
                if (!string.Equals(toc.Version, metadata.Version, StringComparison.Ordinal)) continue;
                FileTree.EnsureNoReparsePoints(addonPath);
                backups.Add(new BackupInfo(backupDirectory, addonPath, metadata.Version, metadata.CreatedAtUtc));
            }
            catch
            {
                continue;
            }
        }
        // Sorted by the recorded creation time, not by folder name.
        return backups.OrderByDescending(backup => backup.CreatedAtUtc).ToArray();
    }

    private static string SanitizeVersion(string version)
    {
        // Keeps ASCII letters, digits, '-', '.' and '_', up to 60 characters, so 1.2.0+build/7
        // becomes 1.2.0build7. If nothing survives, the name uses unknown.
        var value = new string(version
            .Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_')
            .Take(60)
            .ToArray());
        return string.IsNullOrEmpty(value) ? "unknown" : value;
    }

    private sealed class BackupMetadata
    {
        public int SchemaVersion { get; set; }
        public DateTimeOffset CreatedAtUtc { get; set; }
        public string Version { get; set; } = string.Empty;
        public string OriginalWowPath { get; set; } = string.Empty;
    }
}
