/*
 * Walks directory trees breadth-first with a queue to copy or check them, and refuses any symbolic
 * link, junction or other reparse point. It deletes a directory only if its full path lies
 * strictly inside a given parent folder.
 */
namespace SyleTia.AccountLegacyUpdater.Services;

internal static class FileTree
{
    public static void CopyDirectory(string sourcePath, string destinationPath)
    {
        var source = new DirectoryInfo(Path.GetFullPath(sourcePath));
        if (!source.Exists) throw new UpdaterException("Source folder does not exist: " + source.FullName);
        RejectReparsePoint(source);
        // The destination must be new; together with overwrite: false below, this means an
        // existing file is never replaced.
        if (Directory.Exists(destinationPath) || File.Exists(destinationPath))
        {
            throw new UpdaterException("A temporary destination already exists: " + destinationPath);
        }
        Directory.CreateDirectory(destinationPath);

        var pending = new Queue<(DirectoryInfo Source, string Destination)>();
        pending.Enqueue((source, destinationPath));
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            RejectReparsePoint(current.Source);
            // Subfolders are created and queued before this level's files are copied. Each entry
            // is checked before use, so an error stops the copy midway and leaves a partial
            // destination for the caller to remove.
            foreach (var directory in current.Source.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
            {
                RejectReparsePoint(directory);
                var directoryDestination = Path.Combine(current.Destination, directory.Name);
                Directory.CreateDirectory(directoryDestination);
                pending.Enqueue((directory, directoryDestination));
            }
            foreach (var file in current.Source.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                RejectReparsePoint(file);
                file.CopyTo(Path.Combine(current.Destination, file.Name), overwrite: false);
            }
        }
    }

    public static void EnsureNoReparsePoints(string rootPath)
    {
        var root = new DirectoryInfo(Path.GetFullPath(rootPath));
        RejectReparsePoint(root);
        var pending = new Queue<DirectoryInfo>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var directory = pending.Dequeue();
            RejectReparsePoint(directory);
            foreach (var item in directory.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly))
            {
                RejectReparsePoint(item);
                if (item is DirectoryInfo childDirectory) pending.Enqueue(childDirectory);
            }
        }
    }

    public static void DeleteDirectoryWithin(string path, string allowedParent)
    {
        var fullPath = Path.GetFullPath(path);
        // Adding one separator makes the prefix check match whole folder names: with parent
        // ...\AddOns, ...\AddOnsX fails and ...\AddOns\X passes. The length test refuses the
        // parent itself.
        var parent = Path.GetFullPath(allowedParent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= parent.Length)
        {
            throw new InvalidOperationException("Refusing to delete a directory outside the controlled temporary root.");
        }
        if (Directory.Exists(fullPath)) Directory.Delete(fullPath, recursive: true);
    }

    private static void RejectReparsePoint(FileSystemInfo info)
    {
        // Refresh rereads the attributes from disk instead of using values cached during
        // enumeration.
        info.Refresh();
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new UpdaterException("Linked or reparse-point content is not allowed: " + info.FullName);
        }
    }
}
