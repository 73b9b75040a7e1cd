/*
 * Checks the plugin's start-up through HostRun: the switches it resolves and logs, one tool on the
 * local player, and the config file written with its defaults. It also shows how Enabled and
 * DropAllModifierEnabled take effect when read from the file at start, set while running, or
 * edited and reloaded, judged by how much wood a Ctrl+Q drop removes.
 */
using Xunit;

namespace EasyKey.Tests;

public class LoaderTests
{
    [Fact]
    public void LoadAttachesTheToolToTheLocalPlayerOnceAndWritesTheConfig()
    {
        // The later spawn and the remote spawn must not attach another tool, so the attach line is
        // counted exactly once.
        var output = HostRun.Run("spawn\nframes 2\nspawn\nspawn remote\nframes 1\nshow tools\nshow config\n");

        Assert.Contains("[Info   :Easy Key] Easy Key: resolved switches - Master=True, DropAllModifier=True,", output);
        Assert.Contains("Easy Key v1.3.0 loaded.", output);
        Assert.Equal(1, HostRun.Count(output, "EasyKey_Tool attached to local player 'Player'."));
        Assert.Contains("[show] tools: EasyKey_Tool on Player\n", output);
        Assert.Contains("## Master on/off switch for this mod.\n# Setting type: Boolean\n# Default value: true\nEnabled = true", output);
        Assert.Contains("MenuTriggerKey = Mouse2", output);
        Assert.Contains("MultiPickupRadius = 25", output);
        Assert.Contains("Unloaded [Easy Key]", output);
        Assert.DoesNotContain("Exception", output);
    }

    /// <summary>
    /// With the modifier active, Ctrl+Q removes every wood stack. Without it, only the 20 stack
    /// goes, and the list then starts with wood x15.
    /// </summary>
    private const string DropWoodWithModifier =
        "open inventory\nframes 1\npoint inventory slot 0\ndown LeftControl\ntap Q\nup LeftControl\nframes 1\nshow inventory\n";

    [Fact]
    public void SettingsFromTheFileAtStartAndWhileRunningReachThePlugin()
    {
        // The file's value before the start is the one used: one stack drops.
        var fromFile = HostRun.Run("spawn\nframes 2\n" + DropWoodWithModifier, "DropAllModifierEnabled = false\n");
        Assert.Contains("DropAllModifier=False", fromFile);
        Assert.Contains("[show] inventory: wood x15, stone x10, wood x5,", fromFile);

        // Set while the game runs (SettingChanged), then the file edited and read again (ConfigReloaded).
        var running = HostRun.Run("spawn\nframes 2\nset Enabled false\n" + DropWoodWithModifier
            + "set Enabled true\nedit DropAllModifierEnabled false\nreload\npoint inventory slot 1\ndown LeftControl\ntap Q\nup LeftControl\nframes 1\nshow inventory\n"
            + "set DropAllModifierEnabled true\npoint inventory slot 3\ndown LeftControl\ntap Q\nup LeftControl\nframes 1\nshow inventory\n");
        Assert.Contains("Easy Key: Master is now off.", running);
        Assert.Contains("[show] inventory: wood x15, stone x10, wood x5,", running);
        Assert.Contains("Easy Key: DropAllModifier is now off.", running);
        Assert.Contains("[show] inventory: stone x10, wood x5,", running);
        Assert.Contains("[show] inventory: stone x10, axe x1, hammer x1\n", running);
    }

    [Fact]
    public void EnabledFalseAtStartTurnsEveryFeatureOffAndThePatchesPassThrough()
    {
        // Enabled=false also forces the other switches to False in the resolved line, though the
        // file leaves them at their defaults.
        var output = HostRun.Run("spawn\nframes 2\n" + DropWoodWithModifier, "Enabled = false\n");
        Assert.Contains("Master=False, DropAllModifier=False, InstantMultiPickup=False", output);
        Assert.Contains("Enabled=false. Every patch passes through to the game", output);
        Assert.Contains("[show] inventory: wood x15, stone x10, wood x5,", output);
    }
}
