/*
 * Tests AtomicAddonReplacer on a temporary folder: installing into an empty AddOns folder and over
 * an existing addon, rolling back when a checkpoint hook throws, refusing a staged addon whose
 * version differs, and recovering a leftover .old folder only when the live path is empty.
 */
using SyleTia.AccountLegacyUpdater;
using SyleTia.AccountLegacyUpdater.Services;

namespace AccountLegacyUpdater.Tests;

public sealed class AtomicAddonReplacerTests
{
    [Fact]
    public void Replace_installs_into_empty_AddOns_and_over_an_existing_addon()
    {
        using var folder = new TestFolder();
        var replacer = new AtomicAddonReplacer();

        // A null backup path is passed, so the swap must work without any backup.
        replacer.Replace(folder.WowRoot, folder.WriteStaged("1.0.0"), "1.0.0", null);
        Assert.Equal("1.0.0", folder.LiveVersion);

        var result = replacer.Replace(folder.WowRoot, folder.WriteStaged("1.1.0"), "1.1.0", null);
        Assert.Equal("1.1.0", folder.LiveVersion);
        Assert.Null(result.CleanupMessage);
        Assert.Equal([folder.LivePath], Directory.GetDirectories(folder.AddOnsPath));
    }

    [Theory]
    [InlineData(ReplacementCheckpoint.ExistingAddonMoved)]
    [InlineData(ReplacementCheckpoint.NewAddonMoved)]
    public void A_failure_inside_the_swap_leaves_the_previous_addon_in_place(ReplacementCheckpoint failingCheckpoint)
    {
        using var folder = new TestFolder();
        TestFolder.WriteAddon(folder.LivePath, "1.0.0");
        // The hook is called at each checkpoint, and throwing from it simulates a failure at that
        // stage of the swap.
        var replacer = new AtomicAddonReplacer(stage =>
        {
            if (stage == failingCheckpoint) throw new IOException("simulated failure");
        });

        var exception = Assert.Throws<UpdaterException>(() => replacer.Replace(folder.WowRoot, folder.WriteStaged("1.1.0"), "1.1.0", null));

        // The message must say the previous addon was restored, and the live folder must still be
        // 1.0.0.
        Assert.Contains("restored", exception.Message);
        Assert.Equal("1.0.0", folder.LiveVersion);
        Assert.Equal([folder.LivePath], Directory.GetDirectories(folder.AddOnsPath));
    }

    [Fact]
    public void Replace_refuses_a_staged_addon_of_another_version()
    {
        using var folder = new TestFolder();
        TestFolder.WriteAddon(folder.LivePath, "1.0.0");

        // The staged addon is 1.1.0 but 1.2.0 is expected, so the replacer must refuse before
        // touching the live addon.
        Assert.Throws<UpdaterException>(() => new AtomicAddonReplacer().Replace(folder.WowRoot, folder.WriteStaged("1.1.0"), "1.2.0", null));
        Assert.Equal("1.0.0", folder.LiveVersion);
    }

    [Fact]
    public void RecoverInterruptedTransaction_puts_a_leftover_old_folder_back_only_when_the_live_path_is_empty()
    {
        using var folder = new TestFolder();
        // The leftover folder uses the hidden .AccountLegacyUpdater.<guid>.old name that recovery
        // looks for.
        var oldPath = Path.Combine(folder.AddOnsPath, $".AccountLegacyUpdater.{Guid.NewGuid():N}.old");
        var replacer = new AtomicAddonReplacer();
        // A verified install whose cleanup failed leaves .old beside the new live addon.
        TestFolder.WriteAddon(oldPath, "1.0.0");
        TestFolder.WriteAddon(folder.LivePath, "1.1.0");

        // With a live addon present, recovery must leave the live addon alone and return false;
        // the .old folder is gone afterwards.
        Assert.False(replacer.RecoverInterruptedTransaction(folder.WowRoot));
        Assert.Equal("1.1.0", folder.LiveVersion);
        Assert.Equal([folder.LivePath], Directory.GetDirectories(folder.AddOnsPath));

        // A run stopped between its two moves leaves .old and no live addon.
        Directory.Move(folder.LivePath, oldPath);
        // With no live addon, the .old folder is moved back, and a second call has nothing left to
        // do.
        Assert.True(replacer.RecoverInterruptedTransaction(folder.WowRoot));
        Assert.Equal("1.1.0", folder.LiveVersion);
        Assert.Equal([folder.LivePath], Directory.GetDirectories(folder.AddOnsPath));
        Assert.False(replacer.RecoverInterruptedTransaction(folder.WowRoot));
    }
}
