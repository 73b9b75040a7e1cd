using BepInEx.Logging;
using HarmonyLib;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// Double-tap the move keys and the character walks that way on its own.
///
/// <para>The postfix on <see cref="PlayerDrive"/>'s <c>ReadInput</c> watches the
/// drive's <c>_direction</c> for taps. Two taps of the same cardinal direction
/// inside the configured window start a walk, and from then on the postfix writes
/// that direction into <c>_direction</c> on every call.</para>
///
/// <para><b>When the walk ends.</b>
/// <list type="bullet">
/// <item>Real movement input of at least <see cref="InputPresentThreshold"/> arrives.
/// That press is passed through.</item>
/// <item>The cursor is visible, or the cursor lock is not <c>Locked</c>.</item>
/// <item><c>_playerInteractionAgent.State</c> is not <c>None</c>.</item>
/// <item>The character starts swimming after a walk that began on land.</item>
/// </list></para>
///
/// <para><b>Cardinal, never diagonal.</b> A tap whose peak names no single
/// direction, see <see cref="DominanceRatio"/>, discards the pending tap.</para>
///
/// <para><b>Tap detection.</b> A tap is a press reaching <see cref="PressThreshold"/>
/// followed by a release below <see cref="InputPresentThreshold"/>. The tap's
/// direction is taken from its peak reading.</para>
/// </summary>
[HarmonyPatch]
public static class AutoMove
{
    /// <summary>A reading of at least this much starts a tap.</summary>
    private const float PressThreshold = 0.5f;

    /// <summary>Below this the direction keys are up.</summary>
    private const float InputPresentThreshold = 0.2f;

    /// <summary>
    /// Above this factor of the second axis the direction counts as a single
    /// cardinal.
    /// </summary>
    private const float DominanceRatio = 1.2f;

    /// <summary>
    /// How close a tap must land to the previous one, counted in windows, for
    /// its rejection to be logged. Diagnostic only.
    /// </summary>
    private const float NearMissWindows = 3f;

    /// <summary>The InstanceID of the local character's drive.</summary>
    private static int _driveId;

    /// <summary>
    /// Set only by OnLocalPlayerSpawned. Until a drive is found, the postfix does nothing.
    /// </summary>
    private static bool _haveDrive;
    /// <summary>
    /// Set when the postfix throws. It stays set until a new local character's drive is found.
    /// </summary>
    private static bool _failed;

    /// <summary>True after the first postfix call of this session, so it is logged once.</summary>
    private static bool _sawPostfix;

    /// <summary>True once a first tap step has been seen, so the confirmation is logged once.</summary>
    private static bool _sawRealInput;

    /// <summary>
    /// A press is in progress. It has reached PressThreshold and has not yet fallen below
    /// InputPresentThreshold.
    /// </summary>
    private static bool _tapping;
    private static Vector2 _tapPeak;
    /// <summary>
    /// Real time, so a change of Time.timeScale does not stretch or shrink the tap window.
    /// </summary>
    private static float _tapPressTime;

    /// <summary>The first cardinal tap of a potential double, <see cref="Vector2.zero"/> when there is none pending.</summary>
    private static Vector2 _pendingTap;
    /// <summary>
    /// Meaningful only while _pendingTap is not zero. Otherwise it holds a stale value.
    /// </summary>
    private static float _pendingPressTime;

    private static bool _engaged;

    /// <summary>
    /// Whether the walk is still in the water it began in, so only a swim that starts
    /// after the walk did stops it.
    /// </summary>
    private static bool _engagedSwimming;
    /// <summary>
    /// One axis is ±1 and the other is 0 while engaged, and zero otherwise.
    /// </summary>
    private static Vector2 _forced;
    private static int _frames;

    /// <summary>
    /// Runs once, on first use of AutoMove, so the handler is subscribed only once.
    /// </summary>
    static AutoMove()
    {
        EasyKeyConfig.SwitchChanged += OnSwitchChanged;
    }

    private static void OnSwitchChanged(EasyKeySwitch which, bool on)
    {
        // Only switching auto-move off needs cleanup. Switching it on starts from whatever idle
        // state is left.
        if (on || which != EasyKeySwitch.AutoMove) return;
        Disengage();
        _tapping = false;
        _pendingTap = Vector2.zero;
    }

    /// <summary>
    /// Called from <see cref="EasyKeyTool"/> each time a new local character is found.
    /// Records the id of its drive, so the postfix ignores every other drive.
    /// </summary>
    internal static void OnLocalPlayerSpawned()
    {
        // Cleared before the lookup, so a missing drive leaves no walk or tap behind.
        Disengage();
        _tapping = false;
        _pendingTap = Vector2.zero;
        _haveDrive = false;

        var character = AskaShared.Game.LocalPlayerTool.LocalCharacter;
        var drive = character == null ? null : character.GetComponentInChildren<PlayerDrive>();

        if (drive == null)
        {
            Plugin.Log.LogError("AutoMove: the local character has no PlayerDrive, " +
                                "so double-tap to auto-move is off for this session.");
            return;
        }

        _driveId = drive.GetInstanceID();
        _haveDrive = true;
        // A new character gets a fresh try even after an earlier exception disabled auto-move.
        _failed = false;
        _sawPostfix = false;
        _sawRealInput = false;
    }

    /// <summary>
    /// Reads the drive's direction for taps and, while a walk is engaged, writes
    /// the walk's direction back into it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerDrive), "ReadInput")]
    public static void AfterReadInput(PlayerDrive __instance)
    {
        if (!EasyKeyConfig.AutoMoveOn || _failed)
        {
            return;
        }

        // ReadInput runs on every PlayerDrive. Only the recorded local drive is handled.
        if (!_haveDrive || __instance == null || __instance.GetInstanceID() != _driveId)
        {
            return;
        }

        if (!_sawPostfix)
        {
            _sawPostfix = true;
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove: the ReadInput postfix is running on the local drive, " +
                    $"instance {_driveId}. Tap window " +
                    $"{EasyKeyConfig.AutoMoveTapWindowMs.Value} ms.");
            }
        }

        try
        {
            var input = __instance._direction;
            var magnitude = input.magnitude;

            // Real input stops the walk before the other checks. _direction is not overwritten
            // afterwards, so this press moves the character and may also start a new tap.
            if (_engaged && magnitude >= InputPresentThreshold)
            {
                if (Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo(
                        $"AutoMove off: movement input {Format(input)} magnitude {magnitude:F2} after " +
                        $"{_frames} frames of {Name(_forced)}. That press is passed through.");
                }
                Disengage();
            }

            // Checked again, because the branch above may already have disengaged.
            if (_engaged)
            {
                var reason = CancelReason(__instance);
                if (reason != null)
                {
                    if (Plugin.DebugLogging)
                    {
                        Plugin.Log.LogInfo($"AutoMove off: {reason} after {_frames} frames of {Name(_forced)}.");
                    }
                    Disengage();
                }
            }

            // Tap detection sees the reading taken before the forced direction is written, so the
            // walk itself never counts as a tap.
            TrackTap(__instance, input, magnitude);

            // TrackTap may have just engaged, so the walk takes effect on the same call that
            // completes the second tap.
            if (_engaged)
            {
                __instance._direction = _forced;
                _frames++;
            }
        }
        catch (System.Exception e)
        {
            // Any exception turns auto-move off until the next local character is found. This
            // avoids throwing on every frame.
            _failed = true;
            Disengage();
            Plugin.Log.LogError(
                $"AutoMove: the ReadInput postfix threw {e.GetType().Name}: {e.Message}. " +
                "Auto-move is off for this session.");
        }
    }

    /// <summary>
    /// A human-readable cause for stopping a walk that has no movement input behind
    /// it, or <c>null</c> when there is no reason to stop.
    /// </summary>
    private static string? CancelReason(PlayerDrive drive)
    {
        // A visible or unlocked cursor means a UI has focus, the pause menu included.
        if (Cursor.visible || Cursor.lockState != CursorLockMode.Locked)
        {
            return "a UI has focus, so the cursor is free";
        }

        var agent = drive._playerInteractionAgent;
        if (agent != null && agent.State != IInteractionAgent.InteractorState.None)
        {
            return $"an interaction is {agent.State}";
        }

        // A walk that began in water may go on while swimming. Once the character
        // is out of the water, starting to swim again stops the walk.
        var movement = drive._characterMovement;
        if (movement == null || !movement.IsSwimming)
        {
            // Leaving the water clears the flag, so the next swim ends a walk that began in water.
            _engagedSwimming = false;
        }
        else if (!_engagedSwimming)
        {
            return "swimming started after the walk did";
        }

        return null;
    }

    private static void TrackTap(PlayerDrive drive, Vector2 input, float magnitude)
    {
        if (!_tapping)
        {
            if (magnitude < PressThreshold)
            {
                return;
            }

            if (!_sawRealInput)
            {
                // Logged once to confirm that movement input reaches this postfix.
                _sawRealInput = true;
                if (Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo(
                        $"AutoMove: real movement input reaches the ReadInput postfix, first reading " +
                        $"{Format(input)}. Tap detection is live.");
                }
            }

            _tapping = true;
            _tapPeak = input;
            _tapPressTime = Time.realtimeSinceStartup;
            return;
        }

        // Hysteresis: a press starts at 0.5 and ends only below 0.2. Readings in between continue
        // the current tap.
        if (magnitude >= InputPresentThreshold)
        {
            if (magnitude > _tapPeak.magnitude)
            {
                _tapPeak = input;
            }
            return;
        }

        _tapping = false;
        // The direction comes from the strongest reading, not the last one, which is already near
        // zero.
        CompleteTap(drive, Cardinal(_tapPeak), _tapPressTime);
    }

    private static void CompleteTap(PlayerDrive drive, Vector2 cardinal, float pressTime)
    {
        var window = EasyKeyConfig.AutoMoveTapWindowMs.Value;
        // Measured press to press. Example: a pending press at 10.00 s and this press at 10.25 s
        // give 250 ms, which engages with a 300 ms window.
        var gapMs = (pressTime - _pendingPressTime) * 1000f;
        var havePending = _pendingTap != Vector2.zero;
        // With a 300 ms window, rejections up to 900 ms after the previous tap are logged.
        var nearMiss = havePending && gapMs <= window * NearMissWindows;

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(
                $"AutoMove: tap peak {Format(_tapPeak)} reads {Name(cardinal)}, {gapMs:F0} ms after the previous tap.");
        }

        // A diagonal tap breaks any pair in progress. The next tap starts over.
        if (cardinal == Vector2.zero)
        {
            if (Plugin.DebugLogging && nearMiss)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove: tap peak {Format(_tapPeak)} is diagonal and names no single direction, so the " +
                    $"{Name(_pendingTap)} tap {gapMs:F0} ms before it is discarded.");
            }
            _pendingTap = Vector2.zero;
            return;
        }

        // A different direction, or a late tap in the same direction, falls through and becomes
        // the new first tap.
        if (havePending && _pendingTap == cardinal)
        {
            if (gapMs <= window)
            {
                Engage(drive, cardinal, gapMs, window);
                return;
            }

            if (Plugin.DebugLogging && nearMiss)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove: second {Name(cardinal)} tap arrived {gapMs:F0} ms after the first and the window is " +
                    $"{window} ms. No auto-move.");
            }
        }

        _pendingTap = cardinal;
        _pendingPressTime = pressTime;
    }

    /// <summary>
    /// Starts a walk in <paramref name="cardinal"/>, noting whether it began in water.
    /// </summary>
    private static void Engage(PlayerDrive drive, Vector2 cardinal, float gapMs, int window)
    {
        // Cleared so the tap that ends this walk cannot pair with the engaging taps.
        _pendingTap = Vector2.zero;
        _engaged = true;
        _forced = cardinal;
        _frames = 0;
        var movement = drive._characterMovement;
        _engagedSwimming = movement != null && movement.IsSwimming;

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(
                $"AutoMove on: {Name(cardinal)} {Format(cardinal)}, two taps {gapMs:F0} ms apart inside a {window} ms " +
                $"window. Swimming at engage: {_engagedSwimming}.");
        }
    }

    private static void Disengage()
    {
        _engaged = false;
        _engagedSwimming = false;
        _forced = Vector2.zero;
        _frames = 0;
    }

    private static Vector2 Cardinal(Vector2 v)
    {
        var ax = Mathf.Abs(v.x);
        var ay = Mathf.Abs(v.y);

        // Example: (0.7, 0.5) gives right, since 0.7 > 0.6. (0.6, 0.55) gives zero, because
        // neither axis exceeds the other by a factor of 1.2.
        if (ax > ay * DominanceRatio)
        {
            return new Vector2(Mathf.Sign(v.x), 0f);
        }
        if (ay > ax * DominanceRatio)
        {
            return new Vector2(0f, Mathf.Sign(v.y));
        }
        return Vector2.zero;
    }

    private static string Name(Vector2 cardinal)
    {
        if (cardinal == Vector2.zero) return "no direction";
        // A cardinal has one nonzero axis, so checking y first is enough.
        if (cardinal.y > 0f) return "forward";
        if (cardinal.y < 0f) return "back";
        return cardinal.x > 0f ? "right" : "left";
    }

    private static string Format(Vector2 v) => $"({v.x:F2}, {v.y:F2})";
}
