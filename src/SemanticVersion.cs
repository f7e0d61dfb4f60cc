/*
 * Parses major.minor.patch version strings with optional pre-release and build suffixes and orders
 * them, with a pre-release ranking below its release. Parse throws UpdaterException naming the
 * field being checked, and TryParse turns any failure into null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyleTia.AccountLegacyUpdater;

public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    /// <summary>
    /// Groups 1 to 3 are the numeric core and refuse leading zeros, and group 4 is the
    /// dot-separated pre-release; the part after '+' is matched but not captured, so build metadata
    /// is accepted and then dropped.
    /// </summary>
    private static readonly Regex Pattern = new(
        "^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)(?:-([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?(?:\\+[0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private SemanticVersion(int major, int minor, int patch, string? prerelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? Prerelease { get; }

    public static SemanticVersion Parse(string? value, string fieldName = "version")
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100)
        {
            throw new UpdaterException($"The {fieldName} is missing or too long.");
        }

        var match = Pattern.Match(value);
        // A core number can pass the regex and still exceed int range, such as 99999999999;
        // TryParse then fails and the same invalid-version error is thrown.
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
        {
            throw new UpdaterException($"The {fieldName} is not a valid semantic version: {value}");
        }

        var prerelease = match.Groups[4].Success ? match.Groups[4].Value : null;
        return new SemanticVersion(major, minor, patch, prerelease);
    }

    public static SemanticVersion? TryParse(string? value)
    {
        // Null returns here; empty, blank or malformed text goes to Parse, and its exception
        // becomes null.
        if (value is null) return null;
        try { return Parse(value); } catch (UpdaterException) { return null; }
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        var comparison = Major.CompareTo(other.Major);
        if (comparison != 0) return comparison;
        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0) return comparison;
        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0) return comparison;
        // When the cores are equal, the pre-release decides: none on either side means equal, and
        // a release outranks any pre-release, so 1.2.0 is above 1.2.0-rc.1.
        if (Prerelease is null && other.Prerelease is null) return 0;
        if (Prerelease is null) return 1;
        if (other.Prerelease is null) return -1;

        var left = Prerelease.Split('.');
        var right = other.Prerelease.Split('.');
        for (var index = 0; index < Math.Max(left.Length, right.Length); index++)
        {
            // If every shared identifier matches, the shorter list is lower: alpha is below
            // alpha.1.
            if (index >= left.Length) return -1;
            if (index >= right.Length) return 1;
            bool leftNumber = int.TryParse(left[index], NumberStyles.None, CultureInfo.InvariantCulture, out var leftValue);
            bool rightNumber = int.TryParse(right[index], NumberStyles.None, CultureInfo.InvariantCulture, out var rightValue);
            // Two numeric identifiers compare by value, so 2 is below 10; a numeric one is below
            // an alphanumeric one; two alphanumeric ones compare ordinally. An identifier too
            // large for int counts as alphanumeric.
            comparison = leftNumber && rightNumber
                ? leftValue.CompareTo(rightValue)
                : leftNumber ? -1
                : rightNumber ? 1
                : string.Compare(left[index], right[index], StringComparison.Ordinal);
            if (comparison != 0) return comparison;
        }

        return 0;
    }

    /// <summary>
    /// Build metadata is not kept, so 1.0.0+build.5 prints as 1.0.0.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}{(Prerelease is null ? string.Empty : "-" + Prerelease)}";
}
