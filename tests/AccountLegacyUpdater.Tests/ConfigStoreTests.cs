using SyleTia.AccountLegacyUpdater;
using SyleTia.AccountLegacyUpdater.Services;

namespace AccountLegacyUpdater.Tests;

public sealed class ConfigStoreTests
{
    [Fact]
    public void Save_then_Load_gives_the_normalized_game_folder()
    {
        using var folder = new TestFolder();
        var store = new ConfigStore(folder.DataRoot);

        store.Save(Path.Combine(folder.WowRoot, "Interface", "..") + Path.DirectorySeparatorChar);

        Assert.Equal(folder.WowRoot, store.Load()?.WowPath);
    }

    [Fact]
    public void Save_refuses_a_folder_without_the_game_executable()
    {
        using var folder = new TestFolder();
        var store = new ConfigStore(folder.DataRoot);

        Assert.Throws<UpdaterException>(() => store.Save(folder.AddOnsPath));
        Assert.Null(store.Load());
    }
}
