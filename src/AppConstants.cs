/*
 * Fixed names, the update manifest address, version strings and byte and entry limits used across
 * the updater, plus the default per-user data folder under local application data.
 */
namespace SyleTia.AccountLegacyUpdater;

public static class AppConstants
{
    public const string AddonName = "AccountLegacy";
    public const string AddonTocName = "AccountLegacy.toc";
    public const string WowExecutableName = "Wow.exe";
    public const string ManifestUrl = "https://addon.example/latest.json";
    public const string ProductName = "Account Legacy Updater";
    public const string UpdaterVersion = "1.0.0";
    public const string RequiredWowInterface = "30300";
    public const int ManifestSchemaVersion = 1;
    public const int MaximumArchiveEntries = 5_000;
    /// <summary>
    /// Sizes are in bytes: 1L * 1024 * 1024 is 1 MiB, and the 512L and 128L products are 512 MiB
    /// and 128 MiB.
    /// </summary>
    public const long MaximumManifestBytes = 1L * 1024 * 1024;
    public const long MaximumArchiveBytes = 512L * 1024 * 1024;
    public const long MaximumExtractedBytes = 512L * 1024 * 1024;
    public const long MaximumSingleFileBytes = 128L * 1024 * 1024;

    public static string DefaultDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyleTia",
        "AccountLegacyUpdater");
}
