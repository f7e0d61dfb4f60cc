/*
 * Turns a user-given game folder into a trimmed, absolute path that exists and, when asked, holds
 * the game executable, and builds the AddOns and addon paths from it.
 */
namespace SyleTia.AccountLegacyUpdater.Services;

/// <summary>
/// Checks the game folder and names the addon folders inside it.
/// </summary>
public static class WowPathValidator
{
    public static string Validate(string? path, bool requireExecutable)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new UpdaterException("No game folder was given.");
        // Spaces and a trailing separator are removed, and a relative path is resolved against the
        // current directory, so " C:\Games\WoW\ " becomes "C:\Games\WoW".
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (!Directory.Exists(fullPath)) throw new UpdaterException("The game folder does not exist:\n" + fullPath);
        if (requireExecutable && !File.Exists(Path.Combine(fullPath, AppConstants.WowExecutableName)))
        {
            throw new UpdaterException($"The folder does not hold {AppConstants.WowExecutableName}:\n{fullPath}");
        }
        return fullPath;
    }

    public static string GetAddOnsPath(string wowRoot) => Path.Combine(wowRoot, "Interface", "AddOns");

    public static string GetAddonPath(string wowRoot) => Path.Combine(GetAddOnsPath(wowRoot), AppConstants.AddonName);
}
