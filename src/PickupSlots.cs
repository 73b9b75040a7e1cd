/*
 * Swaps which interaction the E key triggers on pickable items. With the switch on, each
 * MultiInteractionProxy goes to PRIMARY, its sibling PickupInteraction goes from PRIMARY to
 * IGNORE, and the shared PlayerMultiInteractionConfig has its hold flag cleared so the
 * multi-pickup prompt becomes a press. Harmony postfixes record proxies at Start, retire pickups
 * on enable and track what the local agent touches. A switch change starts a rewrite that Tick
 * spreads over frames, releasing and re-touching focused interactions around each order change.
 * OnLocalPlayerSpawned must run first, since the agent pointer it caches filters the touch
 * tracking.
 */
using System.Collections.Generic;
using System.Diagnostics;
using AskaShared.Game;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

namespace AskaEasyKey;

[HarmonyPatch]
public static class PickupSlots
{
    /// <summary>
    /// Caps the per-instance debug lines from the Start and OnEnable postfixes at the first three
    /// of each.
    /// </summary>
    private const int LoggedInstances = 3;
    /// <summary>
    /// Entries handled per Tick, with removals of destroyed proxies counting too; 50 live proxies
    /// take three frames (20, 20, 10).
    /// </summary>
    private const int ItemsPerFrame = 20;

    private static int _proxiesPromoted;
    private static int _pickupsRetired;
    /// <summary>
    /// The asset whose hold flag was cleared, its value before clearing, and whether that change is
    /// currently in effect.
    /// </summary>
    private static PlayerMultiInteractionConfig _holdConfig;
    private static bool _holdInputOriginal;
    private static bool _holdInputCleared;
    /// <summary>
    /// Every proxy seen at Start, paired with the PickupInteraction on the same object, which may
    /// be null; entries are removed by swapping with the last, so order is not kept.
    /// </summary>
    private static readonly List<(MultiInteractionProxy Proxy, PickupInteraction Pickup)> Proxies = new();
    private static readonly List<Interaction> Touched = new();
    private static PlayerInteractionAgent _agent;
    private static IInteractionAgent _agentKey;
    /// <summary>
    /// Zero when no agent was found, so AfterPickableTouch then records nothing.
    /// </summary>
    private static System.IntPtr _agentPointer;

    private static bool _rewriting;
    private static bool _target;
    private static int _cursor;
    private static int _pruneCursor;
    private static bool _resyncHold;
    private static int _items;
    private static int _pickupsMoved;
    private static int _released;
    private static int _sessions;
    private static int _frames;
    private static double _holdMs;
    private static double _itemsMs;
    private static double _touchMs;
    private static double _slowestMs;

    static PickupSlots()
    {
        EasyKeyConfig.SwitchChanged += OnSwitchChanged;
    }

    private static bool On => EasyKeyConfig.InstantMultiPickupOn;

    /// <summary>
    /// False while the flag is cleared; after a restore it is the value recorded before clearing.
    /// </summary>
    private static bool SessionHold => !_holdInputCleared && _holdInputOriginal;

    private static void OnSwitchChanged(EasyKeySwitch changed, bool on)
    {
        if (changed == EasyKeySwitch.InstantMultiPickup)
        {
            BeginRewrite(on);
        }
    }

    /// <summary>
    /// Touched is emptied because entries from an earlier player no longer belong to this agent.
    /// </summary>
    internal static void OnLocalPlayerSpawned()
    {
        Touched.Clear();

        _agent = LocalAgent();
        _agentKey = _agent ? _agent.TryCast<IInteractionAgent>() : null;
        _agentPointer = _agentKey == null ? System.IntPtr.Zero : _agentKey.Pointer;

        if (_agentKey == null)
        {
            Plugin.Log.LogWarning(
                "PickupSlots: no PlayerInteractionAgent on the local player at spawn, so a pickup switch "
                + "change cannot release the focused item.");
        }
    }

    /// <summary>
    /// Calling this during a rewrite restarts from index 0 with the new target.
    /// </summary>
    private static void BeginRewrite(bool on)
    {
        long t0 = Stopwatch.GetTimestamp();
        _target = on;
        _cursor = 0;
        _rewriting = true;
        _items = 0;
        _pickupsMoved = 0;
        _released = 0;
        _frames = 0;
        _itemsMs = 0;
        _touchMs = 0;
        _slowestMs = 0;

        // Sessions are resynced only if Clear or Restore actually changed state; turning on after
        // AfterProxyStart already cleared the flag leaves _resyncHold false.
        bool priorHoldInput = _holdInputCleared;
        if (on)
            ClearHoldInputOnce();
        else
            RestoreHoldInput();

        _sessions = 0;
        if (_holdInputCleared != priorHoldInput)
        {
            _resyncHold = true;
            if (_agent)
                _sessions = SetSessionHold(_agent, SessionHold);
        }

        _holdMs = Ms(t0);
    }

    internal static void Tick()
    {
        if (!_rewriting)
            return;

        long t0 = Stopwatch.GetTimestamp();
        int budget = ItemsPerFrame;

        // A destroyed entry is replaced by the last one without advancing _cursor, so the moved
        // entry is handled next.
        while (budget > 0 && _cursor < Proxies.Count)
        {
            var (proxy, pickup) = Proxies[_cursor];
            if (proxy == null)
            {
                int last = Proxies.Count - 1;
                Proxies[_cursor] = Proxies[last];
                Proxies.RemoveAt(last);
                budget--;
                continue;
            }
            Rewrite(proxy, pickup);
            _cursor++;
            budget--;
        }

        _frames++;
        _itemsMs += Ms(t0);
        // The slowest-frame figure below includes FinishRewrite, and the summary is logged only on
        // the frame that ends the rewrite.
        if (_cursor >= Proxies.Count)
            FinishRewrite();
        _slowestMs = System.Math.Max(_slowestMs, Ms(t0));

        if (!_rewriting)
            LogRewrite();
    }

    /// <summary>
    /// Between rewrites, checks two entries per call and wraps around; it is skipped during a
    /// rewrite so swap removals cannot shift entries past _cursor.
    /// </summary>
    private static void PruneSome()
    {
        if (_rewriting)
            return;

        int budget = 2;
        while (budget > 0 && Proxies.Count > 0)
        {
            if (_pruneCursor >= Proxies.Count)
                _pruneCursor = 0;
            if (Proxies[_pruneCursor].Proxy != null)
            {
                _pruneCursor++;
            }
            else
            {
                int last = Proxies.Count - 1;
                Proxies[_pruneCursor] = Proxies[last];
                Proxies.RemoveAt(last);
            }
            budget--;
        }
    }

    /// <summary>
    /// Touched interactions are released before the order changes and touched again after, so the
    /// agent re-reads them in their new slots; the hold resync comes before the re-touch so the new
    /// prompt carries the current flag.
    /// </summary>
    private static void Rewrite(MultiInteractionProxy proxy, PickupInteraction pickup)
    {
        bool proxyTouched = IsTouched(proxy);
        bool pickupTouched = pickup != null && IsTouched(pickup);
        long touchStart = (proxyTouched || pickupTouched) ? Stopwatch.GetTimestamp() : 0;

        if (proxyTouched)
            proxy._OnPickableTouch(_agentKey, false);
        if (pickupTouched)
            pickup._OnPickableTouch(_agentKey, false);

        // The proxy slot is always set, while the pickup moves only if it sits in the expected
        // slot.
        proxy.order = ProxySlot(_target);
        if (pickup != null && MovePickup(pickup, _target))
            _pickupsMoved++;

        if (proxyTouched || pickupTouched)
        {
            if (_resyncHold && _agent)
                SetSessionHold(_agent, SessionHold);

            if (proxyTouched)
                proxy._OnPickableTouch(_agentKey, true);
            if (pickupTouched)
                pickup._OnPickableTouch(_agentKey, true);

            // Counts interactions, not items: an item whose proxy and pickup are both touched adds
            // 2.
            _released += (proxyTouched ? 1 : 0) + (pickupTouched ? 1 : 0);
            _touchMs += Ms(touchStart);
        }

        _items++;
    }

    /// <summary>
    /// A last resync reaches sessions created while the rewrite ran.
    /// </summary>
    private static void FinishRewrite()
    {
        long t0 = Stopwatch.GetTimestamp();
        if (_resyncHold && _agent)
            SetSessionHold(_agent, SessionHold);
        _resyncHold = false;
        _rewriting = false;
        _holdMs += Ms(t0);
    }

    private static void LogRewrite()
    {
        if (!Plugin.DebugLogging)
            return;
        Plugin.Log.LogInfo(
            $"PickupSlots: {(_target ? "multi-pickup on E" : "single pickup on E")} for {_items} items in {_frames} "
            + $"frames of up to {ItemsPerFrame}, "
            + "moved " + _pickupsMoved + " pickups, released and reattached " + _released
            + " touched interactions, set usesHoldInput on " + _sessions + " sessions. "
            + "Hold flag and sessions " + _holdMs.ToString("F1") + " ms, items " + _itemsMs.ToString("F1")
            + " ms "
            + "of which release and reattach " + _touchMs.ToString("F1") + " ms, slowest frame "
            + _slowestMs.ToString("F1") + " ms.");
    }

    /// <summary>
    /// Converts ticks to milliseconds: 25,000 ticks at a frequency of 10,000,000 give 2.5 ms.
    /// </summary>
    private static double Ms(long since) => (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Entries are matched by native pointer rather than by wrapper reference, and the game's own
    /// check confirms the touch is still live.
    /// </summary>
    private static bool IsTouched(Interaction interaction)
    {
        var pointer = interaction.Pointer;
        for (int i = 0; i < Touched.Count; i++)
        {
            if (Touched[i].Pointer == pointer)
                return interaction.IsTouchedByAgent(_agentKey);
        }
        return false;
    }

    /// <summary>
    /// On puts the proxy on PRIMARY (E); off puts it on TERTIARY.
    /// </summary>
    private static InteractionOrder ProxySlot(bool on)
        => on ? InteractionOrder.PRIMARY : InteractionOrder.TERTIARY;

    /// <summary>
    /// On moves PRIMARY to IGNORE and off moves IGNORE to PRIMARY; a pickup in any other slot is
    /// left alone and returns false, so it is not counted.
    /// </summary>
    private static bool MovePickup(Interaction pickup, bool on)
    {
        var from = on ? InteractionOrder.PRIMARY : InteractionOrder.IGNORE;
        if (pickup.order != from)
            return false;
        pickup.order = on ? InteractionOrder.IGNORE : InteractionOrder.PRIMARY;
        return true;
    }

    /// <summary>
    /// Walks the pooled sessions and the pending-clear list and returns how many multi-interaction
    /// sessions were set.
    /// </summary>
    private static int SetSessionHold(PlayerInteractionAgent agent, bool hold)
    {
        int changed = 0;

        var sessions = agent._sessionsPools;
        if (sessions != null)
        {
            foreach (var pair in sessions)
            {
                var list = pair.Value;
                if (list == null)
                    continue;
                for (int i = 0; i < list.Count; i++)
                    changed += SetHold(list[i], hold);
            }
        }

        var tidying = agent._sessionsClearPendingList;
        if (tidying != null)
        {
            for (int i = 0; i < tidying.Count; i++)
                changed += SetHold(tidying[i], hold);
        }

        return changed;
    }

    /// <summary>
    /// Sessions that are not multi-interaction sessions are skipped and count 0.
    /// </summary>
    private static int SetHold(InteractionSession session, bool hold)
    {
        var multi = session == null ? null
            : session.TryCast<PlayerMultiInteractionSession>();
        if (multi == null)
            return 0;
        multi.usesHoldInput = hold;
        return 1;
    }

    /// <summary>
    /// Null when there is no local character or no agent under it.
    /// </summary>
    internal static PlayerInteractionAgent LocalAgent()
    {
        var character = LocalPlayerTool.LocalCharacter;
        return character == null ? null : character.GetComponentInChildren<PlayerInteractionAgent>();
    }

    /// <summary>
    /// Every proxy is recorded even with the switch off, so that a later switch-on can rewrite it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.Start))]
    public static void AfterProxyStart(MultiInteractionProxy __instance)
    {
        if (__instance == null)
            return;

        Proxies.Add((__instance, __instance.GetComponent<PickupInteraction>()));
        PruneSome();

        if (!On)
            return;

        __instance.order = ProxySlot(true);
        _proxiesPromoted++;
        if (Plugin.DebugLogging && _proxiesPromoted <= LoggedInstances)
        {
            Plugin.Log.LogInfo($"PickupSlots: MultiInteractionProxy order=PRIMARY (#{_proxiesPromoted}).");
        }
        // Covers the switch being on from launch, when BeginRewrite never ran; after the first
        // success it returns at once.
        ClearHoldInputOnce();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Interaction), nameof(Interaction.OnEnable))]
    public static void AfterInteractionOnEnable(Interaction __instance)
    {
        // Acts only on a PickupInteraction in PRIMARY that shares its object with a proxy.
        if (!On || __instance == null)
            return;
        if (__instance.order != InteractionOrder.PRIMARY)
            return;
        if (__instance.TryCast<PickupInteraction>() == null)
            return;

        var proxy = __instance.GetComponent<MultiInteractionProxy>();
        if (proxy == null || !MovePickup(__instance, true))
            return;

        _pickupsRetired++;
        if (Plugin.DebugLogging && _pickupsRetired <= LoggedInstances)
        {
            Plugin.Log.LogInfo($"PickupSlots: PickupInteraction order=IGNORE (#{_pickupsRetired}).");
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Interaction), nameof(Interaction._OnPickableTouch))]
    public static void AfterPickableTouch(Interaction __instance, IInteractionAgent agent, bool touched)
    {
        // Only the local agent's touches are kept, so a rewrite can release and re-touch them.
        if (__instance == null || agent == null || agent.Pointer != _agentPointer)
            return;
        var pointer = __instance.Pointer;
        // Destroyed entries are skipped while searching.
        int at = Touched.FindIndex(i => i != null && i.Pointer == pointer);
        // A touch is added once and an untouch removes it, so no interaction is listed twice.
        if (touched && at < 0)
        {
            // Destroyed items are dropped as new ones come in.
            Touched.RemoveAll(i => i == null);
            Touched.Add(__instance);
        }
        else if (!touched && at >= 0)
        {
            Touched.RemoveAt(at);
        }
    }

    /// <summary>
    /// Clears the flag on the first loaded PlayerMultiInteractionConfig only; if none is loaded,
    /// nothing changes and _holdInputCleared stays false, so a later call tries again.
    /// </summary>
    internal static void ClearHoldInputOnce()
    {
        if (_holdInputCleared)
            return;

        var found = Resources.FindObjectsOfTypeAll(
            Il2CppInterop.Runtime.Il2CppType.Of<PlayerMultiInteractionConfig>());
        foreach (var asset in found)
        {
            var config = asset.TryCast<PlayerMultiInteractionConfig>();
            if (config == null)
                continue;

            _holdConfig = config;
            _holdInputOriginal = config._usesHoldInput;
            config._usesHoldInput = false;
            _holdInputCleared = true;
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo(
                    $"PickupSlots: PlayerMultiInteractionConfig._usesHoldInput {_holdInputOriginal} to False. "
                    + $"The multi-pickup prompt is a press.");
            }
            return;
        }
    }

    internal static void RestoreHoldInput()
    {
        if (!_holdInputCleared)
            return;

        // The state is reset first, so even when the asset is gone a later ClearHoldInputOnce
        // searches again.
        _holdInputCleared = false;
        // A destroyed Unity asset compares equal to null here.
        if (_holdConfig == null)
        {
            Plugin.Log.LogWarning(
                "PickupSlots: the multi-interaction configuration is gone, so _usesHoldInput was not restored. "
                + "It is not persisted, so the next launch reads the shipped value.");
            _holdConfig = null;
            return;
        }
        _holdConfig._usesHoldInput = _holdInputOriginal;
        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo($"PickupSlots: PlayerMultiInteractionConfig._usesHoldInput restored to {_holdInputOriginal}.");
        }
        _holdConfig = null;
    }
}
