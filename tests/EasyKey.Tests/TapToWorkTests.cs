/*
 * Tests tap-to-work, where one tap starts harvesting, gathering, drinking, fire-making, building
 * or repairing. The work goes on after release until a second tap or its own end. Each kind has a
 * config switch that returns the game's hold behaviour. The tests also cover a tool swap that
 * starts the work from one press, and a press whose action never starts.
 */
using Xunit;

namespace EasyKey.Tests;

public class TapToWorkTests
{
    /// <summary>
    /// Spawns, faces the named target and waits a frame before the given steps. The optional config
    /// text is passed on to HostRun.Run.
    /// </summary>
    private static string At(string target, string then, string config = null)
        => HostRun.Run($"spawn\nframes 2\nface {target}\nframes 1\n{then}", config);

    [Fact]
    public void HarvestGoesOnAfterTheReleaseUntilTheSecondPress()
    {
        // Chopping goes on through the 100 frames after a tap. The second tap stops it before "(2
        // left)".
        var output = At("tree", "tap E\nframes 100\ntap E\nframes 60\n");
        Assert.Contains("[game] chopping started at tree", output);
        Assert.Contains("(3 left)", output);
        Assert.Contains("[game] chopping stopped at tree", output);
        Assert.DoesNotContain("(2 left)", output);
    }

    [Fact]
    public void WithTheKindSwitchedOffATapDoesNothingAndAHoldStopsOnTheRelease()
    {
        // With harvest tapping off, the tap starts nothing, so "chopping started" is counted once,
        // for the hold. Releasing stops the work at 5 left.
        var output = At("tree", "tap E\nframes 30\ndown E\nframes 50\nup E\nframes 60\n", "TapHarvestEnabled = false\n");
        Assert.Equal(1, HostRun.Count(output, "chopping started"));
        Assert.Contains("(5 left)", output);
        Assert.Contains("[game] chopping stopped at tree", output);
        Assert.DoesNotContain("(4 left)", output);
    }

    [Fact]
    public void GatherGoesOnAfterTheRelease()
    {
        var output = At("berry bush", "tap E\nframes 70\ntap E\nframes 40\n");
        Assert.Contains("gather: picked from berry bush (3 left)", output);
        Assert.Contains("[game] gathering stopped at berry bush", output);
    }

    [Fact]
    public void DrinkStopsByItselfOnceTheWaterReadsFull()
    {
        // Gathering off: the drink answers to its own setting.
        var output = At("well", "game water 0.89\ntap E\nframes 100\nshow water\n", "TapGatherEnabled = false\n");
        Assert.Contains("drink auto-stop, water reads GetNormalizedWater()=0.99", output);
        Assert.Contains("[game] drinking stopped at well", output);
        Assert.Contains("[show] water: 0.99", output);

        // A second tap after 40 frames stops the drink with the water at 0.60.
        var sooner = At("well", "tap E\nframes 40\ntap E\nframes 60\nshow water\n");
        Assert.Contains("[show] water: 0.60", sooner);
        Assert.Contains("[game] drinking stopped at well", sooner);
    }

    [Fact]
    public void FireEndsByItselfWhenItCatches()
    {
        // Left alone for 160 frames, the fire catches, and no stop line is printed.
        var output = At("campfire", "tap E\nframes 160\n");
        Assert.Contains("[game] fire: campfire catches", output);
        Assert.DoesNotContain("fire-making stopped", output);

        var sooner = At("campfire", "tap E\nframes 40\ntap E\nframes 10\n");
        Assert.Contains("[game] fire-making stopped at campfire", sooner);
    }

    [Fact]
    public void BuildAndRepairGoOnUntilDone()
    {
        // Building runs to completion from one tap. Repair is stopped by the second tap at 2 left.
        var build = At("build site", "hand hammer\ntap E\nframes 160\n");
        Assert.Contains("[game] build: build site is built", build);
        var repair = At("damaged wall", "hand hammer\ntap E\nframes 40\ntap E\nframes 60\n");
        Assert.Contains("[game] repair: damaged wall (2 left)", repair);
        Assert.Contains("[game] repairing stopped at damaged wall", repair);
        Assert.DoesNotContain("(1 left)", repair);
    }

    [Fact]
    public void ToolSwapStartsTheWorkFromOnePressOrEndsTheHoldWhenTheToolNeverLands()
    {
        var swap = At("tree", "hand hammer\ntap E\nframes 40\n");
        Assert.Contains("[game] now holding the axe", swap);
        Assert.Contains("[game] chopping started at tree", swap);

        // When the tool never lands, the hold ends after 600 ms, and the next tap arms again, so
        // "armed" is counted twice.
        var stalled = At("tree", "hand hammer\ngame stall-equip\ntap E\nframes 60\ntap E\nframes 5\n");
        Assert.Contains("the tool was not equipped within 600 ms of the tap", stalled);
        Assert.Equal(2, HostRun.Count(stalled, "harvest armed on a first tap"));
    }

    [Fact]
    public void TurningTheKindOffWhileItRunsReplaysTheStoredCancel()
    {
        // The stop line must come before the log of the switch being set back to true.
        var output = At("tree", "tap E\nframes 40\nset TapHarvestEnabled false\nframes 1\nset TapHarvestEnabled true\nframes 60\n");
        var stopped = output.IndexOf("[game] chopping stopped at tree");
        Assert.True(stopped > 0 && stopped < output.IndexOf("TapHarvestEnabled set to true"));
        Assert.DoesNotContain("(4 left)", output);
    }

    [Fact]
    public void APressWhoseActionNeverStartsClearsTheToggleAfterTheBridge()
    {
        // Facing the rock, nothing starts within 0.75 s, so the toggle clears and the second tap
        // arms afresh.
        var output = At("rock", "tap E\nframes 50\ntap E\nframes 5\n");
        Assert.Contains("nothing started within 0.75 s", output);
        Assert.Equal(2, HostRun.Count(output, "harvest armed on a first tap"));
    }
}
