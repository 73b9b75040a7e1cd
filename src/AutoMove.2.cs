using System;
using HarmonyLib;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

namespace AskaEasyKey.Older;

/// Double-tapping a movement direction makes the character keep walking that way on its own.
///
/// PlayerDrive.ReadInput writes `_direction` from the keyboard, so a postfix that runs after it
/// and writes the forced value is what the rest of the pipeline reads.
///
/// A tap resolves when the reading drops back below the release threshold, and the reading has
/// already gone to zero by then, so the direction that was pressed is the peak of that tap, not
/// the reading itself.
[HarmonyPatch]
public static class AutoMove
{
    /// <summary>
    /// A tap starts when the reading reaches 0.5 and ends only once it falls below 0.2, so a
    /// reading wavering between the two never splits one press into two taps.
    /// </summary>
    private const float PressThreshold = 0.5f;
    private const float ReleaseThreshold = 0.2f;

    // How much the larger axis must outweigh the other before the input counts as a direction.
    // Below it the key pair is read as a diagonal and the auto-move stays off.
    private const float DominanceRatio = 1.2f;

    // A second tap arriving past the window but within this many windows is logged as a near miss.
    private const float NearMissWindows = 3f;

    /// <summary>
    /// Only the drive found at spawn gets patched, which keeps other characters' ReadInput calls
    /// from feeding tap detection.
    /// </summary>
    private static int _driveId;
    private static bool _haveDrive;
    private static bool _failed;

    private static bool _sawPostfix;
    private static bool _sawRealInput;

    private static bool _tapping;
    private static Vector2 _tapPeak;
    private static float _tapPressTime;

    private static Vector2 _pendingTap;
    private static float _pendingPressTime;

    private static bool _engaged;
    private static bool _engagedSwimming;
    private static Vector2 _forced;
    private static int _frames;

    /// <summary>
    /// All tap and engage state is reset before the config check, so turning the feature off at
    /// spawn never leaves a walk from the previous character running.
    /// </summary>
    internal static void OnLocalPlayerSpawned()
    {
        Disengage();
        _tapping = false;
        _pendingTap = Vector2.zero;

        _haveDrive = false;
        if (!EasyKeyConfig.AutoMoveOn)
        {
            return;
        }

        var character = AskaShared.Game.LocalPlayerTool.LocalCharacter;
        var drive = character == null
            ? null
            : character.GetComponentInChildren<PlayerDrive>();
        if (drive == null)
        {
            Plugin.Log.LogError(
                "AutoMove: the local character has no PlayerDrive, so double-tap to auto-move is off for this session.");
            return;
        }

        _driveId = drive.GetInstanceID();
        _haveDrive = true;
        _failed = false;
        _sawPostfix = false;
        _sawRealInput = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerDrive), nameof(PlayerDrive.ReadInput))]
    public static void AfterReadInput(PlayerDrive __instance)
    {
        // Once the postfix has thrown, it stays inert until the next spawn resets _failed.
        if (!EasyKeyConfig.AutoMoveOn || _failed)
        {
            return;
        }

        if (!_haveDrive || __instance == null || __instance.GetInstanceID() != _driveId)
        {
            return;
        }

        if (!_sawPostfix)
        {
            _sawPostfix = true;
            Plugin.Log.LogInfo(
                $"AutoMove: the ReadInput postfix is running on the local drive, instance {_driveId}. Tap window {EasyKeyConfig.AutoMoveTapWindowMs.Value} ms.");
        }

        try
        {
            var input = __instance._direction;
            var magnitude = input.magnitude;

            // Any real press of 0.2 or more cancels the walk, and because the forced value is
            // written only after this check, that press reaches the game unchanged.
            if (_engaged && magnitude >= ReleaseThreshold)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove off: movement input {Format(input)} magnitude {magnitude:F2} after {_frames} frames of {Name(_forced)}. That press is passed through.");
                Disengage();
            }

            if (_engaged)
            {
                var reason = CancelReason(__instance);
                if (reason != null)
                {
                    Plugin.Log.LogInfo($"AutoMove off: {reason} after {_frames} frames of {Name(_forced)}.");
                    Disengage();
                }
            }

            // This runs after disengaging, so the press that cancels a walk also counts as the
            // first tap of a new double-tap.
            TrackTap(__instance, input, magnitude);

            if (_engaged)
            {
                // It overwrites what ReadInput just produced, and this happens on every frame
                // while engaged.
                __instance._direction = _forced;
                _frames++;
            }
        }
        catch (Exception exception)
        {
            _failed = true;
            Disengage();
            Plugin.Log.LogError(
                $"AutoMove: the ReadInput postfix threw {exception.GetType().Name}: {exception.Message}. Auto-move is off for this session.");
        }
    }

    /// <summary>
    /// Returns null to keep walking, or a reason for the log line that ends the walk.
    /// </summary>
    private static string CancelReason(PlayerDrive drive)
    {
        // A visible or unlocked cursor is taken to mean a menu is open.
        if (Cursor.visible || Cursor.lockState != CursorLockMode.Locked)
        {
            return "a UI has focus, so the cursor is free";
        }

        var agent = drive._playerInteractionAgent;
        if (agent != null && agent.State != IInteractionAgent.InteractorState.None)
        {
            return $"an interaction is {agent.State}";
        }

        // Swimming cancels the walk only if it starts after engaging. A walk that begins in water
        // carries on, and the flag clears as soon as the character is out of the water.
        var movement = drive._characterMovement;
        if (movement == null || !movement.IsSwimming)
        {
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
                _sawRealInput = true;
                Plugin.Log.LogInfo($"AutoMove: real movement input reaches the ReadInput postfix, first reading {Format(input)}. Tap detection is live.");
            }

            _tapping = true;
            _tapPeak = input;
            // Real time is used, so the tap window does not stretch or shrink with the game's time
            // scale.
            _tapPressTime = Time.realtimeSinceStartup;
            return;
        }

        if (magnitude >= ReleaseThreshold)
        {
            // The peak is kept because by the time the tap resolves the reading is already near
            // zero.
            if (magnitude > _tapPeak.magnitude)
            {
                _tapPeak = input;
            }

            return;
        }

        _tapping = false;
        CompleteTap(drive, Cardinal(_tapPeak), _tapPressTime);
    }

    private static void CompleteTap(PlayerDrive drive, Vector2 cardinal, float pressTime)
    {
        var windowMs = EasyKeyConfig.AutoMoveTapWindowMs.Value;
        // With no pending tap, _pendingPressTime is stale, so gapMs only means something when
        // hadPending is true.
        var gapMs = (pressTime - _pendingPressTime) * 1000f;
        var hadPending = _pendingTap != Vector2.zero;
        // With a 250 ms window, a same-direction second tap 600 ms later is a near miss because
        // 600 is within 750, while one 900 ms later stays quiet.
        var wasNearMiss = hadPending && gapMs <= windowMs * NearMissWindows;

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(
                $"AutoMove: tap peak {Format(_tapPeak)} reads {Name(cardinal)}, {gapMs:F0} ms after the previous tap.");
        }

        // A diagonal tap clears the pending tap, so forward, diagonal, forward never engages.
        if (cardinal == Vector2.zero)
        {
            if (wasNearMiss)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove: tap peak {Format(_tapPeak)} is diagonal and names no single direction, so the {Name(_pendingTap)} tap {gapMs:F0} ms before it is discarded.");
            }

            _pendingTap = Vector2.zero;
            return;
        }

        if (hadPending && _pendingTap == cardinal)
        {
            if (gapMs <= windowMs)
            {
                Engage(drive, cardinal, gapMs, windowMs);
                return;
            }

            // A second tap that only just missed the window is logged; one far outside it stays quiet.
            if (wasNearMiss)
            {
                Plugin.Log.LogInfo(
                    $"AutoMove: second {Name(cardinal)} tap arrived {gapMs:F0} ms after the first and the window is {windowMs} ms. No auto-move.");
            }
        }

        // Once a tap misses or changes direction, it becomes the new first tap, so three quick
        // taps can still engage on the last two.
        _pendingTap = cardinal;
        _pendingPressTime = pressTime;
    }

    private static void Engage(PlayerDrive drive, Vector2 cardinal, float gapMs, int window)
    {
        // The pending tap is cleared, so a third quick tap cannot engage again from the second.
        _pendingTap = Vector2.zero;
        _engaged = true;
        _forced = cardinal;
        _frames = 0;
        var movement = drive._characterMovement;
        _engagedSwimming = movement != null && movement.IsSwimming;

        Plugin.Log.LogInfo(
            $"AutoMove on: {Name(cardinal)} {Format(cardinal)}, two taps {gapMs:F0} ms apart inside a {window} ms window. Swimming at engage: {_engagedSwimming}.");
    }

    private static void Disengage()
    {
        _engaged = false;
        _engagedSwimming = false;
        _forced = Vector2.zero;
        _frames = 0;
    }

    // Pick the cardinal axis the reading clearly points at, or decline when neither axis dominates.
    private static Vector2 Cardinal(Vector2 v)
    {
        var ax = Mathf.Abs(v.x);
        var ay = Mathf.Abs(v.y);
        // With a ratio of 1.2, (0.9, 0.7) reads as right because 0.9 > 0.84, while (0.8, 0.7) is
        // declined because neither 0.8 > 0.84 nor 0.7 > 0.96 holds.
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

    // Positive y is forward, negative y is back.
    private static string Name(Vector2 cardinal)
    {
        if (cardinal == Vector2.zero)
        {
            return "no direction";
        }

        // Any nonzero y wins over x, but Cardinal only ever returns one nonzero axis.
        if (cardinal.y > 0f)
        {
            return "forward";
        }

        if (cardinal.y < 0f)
        {
            return "back";
        }

        return cardinal.x > 0f ? "right" : "left";
    }

    private static string Format(Vector2 v) => $"({v.x:F2}, {v.y:F2})";
}
