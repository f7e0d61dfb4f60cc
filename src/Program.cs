namespace SyleTia.AccountLegacyUpdater;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.Error.WriteLine($"{AppConstants.ProductName} {AppConstants.UpdaterVersion}");
        return 2;
    }
}
