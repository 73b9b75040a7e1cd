using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using SandSailorStudio.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AskaEasyKey;

// Keeps a tap-to-work action going on a single tap.
//
// Harvesting, gathering, drinking, lighting a fire, building, repairing and anvil work are
// armed on the first tap and keep running without the key held. A second tap on the same
// session stops the work through the game's own cancel callback.
[HarmonyPatch]
internal static partial class TapToWork
{
    // How long the toggle stays armed while the game brings the action up after a tap.
    private const float BridgeSeconds = 0.75f;

    // How long a swap hold waits for the tool to land in hand, and how many frames the
    // action then has to start.
    private const int SwapHoldMilliseconds = 600;
    private const int SwapStartFrames = 3;

    // A press shorter than this is a tap.
    private const float TapMilliseconds = 150f;
    // The most action transitions logged for one session.
    private const int MaxActionLines = 8;

    // Set on the first tap and cleared when the session ends.
    private static InteractionSession _session;
    /// <summary>
    /// The native pointer identifies the armed session when a later tap or an auto-stop checks
    /// whether it is still the same one.
    /// </summary>
    private static IntPtr _sessionPointer;
    private static string _kind;

    // True from the first tap to the session's end.
    private static bool _armed;

    // True once a second tap on the same session has been recognised as a stop.
    private static bool _stopRequested;

    // The bridge: between the tap and the game starting the action.
    private static bool _bridging;
    /// <summary>
    /// This is in Time.time, unlike the press start, which is in realtime seconds.
    /// </summary>
    private static float _bridgeUntil;
    /// <summary>
    /// This counts the bridge ticks that re-promote, and is used only in log text.
    /// </summary>
    private static int _bridgeFrames;

    // True while Easy Key itself calls the session's match-target callback.
    private static bool _inPromotion;

    // When the key went down, in realtime seconds.
    private static float _pressStart;

    // True from the tap until the game's match check reports its result.
    private static bool _promoteArmed;
    private static int _promoteArmedFrame;
    // Whether the game's own match check accepted a target for the pending promotion.
    private static bool _matchTargetAccepted;
    /// <summary>
    /// This is non-zero only after a promotion whose callback ran without throwing.
    /// </summary>
    private static IntPtr _promotedPointer;

    // Diagnostics: how the started action ended.
    private static bool _actionRunning;
    private static int _actionTransitions;
    private static bool _watchLost;

    // The swap hold: armed when the resolved tool is not the one in hand.
    private static bool _swapPending;

    // The tool the game resolved, captured once at the swap decision.
    private static EquipmentItem _resolvedTool;
    /// <summary>
    /// This stays -1 until PollEquipLanded sees the resolved tool at equip point [0].
    /// </summary>
    private static int _equipLandedFrame;

    // Diagnostics, captured once at the swap-hold decision.
    private static string _swapHandName;
    private static string _swapResolvedName;

    // The game's own cancel, stored so it can be replayed later.
    private static InputAction.CallbackContext _storedAbortContext;
    /// <summary>
    /// ReplayStoredAbort replays nothing unless this is set. Arming a swap hold and clearing swap
    /// state both reset it.
    /// </summary>
    private static bool _hasStoredAbort;
    private static bool _replayingAbort;

    // The drink thirst-full auto-stop.
    private const float DrinkFullNormalized = 0.99f;
    /// <summary>
    /// Once set, the thirst-full stop stays off until Clear.
    /// </summary>
    private static bool _waterWatchLost;

    // The anvil auto-rotate alternates its turn direction on each rotate.
    private static int _autoRotateLastInput;

    // The anvil hold.
    private static bool _anvilHoldActive;
    private static IntPtr _anvilHoldActionPointer;

    /// <summary>
    /// The two frame fields use -1 for "none yet". The last rotate input starts at 1, and the
    /// switch handler is attached once, when the type is first used.
    /// </summary>
    static TapToWork()
    {
        _promoteArmedFrame = -1;
        _equipLandedFrame = -1;
        _autoRotateLastInput = 1;
        EasyKeyConfig.SwitchChanged += OnSwitchChanged;
    }

    // Arms the promotion on a tap. A second tap of a session whose action is already
    // running does not arm again.
    internal static void ArmPromotion(object session)
    {
        if (session is not InteractionSession interaction)
        {
            return;
        }

        // A second tap on a session whose action is running leaves the promotion unarmed, so it is
        // never re-fired. If the started read throws, the tap arms as usual.
        if (_armed && interaction.Pointer == _sessionPointer && TryActionStarted(interaction, out var alreadyRunning)
            && alreadyRunning)
        {
            return;
        }

        // The acceptance is reset, so a result left from an earlier tap cannot promote this one.
        _promoteArmed = true;
        _promoteArmedFrame = Time.frameCount;
        _matchTargetAccepted = false;
    }

    internal static void NoteMatchTargetResult(bool result)
    {
        if (!_promoteArmed)
        {
            return;
        }
        // Any result disarms, even a late one. A result from a later frame leaves the acceptance
        // false.
        _promoteArmed = false;

        // Only a result on the frame of the tap counts.
        if (Time.frameCount != _promoteArmedFrame)
        {
            return;
        }

        _matchTargetAccepted = result;
    }

    // Records the start of a session after its begin method. The first tap arms the toggle on
    // the session; a tap on the session that is already armed is the second tap, a stop.
    internal static void Started(Il2CppObjectBase session)
    {
        var interaction = session?.TryCast<InteractionSession>();
        if (interaction == null)
        {
            return;
        }
        if (_armed && interaction.Pointer == _sessionPointer)
        {
            StopRequested(interaction);
            return;
        }

        // A tap on another session starts afresh; its own promotion state is kept.
        var accepted = _matchTargetAccepted;
        Clear();
        _matchTargetAccepted = accepted;
        _session = interaction;
        _sessionPointer = interaction.Pointer;
        _kind = Kind(session);
        _armed = true;
        _pressStart = Time.realtimeSinceStartup;
        // The bridge carries the toggle until the game brings the action up.
        _bridging = true;
        _bridgeUntil = Time.time + BridgeSeconds;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} armed on a first tap, interaction instance {InteractionIdentity(interaction)}.");
        }

        if (EasyKeyConfig.TapToolSwapOn)
        {
            EvaluateSwapHold(session);
        }
        Promote(interaction);
    }

    // Marks the armed session's stop, so the release that follows passes through to the game.
    internal static void StopRequested(Il2CppObjectBase session)
    {
        if (!_armed || session == null || session.Pointer != _sessionPointer)
        {
            return;
        }
        _stopRequested = true;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} stop requested {SincePress()} after the first tap; the release ends it.");
        }
    }

    // Keeps the armed session's cancel for a later replay. A replay never stores its own cancel.
    internal static void CaptureAbortContext(Il2CppObjectBase session, InputAction.CallbackContext ctx)
    {
        if (_replayingAbort || !_armed || session == null || session.Pointer != _sessionPointer)
        {
            return;
        }
        _storedAbortContext = ctx;
        _hasStoredAbort = true;
        // The anvil hold holds the action that drives the hammering.
        if (_anvilHoldActive && _anvilHoldActionPointer == IntPtr.Zero && ctx.action != null)
        {
            _anvilHoldActionPointer = ctx.action.Pointer;
        }
    }

    // True for the armed session's release while no stop is requested and no replay runs, so
    // the work goes on with the key released.
    internal static bool ShouldSwallowCancel(Il2CppObjectBase session)
    {
        return _armed && session != null && session.Pointer == _sessionPointer && !_stopRequested && !_replayingAbort;
    }

    // A cancel that was let through ends the armed session.
    internal static void Ended(Il2CppObjectBase session)
    {
        if (!_armed || session == null || session.Pointer != _sessionPointer)
        {
            return;
        }
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} ended by the game's cancel {SincePress()} after the first tap.");
        }
        Clear();
    }

    // Easy Key's own call runs. The game's own completion of a promoted session, or of a
    // session whose swap hold is pending, is refused; everything else runs as in the game.
    internal static bool ShouldRunMatchTargetCallback(Il2CppObjectBase session)
    {
        if (_inPromotion || session == null)
        {
            return true;
        }
        if (_armed && session.Pointer == _sessionPointer && _swapPending)
        {
            return false;
        }
        return _promotedPointer == IntPtr.Zero || session.Pointer != _promotedPointer;
    }

    // During a swap hold, notes the frame on which the resolved tool lands in hand.
    internal static void NoteItemEquipped(Il2CppObjectBase session, EquipmentItem item)
    {
        if (!_swapPending || _equipLandedFrame >= 0 || _resolvedTool == null || item == null
            || session == null || session.Pointer != _sessionPointer || item.Pointer != _resolvedTool.Pointer)
        {
            return;
        }
        _equipLandedFrame = Time.frameCount;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} swap hold, the resolved tool {ItemNameOf(item)} was equipped " +
                $"{SincePress()} after the tap. The bridge waits up to {SwapStartFrames} frame(s) for the action to start.");
        }
    }

    // Arms the anvil hold for the armed anvil session. The held action is taken from the cancel
    // context once the game hands one over.
    internal static void EvaluateAnvilHold(Il2CppObjectBase session)
    {
        if (!_armed || _kind != "anvil" || session == null || session.Pointer != _sessionPointer)
        {
            return;
        }
        _anvilHoldActive = true;
        _anvilHoldActionPointer = _hasStoredAbort && _storedAbortContext.action != null
            ? _storedAbortContext.action.Pointer
            : IntPtr.Zero;
    }

    // True only for the held anvil action while the hold is active.
    internal static bool ShouldHoldAnvilCut(InputAction action)
    {
        return _anvilHoldActive && action != null && _anvilHoldActionPointer != IntPtr.Zero
            && action.Pointer == _anvilHoldActionPointer;
    }

    // Decides whether to arm a swap hold. Equip point [0] decides when it can be read;
    // otherwise IsEquipped() does.
    private static void EvaluateSwapHold(Il2CppObjectBase session)
    {
        var interaction = session.TryCast<InteractionSession>();
        EquipmentItem resolved;

        try
        {
            resolved = ResolvedEquipment(session);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: reading _equippedEquipment for the swap hold threw " +
                $"{ex.GetType().Name}: {ex.Message}. No swap hold is armed for this tap.");
            return;
        }

        // Sessions with no resolved equipment, such as gather and fire, never arm a swap hold.
        if (resolved == null)
        {
            return;
        }

        var equipped = SafeIsEquipped(resolved);
        var atEquipZero = SwapToolInHandByEquipPoint(interaction, resolved, out var equipPointReadable);

        // When equip point [0] can be read it decides, and IsEquipped() is only the fallback. No
        // hold is armed when the deciding test finds the tool in hand.
        if (equipPointReadable ? atEquipZero : equipped)
        {
            return;
        }

        _swapPending = true;
        _resolvedTool = resolved;
        // The landing is looked for afresh, and a cancel stored before this tap is not replayed.
        _equipLandedFrame = -1;
        _hasStoredAbort = false;
        // The names are only worked out when debug logging is on.
        if (Plugin.DebugLogging)
        {
            _swapResolvedName = ItemNameOf(resolved);
            _swapHandName = HandItemName(interaction);
            Plugin.Log.LogInfo($"TapToWork: {_kind} swap hold armed, resolved tool {_swapResolvedName} is not in hand " +
                $"(!IsEquipped()={!equipped}, equip-point[0] mismatch={(equipPointReadable ? (!atEquipZero).ToString() : "unreadable")}). " +
                "The abort is swallowed and the game's own completion refused until the tool is equipped.");
        }
    }

    private static EquipmentItem ResolvedEquipment(Il2CppObjectBase session)
    {
        var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
        if (harvest != null)
        {
            return harvest._equippedEquipment;
        }
        var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
        if (build != null)
        {
            return build._equippedEquipment;
        }
        var repair = session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>();
        if (repair != null)
        {
            return repair._equippedEquipment;
        }
        var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
        if (anvil != null)
        {
            return anvil._equippedEquipment;
        }
        return null;
    }

    private static bool SafeIsEquipped(EquipmentItem item)
    {
        try
        {
            return item.IsEquipped();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: IsEquipped() for the swap hold threw {ex.GetType().Name}: {ex.Message}. " +
                "The item is read as in hand, so no swap hold is armed on this test.");
            // A throw reads as in hand, so a failed test never arms a hold.
            return true;
        }
    }

    // Whether equip point [0] holds the resolved tool. readable is false when the point
    // cannot be read.
    private static bool SwapToolInHandByEquipPoint(InteractionSession session, EquipmentItem resolved, out bool readable)
    {
        // Every early return leaves readable false, so the caller falls back to IsEquipped().
        readable = false;
        try
        {
            var agent = session.Agent?.TryCast<PlayerInteractionAgent>();
            if (agent == null)
            {
                return false;
            }
            var equipment = agent.GetEquipmentManager();
            if (equipment == null)
            {
                return false;
            }
            var points = equipment.equipPoints;
            if (points == null || points.Count == 0)
            {
                return false;
            }
            var inHand = points[0]._item;
            // An empty hand is a readable answer. It does not match, so a swap hold is armed.
            readable = true;
            // Identity is compared by native pointer, because two wrapper objects can wrap the
            // same native item.
            return inHand != null && inHand.Pointer == resolved.Pointer;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: reading equip point [0] for the swap hold threw {ex.GetType().Name}: " +
                $"{ex.Message}. The IsEquipped() test decides this tap instead.");
            readable = false;
            return false;
        }
    }

    /// <summary>
    /// This is for diagnostics only. It returns text on every path and never throws.
    /// </summary>
    private static string HandItemName(InteractionSession session)
    {
        try
        {
            if (session == null)
            {
                return "unknown, no session";
            }
            var agent = session.Agent?.TryCast<PlayerInteractionAgent>();
            if (agent == null)
            {
                return "unknown, no PlayerInteractionAgent";
            }
            var equipment = agent.GetEquipmentManager();
            if (equipment == null)
            {
                return "unknown, no EquipmentManager";
            }
            var points = equipment.equipPoints;
            if (points == null || points.Count == 0)
            {
                return "unknown, no equip points";
            }
            var inHand = points[0]._item;
            return inHand == null ? "an empty hand" : ItemNameOf(inHand);
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    private static string ItemNameOf(EquipmentItem item)
    {
        try
        {
            if (item == null)
            {
                return "nothing";
            }
            var info = item.info;
            return info == null ? "an item with no ItemInfo" : info.name;
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    // Rotates the billet of the armed anvil with the game's own RotateBillet when auto-rotate
    // is on and the die face just hit has no value yet.
    internal static void AutoRotateBillet(AnvilInteraction anvil)
    {
        if (!EasyKeyConfig.AutoRotateOn || !ArmedAnvilMatches(anvil))
        {
            return;
        }

        try
        {
            // None means the anvil allows no turn at all.
            var allowed = anvil.allowedRotationAxis;
            if (allowed == AnvilInteraction.DieRotationAxis.None)
            {
                return;
            }
            if (!anvil.HasHotIron || anvil.IsConsolidated)
            {
                return; // cold, or consolidated already
            }
            if (anvil._rotationRoutine != null)
            {
                return; // a rotate is still turning the die
            }
            var dieHandle = anvil.dieHandleTransform;
            if (dieHandle == null)
            {
                return;
            }
            var hotItem = anvil._hotItem;
            if (hotItem == null)
            {
                return;
            }
            var currentFace = CurrentDieFaceId(dieHandle);
            // A face that already has a positive value is not rotated away from.
            var faceValue = 0f;
            // A failed lookup and a value of 0 or below both let the rotate go ahead.
            if (hotItem.TryGetPropertyValue(ref currentFace, ref faceValue) && faceValue > 0f)
            {
                return;
            }

            // The last input starts at 1, so the first rotate after a Clear gets -1, the next 1,
            // then -1 again.
            var input = _autoRotateLastInput <= 0 ? 1 : -1;
            _autoRotateLastInput = input;
            var axis = ChooseRotationAxis(allowed, input);
            // The axis is passed by ref, so the log below shows its value after the game's call.
            anvil.RotateBillet(ref axis); // the game's own method
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"TapToWork: auto-rotated the billet on the finishing hit (axis {axis}), " +
                    "the game's own turn rule.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: auto-rotate threw {ex.GetType().Name}: {ex.Message}. " +
                "The rotate is left to the player.");
        }
    }

    /// <summary>
    /// The match is by the native pointer of the armed session's interaction. With nothing armed,
    /// no anvil matches.
    /// </summary>
    private static bool ArmedAnvilMatches(AnvilInteraction anvil)
    {
        if (anvil == null || !_armed || _session == null)
        {
            return false;
        }
        var running = _session.Interaction;
        return running != null && running.Pointer == anvil.Pointer;
    }

    // A single allowed axis is used as it is; otherwise the turn alternates between two axes.
    private static AnvilInteraction.DieRotationAxis ChooseRotationAxis(
        AnvilInteraction.DieRotationAxis allowed, int rotateInput)
    {
        if (allowed == AnvilInteraction.DieRotationAxis.X ||
            allowed == AnvilInteraction.DieRotationAxis.Y ||
            allowed == AnvilInteraction.DieRotationAxis.Z)
        {
            return allowed;
        }
        // This covers any allowed value that is not a single axis. A positive input turns about X
        // and a negative one about Z, so the first rotate after a Clear turns about Z.
        return rotateInput > 0 ? AnvilInteraction.DieRotationAxis.X : AnvilInteraction.DieRotationAxis.Z;
    }

    // The id of the die face pointing most nearly up or down, by the die's up, right and
    // forward axes.
    private static int CurrentDieFaceId(Transform die)
    {
        var upDot = Vector3.Dot(die.up, Vector3.up);
        var rightDot = Vector3.Dot(die.right, Vector3.up);
        var forwardDot = Vector3.Dot(die.forward, Vector3.up);
        var upAbs = Math.Abs(upDot);
        var rightAbs = Math.Abs(rightDot);
        var forwardAbs = Math.Abs(forwardDot);
        // Only a strict maximum wins a branch. A tie falls through to forward: with the die tilted
        // 45° between up and right and forward level, upAbs and rightAbs are both about 0.707, and
        // the result is 1028 or 1029.
        if (upAbs > rightAbs && upAbs > forwardAbs)
        {
            // A dot of exactly 0 counts as the lower side. An upright die (upDot 1) gives 1024,
            // and an upside-down one (upDot -1) gives 1025.
            return 1024 + (upDot <= 0 ? 1 : 0);
        }
        if (rightAbs > upAbs && rightAbs > forwardAbs)
        {
            return 1026 + (rightDot <= 0 ? 1 : 0);
        }
        return 1028 + (forwardDot <= 0 ? 1 : 0);
    }

    // Once the piece is consolidated: quench it through the trough when auto-quench is on,
    // otherwise finish the anvil work.
    internal static void AutoQuenchOrStop(AnvilInteraction anvil)
    {
        if (!ArmedAnvilMatches(anvil))
        {
            return;
        }

        try
        {
            // This may be reached before consolidation. It is then a no-op until the piece is
            // consolidated.
            if (!anvil.IsConsolidated)
            {
                return;
            }
            // Quenching needs a trough. Without one, the piece is finished in place even with
            // auto-quench on.
            if (EasyKeyConfig.AutoQuenchOn && anvil.troughInteraction != null)
            {
                anvil.SendToQuenching(_session.Agent);
                if (Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo("TapToWork: auto-quenched the finished piece, which ends the session.");
                }
            }
            else
            {
                // This is cleared before Finish, so it is already false while the game ends the
                // session.
                _anvilHoldActive = false;
                anvil.Finish(_session.Agent, InteractionSessionState.Completed);
                if (Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo("TapToWork: piece complete, stopped the work; quench it manually.");
                }
            }
            // This runs after both the quench and the finish. If either call throws, the toggle
            // stays armed.
            Clear();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: auto-quench or stop threw {ex.GetType().Name}: {ex.Message}. " +
                "Left to the player.");
        }
    }

    private static void Promote(InteractionSession self)
    {
        // Only a tap whose match check the game accepted is promoted.
        var accepted = _matchTargetAccepted;
        // The acceptance is consumed here, so one accepted match check promotes at most once.
        _matchTargetAccepted = false;
        if (!accepted)
        {
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"TapToWork: the {_kind} tap is not promoted, because the game did not accept a " +
                    "match target for it. The stock path runs unchanged and this tap needs the key held.");
            }
            return;
        }

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} promoting, calling the session's own match-target callback " +
                $"with success=true {SincePress()} after the tap, with the key still down, on interaction instance " +
                $"{InteractionIdentity(self)}. " +
                $"Distance to matchTargetPos: {MatchTargetDistance(self)}. Equipped: {EquippedItem(self)}. " +
                "The game's own completion arrives about a quarter second later and is refused.");
        }
        // The pointer is set before the callback runs and zeroed when no callback is known or the
        // callback throws. Repromote only fires while it is non-zero.
        _promotedPointer = self.Pointer;

        try
        {
            _inPromotion = true;
            if (!CallMatchTargetCallback(self))
            {
                _promotedPointer = IntPtr.Zero;
                Plugin.Log.LogWarning($"TapToWork: the {_kind} session has no match-target callback Easy Key " +
                    "knows, so the tap is left to the game.");
            }
        }
        catch (Exception ex)
        {
            _promotedPointer = IntPtr.Zero;
            Plugin.Log.LogError($"TapToWork: the {_kind} match-target callback threw {ex.GetType().Name}: " +
                $"{ex.Message}. Nothing is retried, and the game's own completion is left to run.");
        }
        finally
        {
            // The reset is in finally, so a throwing callback cannot leave later game calls
            // looking like Easy Key's own.
            _inPromotion = false;
        }
    }

    private static void Repromote()
    {
        if (_session == null || _promotedPointer == IntPtr.Zero)
        {
            return;
        }

        try
        {
            _inPromotion = true;
            // The result is ignored here. A non-zero promoted pointer already means Promote found
            // a callback for this session.
            CallMatchTargetCallback(_session);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: re-promoting the {_kind} session on a bridge frame threw " +
                $"{ex.GetType().Name}: {ex.Message}. The bridge carries on.");
        }
        finally
        {
            _inPromotion = false;
        }
    }

    // Each session kind has its own success callback: Harvest, Build, Repair and Anvil are
    // _OnMatchTarget, Gather is OnEnd and Fire is _OnMatchTargetEnd.
    private static bool CallMatchTargetCallback(Il2CppObjectBase session)
    {
        var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
        if (harvest != null)
        {
            harvest._OnMatchTarget(true);
            return true;
        }
        var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
        if (gather != null)
        {
            gather.OnEnd(true);
            return true;
        }
        var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
        if (build != null)
        {
            build._OnMatchTarget(true);
            return true;
        }
        var repair = session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>();
        if (repair != null)
        {
            repair._OnMatchTarget(true);
            return true;
        }
        var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
        if (fire != null)
        {
            fire._OnMatchTargetEnd(true);
            return true;
        }
        var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
        if (anvil != null)
        {
            anvil._OnMatchTarget(true);
            return true;
        }
        return false;
    }

    private static void OnSwitchChanged(EasyKeySwitch which, bool on)
    {
        // Turning a switch ON never ends a running session.
        if (on || !_armed)
        {
            return;
        }
        // Turning tool swap off only ends a session while its swap hold is still pending.
        if (which == EasyKeySwitch.TapToolSwap)
        {
            if (_swapPending)
            {
                FallbackEnd($"{which} turned off");
            }
            return;
        }
        // The anvil kind answers to AutoWorkshopsOn. A kind with no switch maps to null, never
        // matches, and so is left running.
        if (KindSwitch(_kind) != which)
        {
            return;
        }

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {which} turned off, the {_kind} session is stopped.");
        }

        // Turning the kind's switch off while its work is still running replays the stored cancel.
        if (SessionStillRunning())
        {
            ReplayStoredAbort(_kind + " (switch turned off)");
        }
        // The toggle is cleared whether or not a cancel was replayed.
        Clear();
    }

    // True only while the action has started and the game still holds the session.
    private static bool SessionStillRunning()
    {
        // Both reads must succeed. A failed read counts as not running, and the session is then
        // only disarmed.
        return _session != null
            && TryActionStarted(_session, out var started) && started
            && TryTouched(_session, out var touched) && touched;
    }

    private static bool ReplayStoredAbort(string what)
    {
        // False means nothing was replayed. The callers handle that case themselves.
        if (_session == null || !_hasStoredAbort)
        {
            return false;
        }

        var harvest = _session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
        var gather = _session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
        var build = _session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
        var repair = _session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>();
        var fire = _session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
        var anvil = _session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
        // An unknown session kind replays nothing. The caller then decides whether to clear.
        if (harvest == null && gather == null && build == null && repair == null && fire == null && anvil == null)
        {
            return false;
        }

        try
        {
            // This flag is raised around the call, so hooks on the cancel can tell a replay from
            // the player's own cancel.
            _replayingAbort = true;
            if (harvest != null)
            {
                harvest._OnPlayerAbort(_storedAbortContext);
            }
            else if (gather != null)
            {
                gather.OnGatherCanceled(_storedAbortContext);
            }
            else if (build != null)
            {
                build.OnBuildCanceled(_storedAbortContext);
            }
            else if (repair != null)
            {
                repair._OnBuildCanceled(_storedAbortContext);
            }
            else if (fire != null)
            {
                fire.OnFireCanceled(_storedAbortContext);
            }
            else if (anvil != null)
            {
                anvil._AbortHammeringInput(_storedAbortContext);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"TapToWork: replaying the {what} cancel threw {ex.GetType().Name}: {ex.Message}. " +
                "The toggle is cleared and the session is left to the game's unfocus release.");
            // The toggle is cleared here and the method still returns true. FallbackEnd then does
            // not clear a second time.
            Clear();
        }
        finally
        {
            _replayingAbort = false;
        }
        return true;
    }

    // Called from EasyKeyTool.Update.
    internal static void Tick()
    {
        // With the master switch off, nothing ticks and all state is left as it stands.
        if (!EasyKeyConfig.MasterEnabled)
        {
            return;
        }
        if (_bridging)
        {
            TickBridge();
        }
        // The bridge runs first, so a Clear it makes is seen at once by the drink stop and the
        // watch. Both return when nothing is armed.
        TickDrinkStop();
        WatchAction();
    }

    // The drink thirst-full auto-stop: once the armed drink has started and the water reads
    // full, the drink is stopped as a second tap would stop it.
    private static void TickDrinkStop()
    {
        // A stop already requested, or a failed water read, keeps this from firing again for the
        // session.
        if (!_armed || _stopRequested || _waterWatchLost || _session == null)
        {
            return;
        }

        PlayerGatherInteractionConfig.PlayerGatherInteractionSession gather;
        try
        {
            gather = _session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
            if (gather == null || gather._gatherMode != PlayerGatherInteractionConfig.PlayerGatherInteractionSession.GatherMode.Drink)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            _waterWatchLost = true;
            Plugin.Log.LogWarning($"TapToWork: reading the drink session's gather mode for the thirst-full " +
                $"auto-stop threw {ex.GetType().Name}: {ex.Message}. The auto-stop is off for this session; " +
                "a second tap still stops the drink.");
            return;
        }

        if (!TryActionStarted(_session, out var started) || !started)
        {
            return;
        }

        if (!WaterFull(out var reading))
        {
            return;
        }
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: drink auto-stop, water reads {reading}, {SincePress()} after the tap.");
        }

        if (!_hasStoredAbort)
        {
            // No cancel is stored while the key is still down: a stop is requested and the
            // release ends the drink.
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo("TapToWork: the drink key is still down, so no cancel is stored. A stop is " +
                    "requested and its release will pass through to end the drink.");
            }
            StopRequested(_session);
            return;
        }

        AutoStopDrink();
    }

    // Reads the local player's normalized water through the game's GetNormalizedWater.
    private static bool WaterFull(out string reading)
    {
        reading = "unknown";
        try
        {
            var localCharacter = AskaShared.Game.LocalPlayerTool.LocalCharacter;
            if (localCharacter == null)
            {
                return LoseWaterWatch("no local Character");
            }
            var playerCharacter = localCharacter.TryCast<PlayerCharacter>();
            if (playerCharacter == null)
            {
                return LoseWaterWatch("the local Character is not a PlayerCharacter");
            }
            var survival = playerCharacter.GetPlayerSurvival();
            if (survival == null)
            {
                return LoseWaterWatch("the PlayerCharacter has no PlayerSurvival");
            }

            var normalized = survival.GetNormalizedWater();
            var water = survival._waterVAttr;
            var waterText = water == null
                ? "no _waterVAttr"
                : $"{water.GetValue():0.###}/{water.max:0.###} (normalized {water.GetNormalizedValue():0.###})";
            reading = $"GetNormalizedWater()={normalized:0.###}, _waterVAttr={waterText}";
            // For example, 99/100 reads 0.99 and stops the drink, while 98.9/100 reads 0.989 and
            // does not.
            return normalized >= DrinkFullNormalized;
        }
        catch (Exception ex)
        {
            return LoseWaterWatch("the read threw " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // A failed read ends the watch for this session; the second tap still stops the drink.
    private static bool LoseWaterWatch(string why)
    {
        _waterWatchLost = true;
        Plugin.Log.LogWarning($"TapToWork: the drink thirst-full water read failed - {why}. The auto-stop is " +
            "off for this session; a second tap still stops the drink.");
        // This returns false, so a failed read never stops the drink.
        return false;
    }

    // Replays the stored cancel, and clears the toggle if the cancel did not end the session.
    private static void AutoStopDrink()
    {
        // This pointer is snapshotted first. If the toggle is still armed on the same pointer
        // after the replay, the cancel did not end this session.
        var pointer = _sessionPointer;
        ReplayStoredAbort("drink (thirst-full auto-stop)");
        if (_armed && _sessionPointer == pointer)
        {
            Plugin.Log.LogWarning("TapToWork: the replayed drink cancel did not reach Ended() - the toggle is " +
                "still armed on this session after the auto-stop, so it is cleared.");
            Clear();
        }
    }

    private static void TickBridge()
    {
        // If the session object is gone, there is nothing to watch.
        if (_session == null)
        {
            _bridging = false;
            return;
        }

        // The action is on: the bridge has done its job and the ordinary watch carries on.
        if (!TryActionStarted(_session, out var started))
        {
            _bridging = false;
            return;
        }
        if (started)
        {
            _bridging = false;
            if (_swapPending)
            {
                // The hold is over the moment the action starts.
                if (Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo($"TapToWork: {_kind} swap hold satisfied, the {_kind} action started " +
                        $"{SincePress()} after the tap. The press is now a swallowed tap: the toggle stays armed " +
                        "and a second tap stops it.");
                }
                ClearSwapState();
            }
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"TapToWork: {_kind} action started {SincePress()} and " +
                    $"{_bridgeFrames} frame(s) after the tap.");
            }
            return;
        }
        if (!TryTouched(_session, out var touched) || !touched)
        {
            // The game has released the session. Leave it to the game and clear the toggle,
            // so the next tap is a fresh first tap.
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"TapToWork: the game has released the {_kind} session {SincePress()} and " +
                    $"{_bridgeFrames} frame(s) " +
                    "after the tap, with no action started. The bridge stops rather than touching it again, and " +
                    "the toggle is cleared, so the next tap is a fresh first tap.");
            }
            Clear();
            return;
        }

        // The swap hold has its own time limit.
        if (_swapPending)
        {
            TickSwapHold();
            return;
        }

        // The bridge deadline uses Time.time, which is scaled game time, while the swap hold
        // measures real time from the press. A pause or a changed time scale stretches only the
        // bridge.
        if (Time.time >= _bridgeUntil)
        {
            Plugin.Log.LogWarning($"TapToWork: {_kind} nothing started within {BridgeSeconds:0.00} s and " +
                $"{_bridgeFrames} frame(s) of the tap. The toggle is cleared, so the next tap is a fresh first " +
                "tap.");
            Clear();
            return;
        }

        // Each live bridge frame replays the match-target success and re-touches the session until
        // the action starts, the game releases it, or the deadline passes.
        _bridgeFrames++;
        Repromote();
        if (!Engage())
        {
            _bridging = false;
        }
    }

    private static void TickSwapHold()
    {
        // Build and repair sessions are polled for the tool landing in hand.
        if (_equipLandedFrame < 0 && _session != null)
        {
            if (_session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>() != null ||
                _session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>() != null)
            {
                PollEquipLanded();
            }
        }

        // Once the tool has landed, the frame budget replaces the time limit. For example, a
        // landing on frame 100 with no action by frame 103 ends the hold.
        if (_equipLandedFrame >= 0)
        {
            // The tool is in hand; the action must start within a few frames.
            if (Time.frameCount - _equipLandedFrame >= SwapStartFrames)
            {
                FallbackEnd($"the tool was equipped but the action did not start within {SwapStartFrames} frame(s)");
            }
            return;
        }

        // For example, with the key pressed at 10.000 s real time, the hold ends at 10.600 s or
        // later.
        if ((Time.realtimeSinceStartup - _pressStart) * 1000f >= SwapHoldMilliseconds)
        {
            FallbackEnd($"the tool was not equipped within {SwapHoldMilliseconds} ms of the tap");
        }
    }

    // Notes the frame on which equip point [0] first holds the resolved tool.
    private static void PollEquipLanded()
    {
        if (_resolvedTool == null)
        {
            return;
        }

        // A landing only counts when the point was readable and holds the resolved tool.
        if (!SwapToolInHandByEquipPoint(_session, _resolvedTool, out var readable) || !readable)
        {
            return;
        }

        _equipLandedFrame = Time.frameCount;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"TapToWork: {_kind} swap hold, the resolved tool {ItemNameOf(_resolvedTool)} is in " +
                $"hand {SincePress()} after the tap. " +
                $"The bridge waits up to {SwapStartFrames} frame(s) for the action to start.");
        }
    }

    // Ends the swap hold by replaying the game's own stored cancel, or clears the toggle when
    // there is none.
    private static void FallbackEnd(string why)
    {
        var inAction = false;
        // This read only feeds the log line.
        var readable = _session != null && TryActionStarted(_session, out inAction);
        Plugin.Log.LogWarning($"TapToWork: swap hold ended, the game's own cancel is replayed. {why}. " +
            $"equip landed={(_equipLandedFrame >= 0 ? $"frame {_equipLandedFrame} (now {Time.frameCount})" : "no")}, " +
            $"startedAction={(readable ? (inAction ? "non-empty" : "empty") : "unreadable")}.");

        if (ReplayStoredAbort("swap-hold"))
        {
            return;
        }

        // No captured cancel to replay: the session is left to the game.
        Plugin.Log.LogWarning("TapToWork: the swap hold has no captured cancel to replay, so the session is left " +
            "to the game's unfocus release and the toggle is cleared.");
        Clear();
    }

    private static void ClearSwapState()
    {
        _swapPending = false;
        _resolvedTool = null;
        _equipLandedFrame = -1;
        // Clearing the swap state also drops any stored cancel.
        _hasStoredAbort = false;
        _swapHandName = null;
        _swapResolvedName = null;
    }

    // Logs when the game starts or stops the armed action, up to MaxActionLines times.
    private static void WatchAction()
    {
        // Logging stops after MaxActionLines transitions or after the first failed read, until the
        // next Clear.
        if (!_armed || _watchLost || _session == null || _actionTransitions >= MaxActionLines)
        {
            return;
        }
        if (!TryActionStarted(_session, out var running))
        {
            _watchLost = true;
            return;
        }
        // Only changes are logged. The running flag starts false, so the first start after arming
        // is logged once.
        if (running == _actionRunning)
        {
            return;
        }

        _actionRunning = running;
        _actionTransitions++;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(running
                ? $"TapToWork: the game reports a {_kind} action RUNNING, {SincePress()} after the tap."
                : $"TapToWork: the game reports the {_kind} action STOPPED, {SincePress()} after the tap, and Easy Key " +
                  "did not end it. The target being used up and a finished cycle both end it this way. The toggle " +
                  "stays armed, so the next tap on this same session is read as a stop.");
        }
    }

    private static bool TryActionStarted(Il2CppObjectBase session, out bool started)
    {
        try
        {
            started = ActionStarted(session);
            return true;
        }
        catch (Exception ex)
        {
            started = false;
            Plugin.Log.LogWarning($"TapToWork: reading the {_kind} session's started-action field threw " +
                $"{ex.GetType().Name}: {ex.Message}. Easy Key has stopped watching this session; the toggle is unchanged.");
            return false;
        }
    }

    private static bool TryTouched(Il2CppObjectBase session, out bool touched)
    {
        // Every failure path leaves touched false, and callers treat that as released.
        touched = false;
        try
        {
            var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            if (harvest != null)
            {
                touched = harvest._touched;
                return true;
            }
            var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
            if (gather != null)
            {
                touched = gather._touched;
                return true;
            }
            var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
            if (build != null)
            {
                touched = build._touched;
                return true;
            }
            var repair = session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>();
            if (repair != null)
            {
                touched = repair._touched;
                return true;
            }
            var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
            if (fire != null)
            {
                touched = fire._touched;
                return true;
            }
            var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
            if (anvil != null)
            {
                touched = anvil._touched;
                return true;
            }
            Plugin.Log.LogWarning($"TapToWork: the {_kind} session is not a harvest, gather, build, repair, fire or " +
                "anvil session, so Easy Key cannot read whether the game still holds it. The bridge stops rather " +
                "than touching it again.");
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"TapToWork: reading the {_kind} session's _touched field threw " +
                $"{ex.GetType().Name}: {ex.Message}. The bridge stops rather than touching it again.");
            return false;
        }
    }

    private static string SincePress()
    {
        // This is real time since the press. For example, 0.1234 s prints as "123 ms".
        return $"{(Time.realtimeSinceStartup - _pressStart) * 1000f:0} ms";
    }

    private static string PressDescription()
    {
        var held = (Time.realtimeSinceStartup - _pressStart) * 1000f;
        // For example, 149 ms is a tap and 150 ms is a hold.
        return $"a {held:0} ms press ({(held < TapMilliseconds ? "a tap" : "a HOLD, not a tap")})";
    }

    // Touches the session when the game no longer holds it. False when Touch() threw and the
    // toggle was cleared.
    private static bool Engage()
    {
        // A failed read or a session the game still holds both count as engaged, so Touch() is
        // only called on a session the game has released. A throw clears the whole toggle.
        if (!TryTouched(_session, out var touched) || touched)
        {
            return true;
        }

        try
        {
            _session.Touch();
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"TapToWork: {_kind} Touch() threw {ex.GetType().Name}: {ex.Message}. " +
                "The toggle is cleared and the interaction is left to the game.");
            Clear();
            return false;
        }
    }

    /// <summary>
    /// This resets every field to its first-tap state, including the swap-hold state.
    /// </summary>
    private static void Clear()
    {
        _session = null;
        _sessionPointer = IntPtr.Zero;
        _kind = null;
        _armed = false;
        _stopRequested = false;
        _bridging = false;
        _bridgeFrames = 0;
        _actionRunning = false;
        _actionTransitions = 0;
        _watchLost = false;
        _waterWatchLost = false;
        _promotedPointer = IntPtr.Zero;
        _matchTargetAccepted = false;
        _anvilHoldActive = false;
        _anvilHoldActionPointer = IntPtr.Zero;
        // The rotate direction resets with the session, so every new session turns the same way
        // first.
        _autoRotateLastInput = 1;
        ClearSwapState();
    }

    private static bool ActionStarted(Il2CppObjectBase session)
    {
        var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
        if (harvest != null)
        {
            // Harvest, gather and anvil keep the started action as a string, where null and empty
            // both mean none. Build and repair keep a bool, and fire needs both flags set.
            return !string.IsNullOrEmpty(harvest._startedAction);
        }
        var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
        if (gather != null)
        {
            return !string.IsNullOrEmpty(gather._actionStarted);
        }
        var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
        if (build != null)
        {
            return build._actionStarted;
        }
        var repair = session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>();
        if (repair != null)
        {
            return repair._actionStarted;
        }
        var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
        if (fire != null)
        {
            return fire._isInteracting && fire._targetMatched;
        }
        var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
        // Any other session reads as not started instead of throwing.
        return anvil != null && !string.IsNullOrEmpty(anvil._startedAction);
    }

    internal static string InteractionIdentity(InteractionSession session)
    {
        if (session == null)
        {
            return "unknown (no session)";
        }

        try
        {
            var interaction = session.Interaction;
            if (interaction == null)
            {
                return "unknown (the session has no interaction)";
            }

            string id;
            string objectName;
            try
            {
                id = interaction.GetInstanceID().ToString();
            }
            catch (Exception ex)
            {
                id = "unreadable (" + ex.GetType().Name + ")";
            }
            try
            {
                var gameObject = interaction.gameObject;
                objectName = gameObject != null ? gameObject.name : "no GameObject";
            }
            catch (Exception ex)
            {
                objectName = "no live GameObject (" + ex.GetType().Name + ")";
            }
            return id + " on '" + objectName + "'";
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    private static string MatchTargetDistance(InteractionSession session)
    {
        try
        {
            var interaction = session.Interaction;
            if (interaction == null)
            {
                return "unknown, the session has no interaction";
            }
            var harvest = interaction.TryCast<HarvestInteraction>();
            if (harvest == null)
            {
                return "not applicable, the interaction is not a HarvestInteraction";
            }
            var target = harvest.matchTargetPos;
            if (target == null)
            {
                return "none, this target sets no matchTargetPos";
            }
            var agent = session.Agent?.TryCast<PlayerInteractionAgent>();
            if (agent == null)
            {
                return "unknown, the session has no PlayerInteractionAgent to measure from";
            }
            return $"{Vector3.Distance(agent.transform.position, target.position):0.00} m";
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    private static string EquippedItem(Il2CppObjectBase session)
    {
        try
        {
            var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            if (harvest == null)
            {
                return "not applicable, this is not a harvest session";
            }
            var equipped = harvest._equippedEquipment;
            if (equipped == null)
            {
                return "nothing";
            }
            var info = equipped.info;
            return info == null ? "an equipped item with no ItemInfo" : info.name;
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    internal static EasyKeySwitch? KindSwitch(string kind)
    {
        switch (kind)
        {
            case "harvest":
                return EasyKeySwitch.TapHarvest;
            case "gather":
                return EasyKeySwitch.TapGather;
            case "drink":
                return EasyKeySwitch.TapDrink;
            case "fire":
                return EasyKeySwitch.TapFire;
            case "build":
                return EasyKeySwitch.TapBuild;
            case "repair":
                return EasyKeySwitch.TapRepair;
            case "anvil":
                return EasyKeySwitch.AutoWorkshops;
            default:
                return null;
        }
    }

    internal static bool KindOn(string kind)
    {
        // The kind must be one that KindSwitch maps. For any other, the null switch makes .Value
        // throw InvalidOperationException.
        return EasyKeyConfig.IsOn(KindSwitch(kind).Value);
    }

    private static string Kind(Il2CppObjectBase session)
    {
        if (session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>() != null)
        {
            return "harvest";
        }
        var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
        if (gather != null)
        {
            try
            {
                return gather._gatherMode == PlayerGatherInteractionConfig.PlayerGatherInteractionSession.GatherMode.Drink
                    ? "drink"
                    : "gather";
            }
            catch (Exception)
            {
                // If the mode cannot be read, the session is treated as plain gathering.
                return "gather";
            }
        }
        if (session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>() != null)
        {
            return "build";
        }
        if (session.TryCast<PlayerRepairInteractionConfig.PlayerRepairInteractionSession>() != null)
        {
            return "repair";
        }
        if (session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>() != null)
        {
            return "fire";
        }
        if (session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>() != null)
        {
            return "anvil";
        }
        // Other sessions get their type name, and KindSwitch maps that to null.
        return session.GetType().Name;
    }
}
