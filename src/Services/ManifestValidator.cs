/*
 * Checks a deserialized update manifest field by field and throws UpdaterException at the first
 * problem; it returns nothing on success and leaves the manifest unchanged. ValidateHttpsUrl is
 * also public and returns the parsed Uri.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SyleTia.AccountLegacyUpdater.Models;

namespace SyleTia.AccountLegacyUpdater.Services;

public static class ManifestValidator
{
    private static readonly Regex Sha256Pattern = new("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static void Validate(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != AppConstants.ManifestSchemaVersion)
            throw new UpdaterException($"The update manifest schema {manifest.SchemaVersion} is not supported.");
        if (!string.Equals(manifest.Addon, AppConstants.AddonName, StringComparison.Ordinal))
            throw new UpdaterException("The update manifest is for a different addon.");
        // The versions are parsed only to prove they are well formed; the results are discarded.
        SemanticVersion.Parse(manifest.Version, "available addon version");
        SemanticVersion.Parse(manifest.MinimumUpdaterVersion, "minimum updater version");
        ValidateArtifact(manifest.Archive, "addon archive", AppConstants.MaximumArchiveBytes);
        // AssumeUniversal reads a timestamp without an offset as UTC; any date-time that parses is
        // accepted.
        if (!DateTimeOffset.TryParse(manifest.ReleasedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _))
            throw new UpdaterException("The update manifest has an invalid released_at timestamp.");
        ValidateHttpsUrl(manifest.ReleasePageUrl, "release page URL");
        ValidateHttpsUrl(manifest.PatchNotesUrl, "patch notes URL");
        if (manifest.Updater is null) throw new UpdaterException("The update manifest is missing updater download information.");
        SemanticVersion.Parse(manifest.Updater.Version, "updater version");
        // The updater executable uses the same size limit as the archive.
        ValidateArtifact(manifest.Updater, "updater executable", AppConstants.MaximumArchiveBytes);
    }

    public static Uri ValidateHttpsUrl(string? value, string fieldName)
    {
        // Rejects relative or non-HTTPS addresses, an empty host and embedded user credentials.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || (!uri.IsDefaultPort && uri.Port <= 0))
        {
            throw new UpdaterException($"The {fieldName} must be a valid HTTPS URL.");
        }
        return uri;
    }

    private static void ValidateArtifact(DownloadArtifact? artifact, string name, long maximumBytes)
    {
        if (artifact is null) throw new UpdaterException($"The update manifest is missing the {name}.");
        ValidateHttpsUrl(artifact.Url, name + " URL");
        // Exactly 64 hex digits in either case; only the format of the hash is checked here.
        if (!Sha256Pattern.IsMatch(artifact.Sha256))
            throw new UpdaterException($"The {name} SHA-256 value is invalid.");
        // The size must be between 1 and maximumBytes inclusive, so 0 and negative values fail.
        if (artifact.SizeBytes <= 0 || artifact.SizeBytes > maximumBytes)
            throw new UpdaterException($"The {name} size is invalid or exceeds the safety limit.");
    }
}
