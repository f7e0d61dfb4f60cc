/*
 * Runs AddonUpdater end to end against a FakeUpdateHost served through HttpClient and a temporary
 * TestFolder with addon 1.0.0 already live. The tests cover the status job, an update with its
 * backup, a stop for a too-old updater, a restore, and a table of refused downloads that must
 * leave the live addon and the AddOns folder unchanged.
 */
using System.Text;
using SyleTia.AccountLegacyUpdater;
using SyleTia.AccountLegacyUpdater.Services;

namespace AccountLegacyUpdater.Tests;

public sealed class AddonUpdaterTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly FakeUpdateHost _host = new();
    private readonly AddonUpdater _updater;

    public AddonUpdaterTests()
    {
        // The fake host is passed in as the client's message handler, so no real network is used.
        _updater = new AddonUpdater(_folder.DataRoot, new HttpClient(_host), FakeUpdateHost.ManifestUrl);
        TestFolder.WriteAddon(_folder.LivePath, "1.0.0");
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Check_reports_the_installed_and_available_versions_and_changes_nothing()
    {
        _host.Publish(FakeUpdateHost.AddonZip("1.1.0"));

        var status = await _updater.CheckAsync(_folder.WowRoot);

        // All five status fields are checked in one tuple; both UpdateAvailable and
        // NewerUpdaterAvailable are expected to be true here.
        Assert.Equal(("1.0.0", "1.1.0", true, true, false), (status.InstalledVersion, status.Manifest.Version, status.UpdateAvailable, status.NewerUpdaterAvailable, status.UpdaterUpdateRequired));
        // The status job must not create the data folder at all.
        Assert.False(Directory.Exists(_folder.DataRoot));
    }

    [Fact]
    public async Task Update_installs_the_new_addon_and_backs_up_the_old_one()
    {
        _host.Publish(FakeUpdateHost.AddonZip("1.1.0"));

        var result = await _updater.UpdateAsync(_folder.WowRoot);

        Assert.Equal("1.1.0", _folder.LiveVersion);
        Assert.Equal("1.1.0", result.InstalledVersion);
        Assert.Equal("1.0.0", result.Backup?.Version);
        Assert.Equal(result.Backup, Assert.Single(new BackupManager(_folder.DataRoot).GetBackups()));
        // The run folder deleted in the finally block leaves Downloads empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_folder.DataRoot, "Downloads")));

        // A second run finds 1.1.0 already installed, so it stops before any backup or download.
        var again = await _updater.UpdateAsync(_folder.WowRoot);
        Assert.Contains("up to date", again.Summary);
        Assert.Null(again.Backup);
    }

    [Fact]
    public async Task An_updater_below_the_minimum_downloads_the_new_updater_and_leaves_the_addon()
    {
        _host.Publish(FakeUpdateHost.AddonZip("1.1.0"), minimumUpdaterVersion: "2.0.0");

        var result = await _updater.UpdateAsync(_folder.WowRoot);

        // The file name comes from the last segment of the updater URL the host publishes.
        var updaterPath = Path.Combine(_folder.DataRoot, "Updater", "Updater-2.0.0.exe");
        Assert.Equal(FakeUpdateHost.NewUpdater, File.ReadAllBytes(updaterPath));
        Assert.Contains(updaterPath, result.Summary);
        Assert.Equal("1.0.0", _folder.LiveVersion);
        // No backup is expected, because the updater stop happens before any backup is made.
        Assert.Empty(new BackupManager(_folder.DataRoot).GetBackups());
    }

    [Fact]
    public void Restore_puts_the_backed_up_version_live_again()
    {
        var backups = new BackupManager(_folder.DataRoot);
        // The backup is taken while 1.0.0 is live, and 1.1.0 is then written over the live folder.
        var backup = backups.CreateBackup(_folder.WowRoot, null)!;
        TestFolder.WriteAddon(_folder.LivePath, "1.1.0");

        var result = _updater.Restore(_folder.WowRoot, backup);

        Assert.Equal("1.0.0", _folder.LiveVersion);
        Assert.Equal("1.1.0", result.Backup?.Version);
    }

    /// <summary>
    /// Each entry breaks one rule (hash, size in either direction, a path leaving the folder, .toc
    /// version or interface, or the manifest itself) and is expected to end in an UpdaterException.
    /// </summary>
    public static TheoryData<string, Action<FakeUpdateHost>> RefusedDownloads => new()
    {
        { "sha256", host => host.Publish(FakeUpdateHost.AddonZip("1.1.0"), sha256: new string('0', 64)) },
        { "more bytes than announced", host => host.Publish(FakeUpdateHost.AddonZip("1.1.0"), sizeBytes: 10) },
        { "fewer bytes than announced", host => host.Publish(FakeUpdateHost.AddonZip("1.1.0"), sizeBytes: 100_000) },
        { "entry leaving the folder", host => host.Publish(FakeUpdateHost.Zip(("AccountLegacy/../../escaped.txt", "x"))) },
        { "toc version", host => host.Publish(FakeUpdateHost.AddonZip("1.2.0")) },
        { "toc interface", host => host.Publish(FakeUpdateHost.AddonZip("1.1.0", "11200")) },
        { "manifest not found", host => host.Files.Clear() },
        { "manifest not JSON", host => host.Files["/latest.json"] = Encoding.UTF8.GetBytes("{ not json") },
        { "manifest too large", host => host.Files["/latest.json"] = new byte[AppConstants.MaximumManifestBytes + 1] }
    };

    [Theory]
    [MemberData(nameof(RefusedDownloads))]
    public async Task A_refused_update_leaves_the_live_addon_as_it_was(string refusal, Action<FakeUpdateHost> publish)
    {
        publish(_host);

        var exception = await Record.ExceptionAsync(() => _updater.UpdateAsync(_folder.WowRoot));

        // The refusal name appears in the failure message, so a failing case can be told apart
        // from the others.
        Assert.True(exception is UpdaterException, refusal + ": " + exception);
        Assert.Equal("1.0.0", _folder.LiveVersion);
        // AddOns must hold only the live addon, with no staged or leftover folder.
        Assert.Equal([_folder.LivePath], Directory.GetDirectories(_folder.AddOnsPath));
        // No downloaded file may remain, and no escaped file may have been written anywhere under
        // the test root.
        Assert.DoesNotContain(
            Directory.EnumerateFiles(_folder.Root, "*", SearchOption.AllDirectories),
            path => path.StartsWith(Path.Combine(_folder.DataRoot, "Downloads")) || path.EndsWith("escaped.txt"));
    }
}
