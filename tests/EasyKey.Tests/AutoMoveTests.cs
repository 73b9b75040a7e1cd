/*
 * Checks auto-move through host scripts. Two quick taps of one movement key start a walk in that
 * direction. Another movement key, an opened screen, a later interaction or swim, or turning the
 * setting off ends the walk. Slow, single or diagonal taps never start one. A last test checks
 * when the prompt drops the word "Hold".
 */
using Xunit;

namespace EasyKey.Tests;

public class AutoMoveTests
{
    /// <summary>
    /// Every run spawns the player and waits two frames before its own steps.
    /// </summary>
    private static string Run(string then, string config = null) => HostRun.Run("spawn\nframes 2\n" + then, config);

    /// <summary>
    /// Two W taps, each held 3 frames, with 3 frames between them: a double tap well inside the
    /// window.
    /// </summary>
    private const string DoubleW = "tap W 3\nframes 3\ntap W 3\n";

    [Fact]
    public void ADoubleTapWalksOnUntilAMovementKeyOrAScreen()
    {
        var output = Run(DoubleW + "frames 60\nshow position\ntap D 3\nframes 30\nshow position\n"
            + DoubleW + "frames 30\nopen inventory\nframes 30\nshow position\n");
        Assert.Contains("AutoMove on: forward", output);
        Assert.Contains("[show] position: (0.00, 0.00, 3.35)", output);
        // D ends the walk and moves right as it says.
        Assert.Contains("[show] position: (0.15, 0.00, 3.35)", output);
        Assert.Contains("AutoMove off: a UI has focus, so the cursor is free", output);

        var left = Run("tap A 3\nframes 3\ntap A 3\nframes 30\nshow position\n");
        Assert.Contains("AutoMove on: left", left);
    }

    [Fact]
    public void ASingleSlowOrDiagonalTapStartsNothing()
    {
        // The script runs a single tap, then a 20-frame press followed by a short tap, which is
        // too slow. Then come two W+D presses together, which are diagonal.
        var output = Run("tap W 3\nframes 60\ntap W 20\ntap W 3\nframes 3\ndown W\ndown D\nframes 3\nup W\nup D\nframes 3\ndown W\ndown D\nframes 3\nup W\nup D\nframes 30\n");
        // The window runs press to press: a long first press leaves too little of it.
        Assert.Contains("second forward tap arrived 350 ms after the first and the window is 300 ms", output);
        Assert.Contains("is diagonal and names no single direction", output);
        Assert.DoesNotContain("AutoMove on", output);

        var off = Run(DoubleW + "frames 30\n", "AutoMoveEnabled = false\n");
        Assert.DoesNotContain("AutoMove on", off);
        // Switching the setting off during a walk stops it early: z reaches 1.85 instead of the
        // 3.35 a longer walk reaches above.
        var midWalk = Run(DoubleW + "frames 30\nset AutoMoveEnabled false\nframes 30\nshow position\n");
        Assert.Contains("[show] position: (0.00, 0.00, 1.85)", midWalk);
    }

    [Fact]
    public void AnInteractionOrASwimThatStartsAfterTheWalkEndsIt()
    {
        var interaction = Run(DoubleW + "frames 30\nface tree\ntap E\nframes 5\n");
        Assert.Contains("AutoMove off: an interaction is Interacting", interaction);

        // A walk left running long enough reaches swimming, which ends it.
        var swim = Run(DoubleW + "frames 820\n");
        Assert.Contains("AutoMove off: swimming started after the walk did", swim);
    }

    [Fact]
    public void TheHoldWordGoesOnlyWhereOnePressCoversTheKind()
    {
        // Faces a target and prints the prompt line, so each assertion pins the exact prompt text
        // for one config.
        string Prompt(string target, string config = null) => Run($"face {target}\nframes 2\nshow prompts\n", config);
        Assert.Contains("[show] prompts: [E]\n", Prompt("tree"));
        Assert.Contains("[show] prompts: Hold [E]\n", Prompt("tree", "TapHarvestEnabled = false\n"));
        Assert.Contains("[show] prompts: Hold [E]\n", Prompt("tree", "HoldPromptStripEnabled = false\n"));
        Assert.Contains("[show] prompts: [E] | Hold [E]\n", Prompt("loose log", "InstantMultiPickupEnabled = false\n"));
        Assert.Contains("[show] prompts: [E]\n", Prompt("well"));
        Assert.Contains("[show] prompts: Hold [E]\n", Prompt("well", "TapDrinkEnabled = false\n"));
    }
}
