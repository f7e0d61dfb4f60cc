namespace SyleTia.AccountLegacyUpdater.Services;

/// <summary>
/// The stages of AtomicAddonReplacer.Replace, reported in this order.
/// </summary>
public enum ReplacementCheckpoint
{
    Staged,
    ExistingAddonMoved,
    NewAddonMoved,
    Verified
}
