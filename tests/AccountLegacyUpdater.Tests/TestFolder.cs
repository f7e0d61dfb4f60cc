using SyleTia.AccountLegacyUpdater;
using SyleTia.AccountLegacyUpdater.Services;

namespace AccountLegacyUpdater.Tests;

/// <summary>
/// A temporary folder of a test's own, holding a game folder with an empty Wow.exe and a data root.
/// </summary>
public sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Directory.CreateDirectory(WowRoot);
        File.WriteAllBytes(Path.Combine(WowRoot, AppConstants.WowExecutableName), []);
        Directory.CreateDirectory(AddOnsPath);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "alu-tests-" + Guid.NewGuid().ToString("N"));
    public string WowRoot => Path.Combine(Root, "Game");
    public string DataRoot => Path.Combine(Root, "Data");
    public string AddOnsPath => WowPathValidator.GetAddOnsPath(WowRoot);
    public string LivePath => WowPathValidator.GetAddonPath(WowRoot);

    public string LiveVersion => TocVersionReader.Read(Path.Combine(LivePath, AppConstants.AddonTocName)).Version;

    /// <summary>
    /// Writes an addon folder with its toc and one file, and returns its path.
    /// </summary>
    public static string WriteAddon(string addonPath, string version, string wowInterface = AppConstants.RequiredWowInterface)
    {
        Directory.CreateDirectory(addonPath);
        File.WriteAllText(Path.Combine(addonPath, AppConstants.AddonTocName), TocText(version, wowInterface));
        File.WriteAllText(Path.Combine(addonPath, AppConstants.AddonName + ".lua"), $"-- {version}\n");
        return addonPath;
    }

    public static string TocText(string version, string wowInterface = AppConstants.RequiredWowInterface) =>
        $"## Interface: {wowInterface}\n## Title: {AppConstants.AddonName}\n## Version: {version}\n\n{AppConstants.AddonName}.lua\n";

    public string WriteStaged(string version) => WriteAddon(Path.Combine(Root, "Staged-" + version, AppConstants.AddonName), version);

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
