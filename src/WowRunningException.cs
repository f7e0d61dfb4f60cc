/*
 * An UpdaterException with a fixed message asking the user to close the game.
 */
namespace SyleTia.AccountLegacyUpdater;

public sealed class WowRunningException : UpdaterException
{
    public WowRunningException()
        : base("World of Warcraft is running. Close Wow.exe completely, then try again.")
    {
    }
}
