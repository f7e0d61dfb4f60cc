/*
 * Carries out the status, update and restore jobs against one game folder. The manifest is fetched
 * over HTTPS with a size cap, read as snake_case JSON and validated. An update first prepares the
 * folder (a valid path, no running game, an AddOns folder, recovery of an interrupted swap), then
 * may stop to fetch a newer updater or because nothing is newer. Otherwise it streams the archive
 * into a per-run folder with a size and SHA-256 check, unpacks it within limits, checks the .toc
 * version and interface, backs up the live addon and only then swaps. The run folder is deleted in
 * every case.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyleTia.AccountLegacyUpdater.Models;

namespace SyleTia.AccountLegacyUpdater.Services;

/// <summary>
/// What the status job reports; nothing on disk changes to learn it.
/// </summary>
public sealed record UpdateStatus(
    string? InstalledVersion,
    UpdateManifest Manifest,
    bool UpdateAvailable,
    bool NewerUpdaterAvailable,
    bool UpdaterUpdateRequired);

/// <summary>
/// What an update or restore did, for the program to print. InstalledVersion is the version live
/// after the run; Backup is the copy made of the addon it replaced, if any.
/// </summary>
public sealed record UpdateResult(
    string Summary,
    string? InstalledVersion,
    BackupInfo? Backup = null,
    string? CleanupMessage = null,
    bool RepairedInterruptedTransaction = false);

/// <summary>
/// Joins the manifest, the verified download, the safe unpacking, the backup and the atomic swap.
/// </summary>
public sealed class AddonUpdater(string dataRoot, HttpClient httpClient, string manifestUrl)
{
    /// <summary>
    /// SnakeCaseLower maps a property such as MinimumUpdaterVersion to the JSON name
    /// minimum_updater_version.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _dataRoot = Path.GetFullPath(dataRoot);

    private async Task<UpdateManifest> GetManifestAsync()
    {
        // The URL is checked before any request is sent, so a bad address never reaches the
        // network.
        var uri = ManifestValidator.ValidateHttpsUrl(manifestUrl, "manifest URL");
        // The manifest is held in memory, which is acceptable because DownloadAsync stops it at
        // MaximumManifestBytes; no hash is kept for it.
        var body = new MemoryStream();
        await DownloadAsync(uri, "update manifest", body, AppConstants.MaximumManifestBytes, hash: null);
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(body.ToArray(), ManifestJsonOptions);
        }
        catch (JsonException exception)
        {
            throw new UpdaterException("The update manifest is not valid JSON: " + exception.Message, exception);
        }
        // Deserialize yields null for a JSON null literal, which is reported separately from
        // invalid JSON.
        ManifestValidator.Validate(manifest ?? throw new UpdaterException("The update manifest is empty."));
        return manifest;
    }

    public async Task<UpdateStatus> CheckAsync(string wowRoot)
    {
        // The folder is validated, but there is no check for a running game and no folder is
        // created, so a status run leaves the disk untouched.
        var installedVersion = ReadInstalledVersion(WowPathValidator.Validate(wowRoot, requireExecutable: true));
        var manifest = await GetManifestAsync();
        return new UpdateStatus(
            installedVersion,
            manifest,
            IsUpdateAvailable(installedVersion, manifest),
            SemanticVersion.Parse(manifest.Updater!.Version).CompareTo(SemanticVersion.Parse(AppConstants.UpdaterVersion)) > 0,
            IsUpdaterTooOld(manifest));
    }

    public async Task<UpdateResult> UpdateAsync(string wowRoot)
    {
        // Preparation comes before the manifest download, so an interrupted swap is repaired even
        // when the manifest later fails.
        var (root, repaired) = PrepareGameFolder(wowRoot);
        var manifest = await GetManifestAsync();
        // Read after recovery, so the version reflects any addon that recovery put back.
        var installedVersion = ReadInstalledVersion(root);
        // This check comes before the addon check: when the updater is too old, the addon is left
        // unchanged and no backup is made.
        if (IsUpdaterTooOld(manifest))
        {
            var updaterUri = new Uri(manifest.Updater!.Url!);
            // The file name is the last segment of the URL path, for example .../Updater-2.0.0.exe
            // gives Updater-2.0.0.exe; a path ending in a slash gives an empty name, which is
            // refused.
            var fileName = Path.GetFileName(updaterUri.AbsolutePath);
            if (string.IsNullOrEmpty(fileName)) throw new UpdaterException("The updater URL names no file.");
            var updaterFolder = Path.Combine(_dataRoot, "Updater");
            Directory.CreateDirectory(updaterFolder);
            var updaterPath = Path.Combine(updaterFolder, fileName);
            await DownloadVerifiedAsync(manifest.Updater, "updater", updaterPath);
            return new UpdateResult(
                $"This updater ({AppConstants.UpdaterVersion}) is too old: version {manifest.MinimumUpdaterVersion} or newer is required. "
                + $"Run the new updater {manifest.Updater.Version}, downloaded to:\n{updaterPath}",
                installedVersion,
                RepairedInterruptedTransaction: repaired);
        }

        // An installed version equal to or newer than the manifest version ends the run without
        // any download.
        if (!IsUpdateAvailable(installedVersion, manifest))
        {
            return new UpdateResult($"{AppConstants.AddonName} {installedVersion} is up to date.", installedVersion, RepairedInterruptedTransaction: repaired);
        }

        var downloadsRoot = Path.Combine(_dataRoot, "Downloads");
        // A new GUID folder for each run keeps two runs from sharing or deleting each other's
        // files.
        var runFolder = Path.Combine(downloadsRoot, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(runFolder);
            var archivePath = Path.Combine(runFolder, AppConstants.AddonName + ".zip");
            await DownloadVerifiedAsync(manifest.Archive!, "addon archive", archivePath);
            var unpackFolder = Path.Combine(runFolder, "Unpacked");
            Unpack(archivePath, unpackFolder);
            // The archive must hold a top folder named after the addon, because the .toc is looked
            // up only at Unpacked/<AddonName>/.
            var stagedAddonPath = Path.Combine(unpackFolder, AppConstants.AddonName);
            var stagedToc = TocVersionReader.Read(Path.Combine(stagedAddonPath, AppConstants.AddonTocName));
            // The comparison is an exact string match, so the .toc must spell the version exactly
            // as the manifest does.
            if (!string.Equals(stagedToc.Version, manifest.Version, StringComparison.Ordinal))
            {
                throw new UpdaterException($"The downloaded addon is version {stagedToc.Version}, but the manifest announced {manifest.Version}.");
            }
            if (!string.Equals(stagedToc.Interface, AppConstants.RequiredWowInterface, StringComparison.Ordinal))
            {
                throw new UpdaterException($"The downloaded addon is for game interface {stagedToc.Interface}, not {AppConstants.RequiredWowInterface}.");
            }

            // The backup is made only after every download check has passed, so a refused update
            // leaves no backup. It is null when no addon is installed, and the replacer then gets
            // a null backup path.
            var backup = new BackupManager(_dataRoot).CreateBackup(root, installedVersion);
            var replacement = new AtomicAddonReplacer().Replace(root, stagedAddonPath, manifest.Version!, backup?.AddonPath);
            return new UpdateResult($"{AppConstants.AddonName} {manifest.Version} is installed.", manifest.Version, backup, replacement.CleanupMessage, repaired);
        }
        finally
        {
            // Runs on success and on failure alike, so the Downloads folder keeps no archive or
            // unpacked files.
            FileTree.DeleteDirectoryWithin(runFolder, downloadsRoot);
        }
    }

    public UpdateResult Restore(string wowRoot, BackupInfo backup)
    {
        var (root, repaired) = PrepareGameFolder(wowRoot);
        // The live addon is backed up before the swap, so the restore can itself be undone from
        // the backup list.
        var freshBackup = new BackupManager(_dataRoot).CreateBackup(root, null);
        var replacement = new AtomicAddonReplacer().Replace(root, backup.AddonPath, backup.Version, freshBackup?.AddonPath);
        return new UpdateResult(
            $"{AppConstants.AddonName} {backup.Version} is restored.", backup.Version, freshBackup, replacement.CleanupMessage, repaired);
    }

    /// <summary>
    /// The steps before the addon folder may change: a valid game folder, no running game, an
    /// AddOns folder, and no interrupted swap left over.
    /// </summary>
    private static (string Root, bool Repaired) PrepareGameFolder(string wowRoot)
    {
        var root = WowPathValidator.Validate(wowRoot, requireExecutable: true);
        // Process names carry no extension, so the executable name is stripped before the lookup.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppConstants.WowExecutableName));
        var running = processes.Length > 0;
        // The count is taken before the Process handles are disposed, and each handle is disposed
        // whether or not the game is running.
        foreach (var process in processes) process.Dispose();
        if (running) throw new WowRunningException();
        Directory.CreateDirectory(WowPathValidator.GetAddOnsPath(root));
        // The flag is true when recovery put a leftover addon folder back, which the program
        // reports to the user.
        return (root, new AtomicAddonReplacer().RecoverInterruptedTransaction(root));
    }

    private static string? ReadInstalledVersion(string root)
    {
        var livePath = WowPathValidator.GetAddonPath(root);
        // A missing live folder means nothing is installed and gives null; a folder without a
        // readable .toc version makes TocVersionReader throw instead.
        return Directory.Exists(livePath) ? TocVersionReader.Read(Path.Combine(livePath, AppConstants.AddonTocName)).Version : null;
    }

    private static bool IsUpdateAvailable(string? installedVersion, UpdateManifest manifest)
    {
        var installed = SemanticVersion.TryParse(installedVersion);
        // An installed version that is missing or does not parse always counts as an update.
        // Otherwise it must be strictly older: installed 1.0.0 against 1.1.0 gives true, and 1.1.0
        // against 1.1.0 gives false.
        return installed is null || installed.CompareTo(SemanticVersion.Parse(manifest.Version)) < 0;
    }

    private static bool IsUpdaterTooOld(UpdateManifest manifest) =>
        SemanticVersion.Parse(AppConstants.UpdaterVersion).CompareTo(SemanticVersion.Parse(manifest.MinimumUpdaterVersion)) < 0;

    /// <summary>
    /// Streams the artifact to a file, refusing it as soon as more than its size arrives, then
    /// checks its size and SHA-256; a refused file is deleted.
    /// </summary>
    private async Task DownloadVerifiedAsync(DownloadArtifact artifact, string name, string destinationPath)
    {
        try
        {
            // The hash is fed during streaming, so the file is never read back to be checked.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size;
            // The stream is closed before the checks and before the catch block deletes the file,
            // because FileShare.None would otherwise block the delete.
            await using (var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Using the announced size as the cap refuses a longer body at the first chunk
                // that passes it; for example, with SizeBytes 10, a first read of more than 10
                // bytes throws.
                size = await DownloadAsync(new Uri(artifact.Url!), name, file, artifact.SizeBytes, hash);
            }
            // This catches a body shorter than announced, which the streaming cap cannot see.
            if (size != artifact.SizeBytes)
            {
                throw new UpdaterException($"The {name} has {size} bytes, not the {artifact.SizeBytes} the manifest announced.");
            }
            // ToHexString writes uppercase hex, so the case-insensitive comparison accepts the
            // manifest hash in either case.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException($"The {name} does not match the SHA-256 the manifest announced.");
            }
        }
        catch
        {
            // Deletes the partial or refused file after any failure; File.Delete does not throw
            // when the file was never created. The bare throw keeps the original exception.
            File.Delete(destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Copies the response body into destination, refusing it once more than maximumBytes arrive,
    /// and returns the number of bytes copied.
    /// </summary>
    private async Task<long> DownloadAsync(Uri uri, string name, Stream destination, long maximumBytes, IncrementalHash? hash)
    {
        try
        {
            // ResponseHeadersRead returns before the body arrives, so the size cap applies while
            // streaming rather than after the whole body is buffered.
            using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdaterException($"The {name} could not be downloaded from {uri}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            await using var body = await response.Content.ReadAsStreamAsync();
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                total += read;
                // The cap is tested before the chunk is hashed or written, so no byte past the
                // limit reaches the destination.
                if (total > maximumBytes) throw new UpdaterException($"The {name} is larger than {maximumBytes} bytes.");
                hash?.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read));
            }
            return total;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network errors, timeouts, which HttpClient reports as TaskCanceledException, and
            // write errors become a user message; UpdaterException thrown above passes through
            // unwrapped.
            throw new UpdaterException($"The {name} could not be downloaded from {uri}: {exception.GetBaseException().Message}", exception);
        }
    }

    /// <summary>
    /// Unpacks the archive within the limits, refusing any entry whose path leaves the folder.
    /// </summary>
    private static void Unpack(string archivePath, string unpackFolder)
    {
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            // The entry count is checked before anything is written.
            if (archive.Entries.Count > AppConstants.MaximumArchiveEntries)
            {
                throw new UpdaterException("The addon archive has too many entries.");
            }
            // The trailing separator stops a sibling such as UnpackedX from passing the prefix
            // test.
            var root = Path.GetFullPath(unpackFolder) + Path.DirectorySeparatorChar;
            long totalBytes = 0;
            foreach (var entry in archive.Entries)
            {
                // GetFullPath resolves ".." segments: with root R/Unpacked/, the entry
                // AccountLegacy/../../escaped.txt becomes R/escaped.txt, which fails the prefix
                // test.
                var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!destination.StartsWith(root, StringComparison.Ordinal))
                {
                    throw new UpdaterException("The addon archive has an entry outside its folder: " + entry.FullName);
                }
                // entry.Length is the uncompressed size recorded for the entry, checked before
                // extraction.
                if (entry.Length > AppConstants.MaximumSingleFileBytes)
                {
                    throw new UpdaterException("The addon archive has a file over the size limit: " + entry.FullName);
                }
                // The running total across all entries stops the unpacking once the sum passes the
                // limit, even when each file is under its own limit.
                totalBytes += entry.Length;
                if (totalBytes > AppConstants.MaximumExtractedBytes)
                {
                    throw new UpdaterException("The addon archive unpacks to more than the size limit.");
                }
                // Zip entries ending in '/' are folders and have no content to extract.
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With overwrite false, a duplicate entry name raises IOException, which is
                // reported below as an archive that cannot be unpacked.
                entry.ExtractToFile(destination, overwrite: false);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            // A corrupt archive raises InvalidDataException, and it is reported the same way as
            // file errors.
            throw new UpdaterException("The addon archive could not be unpacked: " + exception.Message, exception);
        }
    }
}
