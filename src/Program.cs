/*
 * Runs one command-line job at a time: it checks the command and its argument count, reads the
 * saved game folder from ConfigStore, then hands the job to AddonUpdater or BackupManager and
 * prints the result. Every job except set-path needs a saved folder first. The manifest address
 * comes from the environment variable when it is set, otherwise from the built-in default. Exit
 * code 0 means success, 1 means a failure the user is shown, and 2 means the usage text was
 * printed.
 */
using System.Globalization;
using SyleTia.AccountLegacyUpdater.Services;

namespace SyleTia.AccountLegacyUpdater;

public static class Program
{
    /// <summary>
    /// The setting that points the program at another update host, such as the stand-in on this machine.
    /// </summary>
    public const string ManifestUrlVariable = "ACCOUNT_LEGACY_MANIFEST_URL";

    private static readonly string Usage = $"""
        {AppConstants.ProductName} {AppConstants.UpdaterVersion}

        Usage:
          set-path <game folder>   Save the folder that holds {AppConstants.WowExecutableName}.
          status                   Show the installed and available {AppConstants.AddonName} versions.
          update                   Download, verify and install the available version.
          backups                  List the backups, newest first.
          restore <number>         Put the backup with that number from the list back in place.
        """;

    public static async Task<int> Main(string[] args)
    {
        // Only UpdaterException is turned into a message and exit code 1.
        try
        {
            return await RunAsync(args);
        }
        catch (UpdaterException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        var command = args.Length > 0 ? args[0] : null;
        // Only set-path and restore take one extra argument, so they need two entries in args, for
        // example "restore 3"; every other command must stand alone.
        var expectedArguments = command is "set-path" or "restore" ? 2 : 1;
        if (command is not ("set-path" or "status" or "update" or "backups" or "restore") || args.Length != expectedArguments)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var store = new ConfigStore();
        if (command == "set-path")
        {
            store.Save(args[1]);
            // The printed folder is the one read back through Load after saving, not the raw
            // argument.
            Console.WriteLine("Saved game folder: " + store.Load()?.WowPath);
            return 0;
        }

        var wowRoot = store.Load()?.WowPath;
        // A null result from Load means no configuration is saved, and every command past this
        // point needs a game folder.
        if (wowRoot is null)
        {
            Console.Error.WriteLine("No game folder is saved yet. Run set-path <game folder> first.");
            return 1;
        }
        var backups = new BackupManager(store.DataRoot);
        // The client is disposed when RunAsync returns, which happens only after the awaited jobs
        // that use it have finished.
        using var httpClient = new HttpClient();
        var updater = new AddonUpdater(
            store.DataRoot,
            httpClient,
            Environment.GetEnvironmentVariable(ManifestUrlVariable) ?? AppConstants.ManifestUrl);

        switch (command)
        {
            case "status":
                // The status job reads the installed version and the manifest but does not change
                // the game folder.
                var status = await updater.CheckAsync(wowRoot);
                var manifest = status.Manifest;
                Console.WriteLine($"Game folder: {wowRoot}");
                Console.WriteLine($"Installed version: {status.InstalledVersion ?? "none installed"}");
                Console.WriteLine($"Available version: {manifest.Version}, released {manifest.ReleasedAt}");
                Console.WriteLine($"Release page: {manifest.ReleasePageUrl}");
                Console.WriteLine($"Patch notes: {manifest.PatchNotesUrl}");
                Console.WriteLine(status.UpdateAvailable ? "An update is available: run update." : "The addon is up to date.");
                // A required updater update is reported in place of the optional notice, because
                // only one of the two branches prints.
                if (status.UpdaterUpdateRequired)
                {
                    Console.WriteLine($"This updater is too old: version {manifest.MinimumUpdaterVersion} or newer is required. Run update to download updater {manifest.Updater?.Version}.");
                }
                else if (status.NewerUpdaterAvailable)
                {
                    Console.WriteLine($"A newer updater is available: {manifest.Updater?.Version}.");
                }
                return 0;
            case "update":
                Print(await updater.UpdateAsync(wowRoot));
                return 0;
            case "backups":
                var list = backups.GetBackups();
                if (list.Count == 0) Console.WriteLine("There are no backups yet.");
                for (var index = 0; index < list.Count; index++)
                {
                    // Numbers start at 1 for the user, so the first entry printed is list[0].
                    Console.WriteLine($"{index + 1}. {list[index].Version}  {list[index].CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {list[index].DirectoryPath}");
                }
                return 0;
            default:
                // The list is read again here, so a number matches the printed list only while no
                // backup has been added or removed since then.
                var all = backups.GetBackups();
                // NumberStyles.None refuses signs, spaces and separators, so "+1" or " 2" count as
                // no backup; "restore 1" picks all[0], the first entry in the list.
                if (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 1 || number > all.Count)
                {
                    Console.Error.WriteLine($"There is no backup number {args[1]}. Run backups to see the list.");
                    return 1;
                }
                Print(updater.Restore(wowRoot, all[number - 1]));
                return 0;
        }
    }

    private static void Print(UpdateResult result)
    {
        if (result.RepairedInterruptedTransaction) Console.WriteLine("An interrupted update was found and the previous addon was put back.");
        Console.WriteLine(result.Summary);
        // Backup is set only when an addon was there to replace, so a first install prints no
        // backup line.
        if (result.Backup is not null) Console.WriteLine($"The replaced addon ({result.Backup.Version}) was backed up to:\n{result.Backup.DirectoryPath}");
        if (result.CleanupMessage is not null) Console.WriteLine(result.CleanupMessage);
    }
}
