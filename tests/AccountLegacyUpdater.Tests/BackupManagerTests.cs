/*
 * Tests BackupManager: backups are listed newest first with their .toc version, a backup whose
 * .toc was changed afterwards is left out, and no backup is made when no addon is installed.
 */
using SyleTia.AccountLegacyUpdater;
using SyleTia.AccountLegacyUpdater.Services;

namespace AccountLegacyUpdater.Tests;

public sealed class BackupManagerTests
{
    [Fact]
    public void CreateBackup_then_GetBackups_lists_them_newest_first()
    {
        using var folder = new TestFolder();
        var manager = new BackupManager(folder.DataRoot);
        TestFolder.WriteAddon(folder.LivePath, "1.0.0");
        var first = manager.CreateBackup(folder.WowRoot, null)!;
        // The short pause gives the two backups different creation times, so their order is fixed.
        Thread.Sleep(5);
        TestFolder.WriteAddon(folder.LivePath, "1.1.0");
        // The first backup is given a null version, yet it reports 1.0.0, so the version is read
        // from the live .toc.
        var second = manager.CreateBackup(folder.WowRoot, "1.1.0")!;

        Assert.Equal([second, first], manager.GetBackups());
        Assert.Equal("1.0.0", first.Version);
        Assert.True(File.Exists(Path.Combine(first.AddonPath, AppConstants.AddonTocName)));
    }

    [Fact]
    public void GetBackups_leaves_out_a_backup_whose_toc_no_longer_matches()
    {
        using var folder = new TestFolder();
        var manager = new BackupManager(folder.DataRoot);
        TestFolder.WriteAddon(folder.LivePath, "1.0.0");
        var backup = manager.CreateBackup(folder.WowRoot, null)!;

        // The backup's .toc is rewritten to a different version, so the listing no longer trusts
        // that backup.
        TestFolder.WriteAddon(backup.AddonPath, "9.9.9");

        Assert.Empty(manager.GetBackups());
    }

    [Fact]
    public void CreateBackup_without_an_installed_addon_makes_none()
    {
        using var folder = new TestFolder();

        // Without a live addon folder, CreateBackup returns null instead of an empty backup.
        Assert.Null(new BackupManager(folder.DataRoot).CreateBackup(folder.WowRoot, null));
    }
}
