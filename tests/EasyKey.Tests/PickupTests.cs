/*
 * Tests the one-press pickup of an item and the loose items near it against the game's
 * hold-to-pick-up, through HostRun scripts that face a named loose item first. The tests cover the
 * prompt text, the search radius, and turning the switch while playing, which rewrites the
 * interactions already touched. They also cover unloading, which restores the hold flag.
 */
using Xunit;

namespace EasyKey.Tests;

public class PickupTests
{
    /// <summary>
    /// Spawns, faces the named loose item and waits a frame before the given steps. The optional
    /// config text is passed on to HostRun.Run.
    /// </summary>
    private static string At(string item, string then, string config = null)
        => HostRun.Run($"spawn\nframes 2\nface loose {item}\nframes 1\n{then}", config);

    [Fact]
    public void OnePressPicksUpTheItemAndThoseAroundIt()
    {
        // A single tap picks up the log and three neighbours, and the prompt offers only [E].
        var output = At("log", "show prompts\ntap E\nframes 2\n");
        Assert.Contains("[show] prompts: [E]\n", output);
        Assert.Contains("[game] picked up 4 item(s): loose log, loose pebble, loose stick, loose branch", output);

        // With the switch off, the tap picks up only the faced log. Holding E for 40 frames picks
        // up the other three.
        var off = At("log", "show prompts\ntap E\nframes 2\nface loose pebble\ndown E\nframes 40\nup E\nframes 1\n", "InstantMultiPickupEnabled = false\n");
        Assert.Contains("[show] prompts: [E] | Hold [E]\n", off);
        Assert.Contains("[game] picked up loose log\n", off);
        Assert.Contains("[game] picked up 3 item(s): loose pebble, loose stick, loose branch", off);
    }

    [Fact]
    public void TheSwitchChangedWhilePlayingRewritesTheSlotsAndUnloadRestoresTheHoldFlag()
    {
        // The restore line must be the last before the unload message, which EndsWith checks.
        var output = At("log", "set InstantMultiPickupEnabled false\nframes 1\nshow prompts\ntap E\nframes 2\n"
            + "face loose pebble\nset InstantMultiPickupEnabled true\nframes 1\nshow prompts\ntap E\nframes 1\nunload\n");
        Assert.Contains("released and reattached 2 touched interactions", output);
        Assert.Contains("[show] prompts: [E] | Hold [E]\n[game] picked up loose log\n", output);
        Assert.Contains("[show] prompts: [E]\n", output);
        Assert.Contains("[game] picked up 3 item(s): loose pebble, loose stick, loose branch", output);
        Assert.EndsWith("_usesHoldInput restored to True.\n[Message:BepInEx] Unloaded [Easy Key] (True)\n", output);
    }

    [Fact]
    public void TheRadiusWidensThePressAndTheGamesRangeComesBack()
    {
        // The 25 m search finds four items and leaves resin out. The game's own 10 m range shows
        // again afterwards.
        var wide = At("log", "tap E\nframes 1\nshow range\n");
        Assert.Contains("PickupRadius: found 4 items within 25 m (game diameter 10 m).", wide);
        Assert.DoesNotContain("resin", wide);
        Assert.Contains("[show] range: 10 m", wide);

        // A radius of 0 leaves the game's range, which reaches three items.
        var game = At("log", "tap E\nframes 1\n", "MultiPickupRadius = 0\n");
        Assert.Contains("[game] picked up 3 item(s): loose log, loose pebble, loose stick\n", game);
    }

    [Fact]
    public void TheRewriteSkipsAChangedPickupDropsDestroyedProxiesAndSpreadsOverFrames()
    {
        // The 42 items left are rewritten over 3 frames of at most 20 each (20, 20, 2). All but
        // the acorn's pickup are moved: 41.
        var output = At("log", "tap E\nframes 1\ngame scatter 40\nframes 1\nset InstantMultiPickupEnabled false\nframes 5\n");
        // 46 proxies less the 4 picked up: the acorn's pickup, whose order the game changed, is not moved.
        Assert.Contains("single pickup on E for 42 items in 3 frames of up to 20, moved 41 pickups", output);
    }
}
