/*
 * Keeps one interaction session (harvest, gather or drink, build, fire or anvil) working after a
 * short key tap. It does this by calling the session's own match-target callback, then re-calling
 * it and touching the session each frame until the game reports an action started. ArmPromotion
 * and NoteMatchTargetResult work as a pair within one frame to record whether the game accepted a
 * match target, and Promote consumes that result once. Tick runs every frame in a fixed order:
 * bridge, drink auto-stop, action watch. A swap hold waits for the resolved tool to reach the hand
 * and replays a stored cancel if it never does. All state lives in static fields that Clear
 * returns to a fresh first-tap state, and nearly every game read is wrapped so that a failure logs
 * and falls back rather than throwing.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.InputSystem;
using SandSailorStudio.Inventory;
using SSSGame;
using AskaShared.Game;

namespace AskaEasyKey.Older
{
    internal static partial class TapToWork
    {
        /// <summary>
        /// Starts a one-frame window in which a match-target result is recorded. The flag for
        /// accepted targets is reset here, so only a result noted after this call can count.
        /// </summary>
        internal static void ArmPromotion(object session)
        {
            // Any argument that is not an InteractionSession is ignored.
            var abstractSession = session as InteractionSession;
            if (abstractSession == null) return;
            // The window is skipped only when all three hold: the toggle is armed, this is the
            // same native session, and its action reads as started. If the started read fails,
            // arming still goes ahead.
            if (_armed && abstractSession.Pointer == _sessionPointer && TryActionStarted(abstractSession, out var started) && started) return;
            _promoteArmed = true;
            _promoteArmedFrame = Time.frameCount;
            _matchTargetAccepted = false;
        }

        /// <summary>
        /// Consumes the arm exactly once: the first result after ArmPromotion disarms it. The
        /// result is kept only if it arrives in the same frame. For example, armed on frame 500 and
        /// noted on frame 501 means the window closes and acceptance stays false.
        /// </summary>
        internal static void NoteMatchTargetResult(bool result)
        {
            if (!_promoteArmed) return;
            _promoteArmed = false;
            if (Time.frameCount != _promoteArmedFrame) return;
            _matchTargetAccepted = result;
        }

        /// <summary>
        /// Arms the swap hold only when the tool resolved by the session is not in hand. Equip
        /// point 0 decides when it can be read, and IsEquipped() decides only when it cannot.
        /// </summary>
        static void EvaluateSwapHold(Il2CppObjectBase session)
        {
            var interaction = session.TryCast<InteractionSession>();
            EquipmentItem resolved;
            try
            {
                // Only harvest, build and anvil sessions resolve a tool. Gather and fire give null
                // and return on the next check.
                resolved = ResolvedEquipment(session);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"TapToWork: reading _equippedEquipment for the swap hold threw {e.GetType().Name}: {e.Message}. "
                    + "No swap hold is armed for this tap.");
                return;
            }
            if (resolved == null) return;

            // Read on every path so that its value appears in the log line, even when the
            // equip-point test decides.
            var equipped = SafeIsEquipped(resolved);

            var inHand = SwapToolInHandByEquipPoint(interaction, resolved, out var handReadable);
            // Readable hand: arm only if the tool is not at point 0, even when IsEquipped() says
            // false. Unreadable hand: arm only if IsEquipped() is false. Because SafeIsEquipped
            // reports true on failure, two failed reads never arm.
            if (!(handReadable ? !inHand : !equipped)) return;

            _swapPending = true;
            _resolvedTool = resolved;
            // -1 marks the equip as not yet landed. The stored-abort flag is dropped so that only
            // a cancel stored after arming counts as replayable in FallbackEnd.
            _equipLandedFrame = -1;
            _hasStoredAbort = false;
            _swapResolvedName = ItemNameOf(resolved);
            _swapHandName = HandItemName(interaction);
            Plugin.Log.LogInfo(
                $"TapToWork: {_kind} swap hold armed, resolved tool {_swapResolvedName} is not in hand "
                + $"(!IsEquipped()={!equipped}, equip-point[0] mismatch={(handReadable ? (!inHand).ToString() : "unreadable")}). "
                + "The abort is swallowed and the game's own completion refused until the tool is equipped.");
        }

        /// <summary>
        /// Returns the tool each supported session holds in _equippedEquipment, trying harvest,
        /// then build, then anvil. Field reads may throw, so callers catch.
        /// </summary>
        static EquipmentItem ResolvedEquipment(Il2CppObjectBase session)
        {
            var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            if (harvest != null) return harvest._equippedEquipment;
            var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
            if (build != null) return build._equippedEquipment;
            var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
            if (anvil != null) return anvil._equippedEquipment;
            return null;
        }

        /// <summary>
        /// On failure this reports the item as equipped. On the IsEquipped-only path that means no
        /// swap hold.
        /// </summary>
        static bool SafeIsEquipped(EquipmentItem item)
        {
            try
            {
                return item.IsEquipped();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: IsEquipped() for the swap hold threw {e.GetType().Name}: {e.Message}. The item is read as in hand, so no swap hold is armed on this test.");
                return true;
            }
        }

        /// <summary>
        /// Compares native pointers, so it matches only this exact item instance at equip point 0,
        /// not just an item of the same type. readable becomes true only once point 0 itself is
        /// reached; an empty point 0 then reads as readable and not in hand.
        /// </summary>
        static bool SwapToolInHandByEquipPoint(InteractionSession session, EquipmentItem resolved, out bool readable)
        {
            readable = false;
            try
            {
                var agent = session.Agent == null ? null : session.Agent.TryCast<PlayerInteractionAgent>();
                // Any early return leaves readable false, which hands the decision back to
                // IsEquipped().
                if (agent == null) return false;
                var manager = agent.GetEquipmentManager();
                if (manager == null) return false;
                var points = manager.equipPoints;
                if (points == null || points.Count == 0) return false;
                var item = points[0]._item;
                readable = true;
                return item != null && item.Pointer == resolved.Pointer;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: reading equip point [0] for the swap hold threw {e.GetType().Name}: {e.Message}. The IsEquipped() test decides this tap instead.");
                readable = false;
                return false;
            }
        }

        /// <summary>
        /// Gives text for log lines only. Each missing link returns a reason string instead of
        /// throwing.
        /// </summary>
        static string HandItemName(InteractionSession session)
        {
            try
            {
                if (session == null) return "unknown, no session";
                var agent = session.Agent == null ? null : session.Agent.TryCast<PlayerInteractionAgent>();
                if (agent == null) return "unknown, no PlayerInteractionAgent";
                var manager = agent.GetEquipmentManager();
                if (manager == null) return "unknown, no EquipmentManager";
                var points = manager.equipPoints;
                if (points == null || points.Count == 0) return "unknown, no equip points";
                var item = points[0]._item;
                // A null item at point 0 is a known empty hand, not a failed read.
                return item == null ? "an empty hand" : ItemNameOf(item);
            }
            catch (Exception e)
            {
                return "unknown (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Never throws. A null item gives "nothing", and a missing ItemInfo has its own text.
        /// </summary>
        static string ItemNameOf(EquipmentItem item)
        {
            try
            {
                if (item == null) return "nothing";
                var info = item.info;
                return info == null ? "an item with no ItemInfo" : info.name;
            }
            catch (Exception e)
            {
                return "unknown (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Runs only when auto-rotate is enabled and the anvil belongs to the armed session. It
        /// returns without rotating if no axis is allowed, there is no hot iron, the piece is
        /// consolidated, a rotation routine is already running, or the die or hot item is missing.
        /// </summary>
        internal static void AutoRotateBillet(AnvilInteraction anvil)
        {
            if (!EasyKeyConfig.AutoRotateOn || !ArmedAnvilMatches(anvil)) return;
            try
            {
                var allowed = anvil.allowedRotationAxis;
                if (allowed == AnvilInteraction.DieRotationAxis.None) return;
                if (!anvil.HasHotIron || anvil.IsConsolidated) return;
                if (anvil._rotationRoutine != null) return;
                var die = anvil.dieHandleTransform;
                if (die == null) return;
                var item = anvil._hotItem;
                if (item == null) return;
                // The id from the die's current orientation is the key passed to
                // TryGetPropertyValue.
                int faceId = CurrentDieFaceId(die);
                float progress = 0f;
                // A face that already shows progress is left alone. A failed lookup or zero
                // progress lets the rotate go ahead.
                if (item.TryGetPropertyValue(ref faceId, ref progress) && progress > 0f) return;

                // Alternates the direction on each rotate. After Clear the value is 1, so the
                // first rotate uses -1, the next +1, then -1 again.
                int rotate = _autoRotateLastInput <= 0 ? 1 : -1;
                _autoRotateLastInput = rotate;
                // The axis is passed by ref, so the log shows whatever RotateBillet leaves in it.
                var axis = ChooseRotationAxis(allowed, rotate);
                anvil.RotateBillet(ref axis);
                Plugin.Log.LogInfo($"TapToWork: auto-rotated the billet on the finishing hit (axis {axis}), the game's own turn rule.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: auto-rotate threw {e.GetType().Name}: {e.Message}. The rotate is left to the player.");
            }
        }

        /// <summary>
        /// Matches by native pointer between the armed session's interaction and this anvil. It is
        /// false whenever nothing is armed.
        /// </summary>
        static bool ArmedAnvilMatches(AnvilInteraction anvil)
        {
            if (anvil == null || !_armed || _session == null) return false;
            var interaction = _session.Interaction;
            return interaction != null && interaction.Pointer == anvil.Pointer;
        }

        /// <summary>
        /// An allowed value of ForwardOne, BackOne or TwoSides is returned as it is. Any other
        /// allowed value picks BackOne for input of 0 or less and ForwardOne otherwise.
        /// </summary>
        static AnvilInteraction.DieRotationAxis ChooseRotationAxis(AnvilInteraction.DieRotationAxis allowed, int rotateInput)
        {
            if (allowed == AnvilInteraction.DieRotationAxis.ForwardOne
                || allowed == AnvilInteraction.DieRotationAxis.BackOne
                || allowed == AnvilInteraction.DieRotationAxis.TwoSides)
                return allowed;
            if (rotateInput <= 0) return AnvilInteraction.DieRotationAxis.BackOne;
            return AnvilInteraction.DieRotationAxis.ForwardOne;
        }

        /// <summary>
        /// Finds which local die axis is most vertical, using its dot product with world up. It
        /// returns 1024 for up, 1026 for right or 1028 for forward, plus 1 when that axis points
        /// down or lies level. Example: right pointing straight down gives right=-1, which returns
        /// 1027.
        /// </summary>
        static int CurrentDieFaceId(Transform die)
        {
            float up = Vector3.Dot(die.up, Vector3.up);
            float right = Vector3.Dot(die.right, Vector3.up);
            float forward = Vector3.Dot(die.forward, Vector3.up);
            float upMagnitude = Math.Abs(up);
            float rightMagnitude = Math.Abs(right);
            float forwardMagnitude = Math.Abs(forward);
            // The comparisons are strict, so ties fall through. For example, up=right=0.7 and
            // forward=0 reaches the forward branch and returns 1029.
            if (upMagnitude > rightMagnitude && upMagnitude > forwardMagnitude)
                return 1024 + (up <= 0f ? 1 : 0);
            if (rightMagnitude > upMagnitude && rightMagnitude > forwardMagnitude)
                return 1026 + (right <= 0f ? 1 : 0);
            return 1028 + (forward <= 0f ? 1 : 0);
        }

        /// <summary>
        /// Acts only on the armed anvil once the piece is consolidated. It quenches when that is
        /// enabled and a trough exists, and otherwise finishes the session as Successful.
        /// </summary>
        internal static void AutoQuenchOrStop(AnvilInteraction anvil)
        {
            if (!ArmedAnvilMatches(anvil)) return;
            try
            {
                if (!anvil.IsConsolidated) return;
                if (EasyKeyConfig.AutoQuenchOn && anvil.troughInteraction != null)
                {
                    anvil.SendToQuenching(_session.Agent);
                    Plugin.Log.LogInfo("TapToWork: auto-quenched the finished piece, which ends the session.");
                }
                else
                {
                    // The hold flag is lowered before Finish, so it is already off while Finish
                    // runs.
                    _anvilHoldActive = false;
                    anvil.Finish(_session.Agent, InteractionSessionState.Successful);
                    Plugin.Log.LogInfo("TapToWork: piece complete, stopped the work; quench it manually.");
                }
                // Reached after either branch. If either branch throws, Clear is skipped and the
                // toggle stays armed.
                Clear();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: auto-quench or stop threw {e.GetType().Name}: {e.Message}. Left to the player.");
            }
        }

        /// <summary>
        /// Promotes only when the game accepted a match target during the ArmPromotion window. The
        /// acceptance is reset before it is tested, so one acceptance can promote at most one tap.
        /// </summary>
        static void Promote(InteractionSession self)
        {
            var accepted = _matchTargetAccepted;
            _matchTargetAccepted = false;
            if (!accepted)
            {
                Plugin.Log.LogInfo(
                    $"TapToWork: the {_kind} tap is not promoted, because the game did not accept a match target for it. "
                    + "The stock path runs unchanged and this tap needs the key held.");
                return;
            }
            Plugin.Log.LogInfo(
                $"TapToWork: {_kind} promoting, calling the session's own match-target callback with success=true {SincePress()} after the tap, with the key still down, on interaction instance {InteractionIdentity(self)}. "
                + $"Distance to matchTargetPos: {MatchTargetDistance(self)}. Equipped: {EquippedItem(self)}. "
                + "The game's own completion arrives about a quarter second later and is refused.");
            // Recorded before the callback runs, so the pointer is already set during the call. A
            // missing callback or a throw resets it to zero, which leaves Repromote with nothing
            // to do.
            _promotedPointer = self.Pointer;
            try
            {
                // Raised only around the callback call. The finally block lowers it even when the
                // call throws.
                _inPromotion = true;
                if (!CallMatchTargetCallback(self))
                {
                    _promotedPointer = IntPtr.Zero;
                    Plugin.Log.LogWarning($"TapToWork: the {_kind} session has no match-target callback Easy Key knows, so the tap is left to the game.");
                }
            }
            catch (Exception e)
            {
                _promotedPointer = IntPtr.Zero;
                Plugin.Log.LogError(
                    $"TapToWork: the {_kind} match-target callback threw {e.GetType().Name}: {e.Message}. "
                    + "Nothing is retried, and the game's own completion is left to run.");
            }
            finally
            {
                _inPromotion = false;
            }
        }

        /// <summary>
        /// Re-fires the callback on a bridge frame, but only after a promotion succeeded. Its
        /// return value is ignored, and a throw is logged without stopping the bridge.
        /// </summary>
        static void Repromote()
        {
            if (_session == null || _promotedPointer == IntPtr.Zero) return;
            try
            {
                _inPromotion = true;
                CallMatchTargetCallback(_session);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: re-promoting the {_kind} session on a bridge frame threw {e.GetType().Name}: {e.Message}. The bridge carries on.");
            }
            finally
            {
                _inPromotion = false;
            }
        }

        /// <summary>
        /// Formats "instanceId on 'name'". The id and the name are read separately, so a failure in
        /// one still leaves the other readable.
        /// </summary>
        internal static string InteractionIdentity(InteractionSession session)
        {
            if (session == null) return "unknown (no session)";
            try
            {
                var interaction = session.Interaction;
                if (interaction == null) return "unknown (the session has no interaction)";
                string instance;
                try { instance = interaction.GetInstanceID().ToString(); }
                catch (Exception e) { instance = "unreadable (" + e.GetType().Name + ")"; }
                string name;
                try
                {
                    var go = interaction.gameObject;
                    name = go != null ? go.name : "no GameObject";
                }
                catch (Exception e) { name = "no live GameObject (" + e.GetType().Name + ")"; }
                return instance + " on '" + name + "'";
            }
            catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Gives the distance only for a HarvestInteraction with a matchTargetPos, measured from
        /// the player agent and formatted to two decimals in metres.
        /// </summary>
        static string MatchTargetDistance(InteractionSession session)
        {
            try
            {
                var interaction = session.Interaction;
                if (interaction == null) return "unknown, the session has no interaction";
                var harvest = interaction.TryCast<HarvestInteraction>();
                if (harvest == null) return "not applicable, the interaction is not a HarvestInteraction";
                var target = harvest.matchTargetPos;
                if (target == null) return "none, this target sets no matchTargetPos";
                var agent = session.Agent == null ? null : session.Agent.TryCast<PlayerInteractionAgent>();
                if (agent == null) return "unknown, the session has no PlayerInteractionAgent to measure from";
                return $"{Vector3.Distance(agent.transform.position, target.position):0.00} m";
            }
            catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Gives the equipped item's name for harvest sessions only; other kinds get a
        /// not-applicable text.
        /// </summary>
        static string EquippedItem(Il2CppObjectBase session)
        {
            try
            {
                var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
                if (harvest == null) return "not applicable, this is not a harvest session";
                var equipped = harvest._equippedEquipment;
                if (equipped == null) return "nothing";
                var info = equipped.info;
                return info == null ? "an equipped item with no ItemInfo" : info.name;
            }
            catch (Exception e)
            {
                return "unknown (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Tries each session kind in a fixed order and calls that kind's own success entry. Gather
        /// uses OnEnd(true) and fire uses _OnMatchTargetEnd(true). It returns false for any other
        /// kind.
        /// </summary>
        static bool CallMatchTargetCallback(Il2CppObjectBase session)
        {
            var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            if (harvest != null) { harvest._OnMatchTarget(true); return true; }
            var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
            if (gather != null) { gather.OnEnd(true); return true; }
            var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
            if (build != null) { build._OnMatchTarget(true); return true; }
            var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
            if (fire != null) { fire._OnMatchTargetEnd(true); return true; }
            var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
            if (anvil != null) { anvil._OnMatchTarget(true); return true; }
            return false;
        }

        /// <summary>
        /// With the master switch off, nothing runs, not even an open bridge. The bridge runs
        /// first, so a bridge that clears state leaves the drink stop and the watch with no session
        /// to act on.
        /// </summary>
        internal static void Tick()
        {
            if (!EasyKeyConfig.MasterEnabled) return;
            if (_bridging) TickBridge();
            TickDrinkStop();
            WatchAction();
        }

        /// <summary>
        /// Watches only a drink-mode gather session whose action has started. Once _waterWatchLost
        /// is set, the auto-stop stays off until Clear.
        /// </summary>
        static void TickDrinkStop()
        {
            if (!_armed || _stopRequested || _waterWatchLost || _session == null) return;
            PlayerGatherInteractionConfig.PlayerGatherInteractionSession gather;
            try
            {
                gather = _session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
                // A gather session in any other mode, or a session of another kind, just returns
                // without marking the watch lost.
                if (gather == null || gather._gatherMode != PlayerGatherInteractionConfig.PlayerGatherInteractionSession.GatherMode.Drink) return;
            }
            catch (Exception e)
            {
                _waterWatchLost = true;
                Plugin.Log.LogWarning(
                    $"TapToWork: reading the drink session's gather mode for the thirst-full auto-stop threw {e.GetType().Name}: {e.Message}. "
                    + "The auto-stop is off for this session; a second tap still stops the drink.");
                return;
            }

            if (!TryActionStarted(_session, out var started) || !started) return;
            if (!WaterFull(out var reading)) return;
            Plugin.Log.LogInfo($"TapToWork: drink auto-stop, water reads {reading}, {SincePress()} after the tap.");
            // Without a stored cancel, the stop is only requested. With one, the cancel is
            // replayed at once.
            if (!_hasStoredAbort)
            {
                Plugin.Log.LogInfo(
                    "TapToWork: the drink key is still down, so no cancel is stored. A stop is requested and its release will pass through to end the drink.");
                StopRequested(_session);
                return;
            }
            AutoStopDrink(gather);
        }

        /// <summary>
        /// Returns true once normalized water is at least 0.99; for example, 0.985 keeps drinking.
        /// reading is only for the log. Any missing link or throw marks the water watch lost.
        /// </summary>
        static bool WaterFull(out string reading)
        {
            reading = "unknown";
            try
            {
                var character = LocalPlayerTool.LocalCharacter;
                if (character == null) return LoseWaterWatch("no local Character");
                var player = character.TryCast<PlayerCharacter>();
                if (player == null) return LoseWaterWatch("the local Character is not a PlayerCharacter");
                var survival = player.GetPlayerSurvival();
                if (survival == null) return LoseWaterWatch("the PlayerCharacter has no PlayerSurvival");
                float normalized = survival.GetNormalizedWater();
                var attr = survival._waterVAttr;
                // The raw attribute value, its max and its normalized value are logged next to
                // GetNormalizedWater() so that the two readings can be compared.
                string attrText = attr == null ? "no _waterVAttr" : $"{attr.GetValue():0.###}/{attr.max:0.###} (normalized {attr.GetNormalizedValue():0.###})";
                reading = $"GetNormalizedWater()={normalized:0.###}, _waterVAttr={attrText}";
                return normalized >= DrinkFullNormalized;
            }
            catch (Exception e)
            {
                return LoseWaterWatch("the read threw " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns false so that callers can return it directly as "not full".
        /// </summary>
        static bool LoseWaterWatch(string why)
        {
            _waterWatchLost = true;
            Plugin.Log.LogWarning("TapToWork: the drink thirst-full water read failed - " + why + ". The auto-stop is off for this session; a second tap still stops the drink.");
            return false;
        }

        /// <summary>
        /// Replays the stored cancel context on the drink session with _replayingAbort raised
        /// around the call.
        /// </summary>
        static void AutoStopDrink(PlayerGatherInteractionConfig.PlayerGatherInteractionSession gather)
        {
            // The pointer is captured first, so the check afterwards can tell whether this same
            // session is still armed.
            var pointer = _sessionPointer;
            try
            {
                _replayingAbort = true;
                gather.OnGatherCanceled(_storedAbortContext);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"TapToWork: replaying the drink cancel for the thirst-full auto-stop threw {e.GetType().Name}: {e.Message}. The toggle is cleared and the session is left to the game.");
                // After a throw, Clear has already run, so the check below sees _armed false and
                // does not clear twice.
                Clear();
            }
            finally
            {
                _replayingAbort = false;
            }
            // Still armed on the same native session means the replay did not end it, so the state
            // is cleared here.
            if (_armed && _sessionPointer == pointer)
            {
                Plugin.Log.LogWarning("TapToWork: the replayed drink cancel did not reach Ended() - the toggle is still armed on this session after the auto-stop, so it is cleared.");
                Clear();
            }
        }

        /// <summary>
        /// Advances the post-tap bridge once per frame. An unreadable started flag stops bridging
        /// but keeps the toggle. A started action ends the bridge and releases any swap hold. A
        /// session the game no longer holds, or that cannot be read, is cleared. A pending swap
        /// hold replaces the deadline. Otherwise the bridge counts the frame, re-promotes and
        /// re-touches the session.
        /// </summary>
        static void TickBridge()
        {
            if (_session == null) { _bridging = false; return; }
            if (!TryActionStarted(_session, out var started))
            {
                _bridging = false;
                return;
            }
            // The toggle stays armed here; only the bridge ends.
            if (started)
            {
                _bridging = false;
                if (_swapPending)
                {
                    Plugin.Log.LogInfo(
                        $"TapToWork: {_kind} swap hold satisfied, the {_kind} action started {SincePress()} after the tap. "
                        + "The press is now a swallowed tap: the toggle stays armed and a second tap stops it.");
                    ClearSwapState();
                }
                Plugin.Log.LogInfo(
                    $"TapToWork: {_kind} action started {SincePress()} and {_bridgeFrames} frame(s) after the tap.");
                return;
            }
            // A false from TryTouched, meaning an unknown kind or a failed read, is treated like
            // an untouched session and clears.
            if (!TryTouched(_session, out var touched) || !touched)
            {
                Plugin.Log.LogInfo(
                    $"TapToWork: the game has released the {_kind} session {SincePress()} and {_bridgeFrames} frame(s) "
                    + "after the tap, with no action started. The bridge stops rather than touching it again, and the toggle is cleared, so the next tap is a fresh first tap.");
                Clear();
                return;
            }
            if (_swapPending)
            {
                TickSwapHold();
                return;
            }
            // _bridgeUntil is an absolute Time.time deadline; BridgeSeconds gives the window
            // length used in the message.
            if (Time.time >= _bridgeUntil)
            {
                Plugin.Log.LogWarning(
                    $"TapToWork: {_kind} nothing started within {BridgeSeconds:0.00} s and {_bridgeFrames} frame(s) of the tap. "
                    + "The toggle is cleared, so the next tap is a fresh first tap.");
                Clear();
                return;
            }
            _bridgeFrames++;
            Repromote();
            // A false from Engage means Touch() threw and Clear already ran.
            if (!Engage()) _bridging = false;
        }

        /// <summary>
        /// Uses two timeouts. Build sessions poll the hand until the tool lands. Once it has
        /// landed, the action gets SwapStartFrames frames; landing on frame 1000 and still not
        /// started on frame 1003 ends the hold. Before it lands, the limit is 600 ms of real time
        /// since the press.
        /// </summary>
        static void TickSwapHold()
        {
            if (_equipLandedFrame < 0
                && _session != null
                && _session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>() != null)
            {
                PollBuildEquipLanded();
            }

            if (_equipLandedFrame >= 0)
            {
                // Nothing here clears the hold after FallbackEnd, so the check repeats on later
                // frames while the bridge continues.
                if (Time.frameCount - _equipLandedFrame >= SwapStartFrames)
                    FallbackEnd($"the tool was equipped but the action did not start within {SwapStartFrames} frame(s)");
            }
            else
            {
                float held = (Time.realtimeSinceStartup - _pressStart) * 1000f;
                if (held >= SwapHoldMilliseconds)
                    FallbackEnd($"the tool was not equipped within {SwapHoldMilliseconds} ms of the tap");
            }
        }

        /// <summary>
        /// Records the first frame on which the exact resolved tool instance sits at equip point 0.
        /// After that, TickSwapHold stops polling, so the message is logged once.
        /// </summary>
        static void PollBuildEquipLanded()
        {
            if (_resolvedTool == null) return;
            bool inHand = SwapToolInHandByEquipPoint(_session, _resolvedTool, out var readable);
            if (!readable || !inHand) return;

            _equipLandedFrame = Time.frameCount;
            Plugin.Log.LogInfo(
                $"TapToWork: build swap hold, the resolved tool {ItemNameOf(_resolvedTool)} is in hand {SincePress()} after the tap. "
                + $"The bridge waits up to {SwapStartFrames} frame(s) for the action to start.");
        }

        // The swap hold timed out: replay the game's own cancel as it was captured.
        static void FallbackEnd(string why)
        {
            // The started value is read only for the log; startedOk false prints as unreadable.
            bool started = false;
            var startedOk = _session != null && TryActionStarted(_session, out started);
            Plugin.Log.LogWarning(
                $"TapToWork: swap hold timed out, the game's own cancel is replayed. {why}. "
                + $"equip landed={(_equipLandedFrame >= 0 ? $"frame {_equipLandedFrame} (now {Time.frameCount})" : "no")}, "
                + $"startedAction={(startedOk ? (started ? "non-empty" : "empty") : "unreadable")}.");

            var harvest = _session == null ? null : _session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            var build = _session == null ? null : _session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
            var anvil = _session == null ? null : _session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
            // A replay needs both a harvest, build or anvil session and a stored cancel context;
            // without either, the state is cleared.
            if ((harvest == null && build == null && anvil == null) || !_hasStoredAbort)
            {
                Plugin.Log.LogWarning("TapToWork: the swap hold has no captured cancel to replay, so the session is left to the game's unfocus release and the toggle is cleared.");
                Clear();
                return;
            }
            try
            {
                _replayingAbort = true;
                // Each kind has its own cancel entry. The anvil branch is reached only when
                // harvest and build are null, and the check above then guarantees that anvil is
                // not.
                if (harvest != null) harvest._OnPlayerAbort(_storedAbortContext);
                else if (build != null) build.OnBuildCanceled(_storedAbortContext);
                else anvil._AbortHammeringInput(_storedAbortContext);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"TapToWork: replaying the swap-hold cancel threw {e.GetType().Name}: {e.Message}. The toggle is cleared and the session is left to the game's unfocus release.");
                Clear();
            }
            finally
            {
                _replayingAbort = false;
            }
        }

        /// <summary>
        /// Returns the swap-hold fields to unarmed values. It also drops the stored-cancel flag, so
        /// any later replay needs a freshly stored context.
        /// </summary>
        static void ClearSwapState()
        {
            _swapPending = false;
            _resolvedTool = null;
            _equipLandedFrame = -1;
            _hasStoredAbort = false;
            _swapHandName = null;
            _swapResolvedName = null;
        }

        /// <summary>
        /// Logs each change in the started state, up to MaxActionLines (8) per session. After
        /// Clear, _actionRunning is false, so the first logged change is to running. A failed read
        /// stops the watch until Clear.
        /// </summary>
        static void WatchAction()
        {
            if (!_armed || _watchLost || _session == null || _actionTransitions >= MaxActionLines) return;
            if (!TryActionStarted(_session, out var running))
            {
                _watchLost = true;
                return;
            }
            if (running == _actionRunning) return;
            _actionRunning = running;
            _actionTransitions++;
            Plugin.Log.LogInfo(running
                ? $"TapToWork: the game reports a {_kind} action RUNNING, {SincePress()} after the tap."
                : $"TapToWork: the game reports the {_kind} action STOPPED, {SincePress()} after the tap, and Easy Key did not end it. "
                  + "The target being used up and a finished cycle both end it this way. The toggle stays armed, so the next tap on this same session is read as a stop.");
        }

        /// <summary>
        /// Wraps ActionStarted. false means unreadable, and each caller decides on its own whether
        /// that stops watching, bridging or arming.
        /// </summary>
        static bool TryActionStarted(Il2CppObjectBase session, out bool started)
        {
            try
            {
                started = ActionStarted(session);
                return true;
            }
            catch (Exception e)
            {
                started = false;
                Plugin.Log.LogWarning(
                    $"TapToWork: reading the {_kind} session's started-action field threw {e.GetType().Name}: {e.Message}. "
                    + "Easy Key has stopped watching this session; the toggle is unchanged.");
                return false;
            }
        }

        /// <summary>
        /// Reads _touched for the five known kinds. Any other kind, or a throw, returns false with
        /// a warning.
        /// </summary>
        static bool TryTouched(Il2CppObjectBase session, out bool touched)
        {
            touched = false;
            try
            {
                var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
                if (harvest != null) { touched = harvest._touched; return true; }
                var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
                if (gather != null) { touched = gather._touched; return true; }
                var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
                if (build != null) { touched = build._touched; return true; }
                var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
                if (fire != null) { touched = fire._touched; return true; }
                var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
                if (anvil != null) { touched = anvil._touched; return true; }
                Plugin.Log.LogWarning($"TapToWork: the {_kind} session is not a harvest, gather, build, fire or anvil session, so Easy Key cannot read whether the game still holds it. The bridge stops rather than touching it again.");
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TapToWork: reading the {_kind} session's _touched field threw {e.GetType().Name}: {e.Message}. The bridge stops rather than touching it again.");
                return false;
            }
        }

        /// <summary>
        /// Milliseconds since the press in real time, rounded. For example, a press at 10.0 s read
        /// at 10.2341 s gives "234 ms".
        /// </summary>
        static string SincePress()
        {
            return $"{(Time.realtimeSinceStartup - _pressStart) * 1000f:0} ms";
        }

        /// <summary>
        /// Under 150 ms counts as a tap: 149 ms reads as a tap and 150 ms as a HOLD.
        /// </summary>
        static string PressDescription()
        {
            float milliseconds = (Time.realtimeSinceStartup - _pressStart) * 1000f;
            return $"a {milliseconds:0} ms press ({(milliseconds < TapMilliseconds ? "a tap" : "a HOLD, not a tap")})";
        }

        /// <summary>
        /// Calls Touch() only when the session reads as untouched. An unreadable touched state
        /// returns true without touching. A throw clears all state and returns false.
        /// </summary>
        static bool Engage()
        {
            if (!TryTouched(_session, out var touched) || touched) return true;
            try
            {
                _session.Touch();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"TapToWork: {_kind} Touch() threw {e.GetType().Name}: {e.Message}. The toggle is cleared and the interaction is left to the game.");
                Clear();
                return false;
            }
        }

        /// <summary>
        /// Resets every field to first-tap values. _autoRotateLastInput goes back to 1, so the next
        /// anvil's first rotate uses -1. _promoteArmed, _promoteArmedFrame and _pressStart are left
        /// as they are.
        /// </summary>
        static void Clear()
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
            _autoRotateLastInput = 1;
            ClearSwapState();
        }

        /// <summary>
        /// The started test differs by kind. Harvest, gather and anvil check for a non-empty action
        /// string, build checks a bool, and fire needs both interacting and target matched. Any
        /// other kind reads as not started.
        /// </summary>
        static bool ActionStarted(Il2CppObjectBase session)
        {
            var harvest = session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>();
            if (harvest != null) return !string.IsNullOrEmpty(harvest._startedAction);
            var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
            if (gather != null) return !string.IsNullOrEmpty(gather._actionStarted);
            var build = session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>();
            if (build != null) return build._actionStarted;
            var fire = session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>();
            if (fire != null) return fire._isInteracting && fire._targetMatched;
            var anvil = session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>();
            return anvil != null && !string.IsNullOrEmpty(anvil._startedAction);
        }

        /// <summary>
        /// Gives log labels only. A gather session is "drink" or "gather" depending on its mode,
        /// defaulting to "gather" if the mode read fails. Any other kind uses its managed type
        /// name.
        /// </summary>
        static string Kind(Il2CppObjectBase session)
        {
            if (session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>() != null) return "harvest";
            var gather = session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>();
            if (gather != null)
            {
                try { return gather._gatherMode == PlayerGatherInteractionConfig.PlayerGatherInteractionSession.GatherMode.Drink ? "drink" : "gather"; }
                catch (Exception) { return "gather"; }
            }
            if (session.TryCast<PlayerBuildInteractionConfig.PlayerBuildInteractionSession>() != null) return "build";
            if (session.TryCast<PlayerFireInteractionConfig.PlayerFireInteractionSession>() != null) return "fire";
            if (session.TryCast<PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession>() != null) return "anvil";
            return session.GetType().Name;
        }
        /// <summary>
        /// The bridge window length, in seconds after the tap.
        /// </summary>
        private const float BridgeSeconds = 0.75f;
        private const int SwapHoldMilliseconds = 600;
        /// <summary>
        /// Frames allowed after the tool lands for the action to start.
        /// </summary>
        private const int SwapStartFrames = 3;
        /// <summary>
        /// Used here only to label a press as a tap or a hold in PressDescription.
        /// </summary>
        private const float TapMilliseconds = 150f;
        /// <summary>
        /// Caps how many running or stopped lines WatchAction writes per session.
        /// </summary>
        private const int MaxActionLines = 8;

        // A drinking session stops on its own once GetNormalizedWater() reads at least this.
        private const float DrinkFullNormalized = 0.99f;

        /// <summary>
        /// Session identity is compared by native pointer throughout, not by wrapper reference.
        /// </summary>
        static SSSGame.InteractionSession _session;
        static IntPtr _sessionPointer;
        static string _kind;
        static bool _armed;
        static bool _stopRequested;
        static bool _bridging;
        /// <summary>
        /// An absolute Time.time deadline checked in TickBridge.
        /// </summary>
        static float _bridgeUntil;
        static int _bridgeFrames;
        /// <summary>
        /// A one-shot arm from ArmPromotion and the frame it was set on; -1 until the first arm.
        /// </summary>
        static bool _promoteArmed;
        static int _promoteArmedFrame = -1;
        static bool _matchTargetAccepted;
        /// <summary>
        /// Zero means no successful promotion, which makes Repromote do nothing.
        /// </summary>
        static IntPtr _promotedPointer;
        static bool _inPromotion;
        /// <summary>
        /// Real time at the press. It is the base for SincePress, PressDescription and the 600 ms
        /// swap timeout.
        /// </summary>
        static float _pressStart;
        static bool _actionRunning;
        static int _actionTransitions;
        static bool _watchLost;
        static bool _swapPending;
        static EquipmentItem _resolvedTool;
        /// <summary>
        /// -1 means the resolved tool has not yet been seen in hand.
        /// </summary>
        static int _equipLandedFrame = -1;
        static string _swapHandName;
        static string _swapResolvedName;
        /// <summary>
        /// Meaningful only while _hasStoredAbort is true. It is replayed by FallbackEnd and
        /// AutoStopDrink.
        /// </summary>
        static InputAction.CallbackContext _storedAbortContext;
        static bool _hasStoredAbort;
        /// <summary>
        /// Raised only around a cancel replay and lowered in finally.
        /// </summary>
        static bool _replayingAbort;
        static bool _waterWatchLost;
        static bool _anvilHoldActive;
        static IntPtr _anvilHoldActionPointer;
        /// <summary>
        /// Starts at 1 so that the first auto-rotate picks -1.
        /// </summary>
        static int _autoRotateLastInput = 1;
    }
}
