/*
 * Drives the host through anvil scripts: the player holds a hammer, faces an anvil and taps E, and
 * the tests check the printed game lines. One press hammers on until a second press stops it. Done
 * faces are turned away automatically on alternating axes. The finished piece is quenched or left
 * on the anvil. Each feature is run again with its config switch off to show the behaviour goes
 * away.
 */
using Xunit;

namespace EasyKey.Tests;

public class AnvilTests
{
    /// <summary>
    /// Spawns the player, waits two frames, equips the hammer and faces the named target, then runs
    /// `then`. `config` lines go into the mod's config file.
    /// </summary>
    private static string At(string anvil, string then, string config = null)
        => HostRun.Run($"spawn\nframes 2\nhand hammer\nface {anvil}\nframes 1\n{then}", config);

    [Fact]
    public void OnePressHammersOnWithTheKeyUpUntilTheSecondPress()
    {
        var output = At("anvil", "tap E\nframes 40\nshow actions\ntap E\nframes 60\nshow actions\n");
        // Only the held anvil action reads as pressed; the other actions read as the game has them.
        Assert.Contains("[show] actions: Interact=True, Rotate=False, Quench=False", output);
        Assert.Contains("[game] hammering stopped at anvil", output);
        Assert.Contains("[show] actions: Interact=False, Rotate=False, Quench=False", output);
        // Counts every occurrence in the whole run, so exactly one hit line may appear between the
        // two presses.
        Assert.Equal(1, HostRun.Count(output, "anvil: hit"));

        var off = At("anvil", "tap E\nframes 60\n", "AutoWorkshopsEnabled = false\n");
        Assert.DoesNotContain("hammering started", off);
    }

    [Fact]
    public void EachDoneSideIsTurnedAwayAndTheTurnsAlternateOnTwoAxes()
    {
        var output = At("anvil2", "tap E\nframes 300\n");
        // Order is checked by position in the output. A face is reported done only after its last
        // hit, and the billet turns only after that.
        var done = output.IndexOf("[game] anvil: face 1024 is done");
        Assert.True(done > output.IndexOf("[game] anvil: hit on face 1024 (1 left)"));
        Assert.True(output.IndexOf("[game] anvil: the billet turns about Z, face 1026 is up") > done);
        Assert.Contains("[game] anvil: the billet turns about X, face 1029 is up", output);
        // No trough beside this anvil: the piece is finished in place.
        Assert.Contains("[game] anvil: the piece is finished on the anvil (Completed), not quenched", output);

        // With auto-rotate off, hits on a finished face do nothing until R turns the billet by
        // hand.
        var manual = At("anvil", "tap E\nframes 100\ntap R\nframes 100\n", "AutoRotateEnabled = false\n");
        Assert.Contains("[game] anvil: hit on face 1024, nothing left to work there", manual);
        Assert.Contains("[game] anvil: the billet turns about X, face 1029 is up", manual);
        Assert.DoesNotContain("auto-rotated", manual);
    }

    [Fact]
    public void TheConsolidatedPieceIsQuenchedUnlessAutoQuenchIsOff()
    {
        var output = At("anvil", "tap E\nframes 200\n");
        Assert.Contains("[game] anvil: the piece is quenched in the trough", output);

        var off = At("anvil", "tap E\nframes 200\n", "AutoQuenchEnabled = false\n");
        Assert.Contains("[game] anvil: the piece is finished on the anvil (Completed), not quenched", off);
        Assert.DoesNotContain("quenched in the trough", off);
    }
}
