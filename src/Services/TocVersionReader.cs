namespace SyleTia.AccountLegacyUpdater.Services;

/// <summary>
/// The values of an addon's .toc file that the updater checks.
/// </summary>
public sealed record TocInfo(string Version, string? Interface);

/// <summary>
/// Reads the "## Version:" and "## Interface:" lines of an addon's .toc file, as written.
/// </summary>
public static class TocVersionReader
{
    public static TocInfo Read(string tocPath)
    {
        if (!File.Exists(tocPath)) throw new UpdaterException("The addon's .toc file is missing:\n" + tocPath);
        string? version = null;
        string? wowInterface = null;
        foreach (var line in File.ReadLines(tocPath))
        {
            if (!line.StartsWith("##", StringComparison.Ordinal)) continue;
            var separator = line.IndexOf(':');
            if (separator < 0) continue;
            var key = line[2..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Equals("Version", StringComparison.OrdinalIgnoreCase)) version ??= value;
            else if (key.Equals("Interface", StringComparison.OrdinalIgnoreCase)) wowInterface ??= value;
        }
        if (string.IsNullOrEmpty(version)) throw new UpdaterException("The addon's .toc file has no version:\n" + tocPath);
        return new TocInfo(version, wowInterface);
    }
}
