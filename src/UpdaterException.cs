namespace SyleTia.AccountLegacyUpdater;

/// <summary>
/// An expected failure whose message is shown to the user as it is.
/// </summary>
public class UpdaterException : Exception
{
    public UpdaterException(string message)
        : base(message)
    {
    }

    public UpdaterException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
