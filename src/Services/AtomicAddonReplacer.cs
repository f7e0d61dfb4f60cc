/*
 * Installs a staged addon folder over the live one using directory moves within the AddOns folder,
 * and undoes the change if any step fails. Replace copies the source to a hidden .new folder,
 * moves the live addon to .old, moves .new to the live name, checks the installed TOC version and
 * deletes .old. On failure, RollBack restores .old or copies in the external backup. The optional
 * checkpoint callback runs inside the try block after each stage, so an exception it throws is
 * rolled back like any other failure.
 */
using System.Text.RegularExpressions;

namespace SyleTia.AccountLegacyUpdater.Services;

public sealed class AtomicAddonReplacer(Action<ReplacementCheckpoint>? checkpoint = null)
{
    /// <summary>
    /// Matches only names this class creates: the prefix, 32 hex digits from Guid format N and one
    /// of five suffixes. Recovery therefore never touches other folders in AddOns.
    /// </summary>
    private static readonly Regex TransactionDirectoryPattern = new(
        "^\\.AccountLegacyUpdater\\.[0-9a-f]{32}\\.(new|old|failed|restore|displaced)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ReplacementResult Replace(
        string wowRoot,
        string sourceAddonPath,
        string expectedVersion,
        string? externalBackupAddonPath)
    {
        var validatedWowRoot = WowPathValidator.Validate(wowRoot, requireExecutable: true);
        var addonsRoot = WowPathValidator.GetAddOnsPath(validatedWowRoot);
        var livePath = WowPathValidator.GetAddonPath(validatedWowRoot);
        var operationId = Guid.NewGuid().ToString("N");
        var newPath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{operationId}.new");
        var oldPath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{operationId}.old");
        var failedPath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{operationId}.failed");

        FileTree.EnsureNoReparsePoints(sourceAddonPath);
        var sourceToc = TocVersionReader.Read(Path.Combine(sourceAddonPath, AppConstants.AddonTocName));
        // The staged TOC must still carry exactly the expected version, compared ordinally, before
        // anything in AddOns changes.
        if (!string.Equals(sourceToc.Version, expectedVersion, StringComparison.Ordinal))
        {
            throw new UpdaterException("The staged addon version changed before installation.");
        }

        // These flags record which moves completed, and RollBack uses them to decide what to undo.
        var existingMoved = false;
        var newMoved = false;
        try
        {
            // Staging the copy as a sibling in addonsRoot means the later steps only need
            // Directory.Move calls, not a copy over the live folder.
            FileTree.CopyDirectory(sourceAddonPath, newPath);
            checkpoint?.Invoke(ReplacementCheckpoint.Staged);

            // With no live addon this is a first install, and existingMoved stays false.
            if (Directory.Exists(livePath))
            {
                Directory.Move(livePath, oldPath);
                existingMoved = true;
            }
            checkpoint?.Invoke(ReplacementCheckpoint.ExistingAddonMoved);

            Directory.Move(newPath, livePath);
            newMoved = true;
            checkpoint?.Invoke(ReplacementCheckpoint.NewAddonMoved);

            // Verification reads the addon at its live location after the move, so it checks the
            // folder as it was installed.
            FileTree.EnsureNoReparsePoints(livePath);
            var installedToc = TocVersionReader.Read(Path.Combine(livePath, AppConstants.AddonTocName));
            if (!string.Equals(installedToc.Version, expectedVersion, StringComparison.Ordinal))
            {
                throw new UpdaterException("Post-install verification reported the wrong addon version.");
            }
            checkpoint?.Invoke(ReplacementCheckpoint.Verified);

            // A failure to delete .old is reported in the result message, not as a failed install.
            // A leftover .old next to a live addon is deleted by a later recovery pass.
            string? cleanupMessage = null;
            if (Directory.Exists(oldPath))
            {
                try { FileTree.DeleteDirectoryWithin(oldPath, addonsRoot); }
                catch
                {
                    cleanupMessage = "The update succeeded, but a hidden transaction folder could not be removed. It is safe to remove after closing programs that hold addon files open.";
                }
            }
            return new ReplacementResult(cleanupMessage);
        }
        catch (Exception exception)
        {
            try
            {
                RollBack(livePath, oldPath, failedPath, addonsRoot, externalBackupAddonPath, existingMoved, newMoved);
            }
            catch (Exception rollbackException)
            {
                // The install error and the rollback error are kept together in an
                // AggregateException.
                throw new UpdaterException(
                    "Installation failed and automatic restoration also failed. Your external backup remains at:\n"
                    + (externalBackupAddonPath ?? "No previous addon was installed."),
                    new AggregateException(exception, rollbackException));
            }
            throw new UpdaterException(
                existingMoved
                    ? "Installation failed. The previous addon was restored automatically."
                    : "Installation failed before an existing addon was changed.",
                exception);
        }
        finally
        {
            // Runs on both success and failure. .new remains only if the install stopped before it
            // was moved, and .failed holds a rejected install that RollBack moved aside.
            TryDelete(newPath, addonsRoot);
            TryDelete(failedPath, addonsRoot);
        }
    }

    /// <summary>
    /// Rolls back to the previous addon after a process kill/power loss that happened inside the two
    /// directory moves above. Returns true when an interrupted transaction was repaired.
    /// </summary>
    public bool RecoverInterruptedTransaction(string wowRoot)
    {
        // Recovery pairs with the Replace sequence: a leftover .old folder with no live addon means
        // a run stopped between its two moves. Beside a live addon it is only what a run that got
        // past them, such as a verified install whose cleanup failed, left behind.
        var validatedWowRoot = WowPathValidator.Validate(wowRoot, requireExecutable: true);
        var addonsRoot = WowPathValidator.GetAddOnsPath(validatedWowRoot);
        var livePath = WowPathValidator.GetAddonPath(validatedWowRoot);
        var transactions = Directory
            .EnumerateDirectories(addonsRoot, ".AccountLegacyUpdater.*", SearchOption.TopDirectoryOnly)
            .Where(path => TransactionDirectoryPattern.IsMatch(Path.GetFileName(path)))
            .ToArray();
        foreach (var transaction in transactions)
        {
            FileTree.EnsureNoReparsePoints(transaction);
        }
        // An .old folder counts as interrupted only while the live addon is missing. Otherwise
        // this keeps none, and the branch below treats every match as a leftover.
        var oldDirectories = transactions
            .Where(path => path.EndsWith(".old", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(livePath))
            .ToArray();
        if (oldDirectories.Length > 1)
        {
            throw new UpdaterException("Multiple interrupted updater transactions were found. Use Restore Backup instead of guessing which folder is current.");
        }
        if (oldDirectories.Length == 0)
        {
            if (Directory.Exists(livePath))
            {
                // Leftovers are deleted only when a live addon exists; without one they are left
                // in place.
                foreach (var transaction in transactions) TryDelete(transaction, addonsRoot);
            }
            return false;
        }

        var oldPath = oldDirectories[0];
        var displacedPath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{Guid.NewGuid():N}.displaced");
        var newLiveMoved = false;
        try
        {
            if (Directory.Exists(livePath))
            {
                Directory.Move(livePath, displacedPath);
                newLiveMoved = true;
            }
            Directory.Move(oldPath, livePath);
        }
        catch
        {
            // If moving .old failed after the live folder was moved aside, the moved folder is put
            // back before the error propagates.
            if (newLiveMoved && !Directory.Exists(livePath) && Directory.Exists(displacedPath))
            {
                Directory.Move(displacedPath, livePath);
            }
            throw;
        }
        TryDelete(displacedPath, addonsRoot);
        // The restored .old path no longer exists, so Where(Directory.Exists) skips it and only
        // the other leftovers are deleted.
        foreach (var transaction in transactions.Where(Directory.Exists)) TryDelete(transaction, addonsRoot);
        return true;
    }

    private static void RollBack(
        string livePath,
        string oldPath,
        string failedPath,
        string addonsRoot,
        string? externalBackupAddonPath,
        bool existingMoved,
        bool newMoved)
    {
        // The rejected install is moved aside first to free the live name for the restore.
        if (newMoved && Directory.Exists(livePath))
        {
            Directory.Move(livePath, failedPath);
        }
        // The .old folder is preferred. The external backup is used only when the previous addon
        // was not moved or its .old folder is gone.
        if (existingMoved && Directory.Exists(oldPath))
        {
            Directory.Move(oldPath, livePath);
            return;
        }
        if (!string.IsNullOrWhiteSpace(externalBackupAddonPath) && Directory.Exists(externalBackupAddonPath))
        {
            var restorePath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{Guid.NewGuid():N}.restore");
            try
            {
                // The backup is copied into a .restore folder next to the live path, so the last
                // step is one move. Any live folder in the way is moved aside and deleted first.
                FileTree.CopyDirectory(externalBackupAddonPath, restorePath);
                if (Directory.Exists(livePath))
                {
                    var displacedPath = Path.Combine(addonsRoot, $".AccountLegacyUpdater.{Guid.NewGuid():N}.displaced");
                    Directory.Move(livePath, displacedPath);
                    TryDelete(displacedPath, addonsRoot);
                }
                Directory.Move(restorePath, livePath);
            }
            finally
            {
                // After a successful move .restore no longer exists and this does nothing; after a
                // failure it removes the partial copy.
                TryDelete(restorePath, addonsRoot);
            }
        }
    }

    private static void TryDelete(string path, string allowedParent)
    {
        try
        {
            if (Directory.Exists(path)) FileTree.DeleteDirectoryWithin(path, allowedParent);
        }
        catch
        {
            // Cleanup never changes the result of a completed or rolled-back install.
        }
    }
}
