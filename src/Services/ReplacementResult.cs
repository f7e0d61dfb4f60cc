namespace SyleTia.AccountLegacyUpdater.Services;

/// <summary>
/// The outcome of a verified install; CleanupMessage is set when a leftover folder could not be removed.
/// </summary>
public sealed record ReplacementResult(string? CleanupMessage);
