using HarmonyLib;
using SandSailorStudio.Storage;
using SSSGame.UI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AskaEasyKey;

/// <summary>Double-click a save on the load screen to load it.</summary>
[HarmonyPatch]
public static class LoadScreen
{
    /// <summary>Seconds within which a second click on the same save counts as a double-click.</summary>
    private const float DoubleClickWindow = 0.5f;

    /// <summary>Seconds a pending load waits for its save to be selected and the play button to show before giving up.</summary>
    private const float LaunchDeadline = 5f;

    /// <summary>
    /// This holds the native pointer of the saves toggle group while the load screen shows. Zero
    /// means no toggle is treated as a save row.
    /// </summary>
    private static IntPtr _savesGroup;
    private static HostTabPage _page;
    private static Button _playButton;
    private static GameObject _playButtonObject;
    private static string _lastClickSession;
    private static float _lastClickAt;
    private static string _pendingSession;
    private static float _pendingAt;
    private static bool _launched;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(HostTabPage), nameof(HostTabPage.Show))]
    public static void AfterShow(HostTabPage __instance, bool value)
    {
        // The saves screen is recognised by its toggle group: rows of that group are save rows.
        var group = __instance.savesToggleGroup;
        // Native pointers are compared instead of wrapper objects, which need not be the same
        // instance for the same group.
        var ptr = group == null ? IntPtr.Zero : group.Pointer;
        if (!value)
        {
            // The group is only forgotten if it is the one registered, so hiding another page
            // leaves the saves screen's state alone.
            if (ptr == _savesGroup) _savesGroup = IntPtr.Zero;
            return;
        }

        _savesGroup = ptr;
        _page = __instance;
        _playButton = __instance.playButton;
        _playButtonObject = _playButton.gameObject;
        _lastClickSession = null;
        _launched = false;
        // A load queued on an earlier showing must not fire on this one.
        if (_pendingSession != null) DropPending("the load screen was shown again");
        // The ticker is added once per page object, and later shows reuse it.
        if (__instance.gameObject.GetComponent<LoadScreenTicker>() == null) __instance.gameObject.AddComponent<LoadScreenTicker>();
    }

    /// <summary>Notes left clicks on save rows and swallows a click on the row that is already selected, so it stays selected.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Toggle), nameof(Toggle.OnPointerClick))]
    public static bool BeforePointerClick(Toggle __instance, PointerEventData eventData)
    {
        if (!EasyKeyConfig.LoadScreenOn || !IsSaveRow(__instance)) return true;

        // Clicks are noted before the selected check. The second click of a double-click lands on
        // the now selected row and must still count.
        if (eventData != null && eventData.button == PointerEventData.InputButton.Left) NoteLeftClick(__instance);
        if (!__instance.isOn) return true;  // a click that selects the row runs as usual
        return false;
    }

    /// <summary>Swallows a submit on the save row that is already selected, so it stays selected.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Toggle), nameof(Toggle.OnSubmit))]
    public static bool BeforeSubmit(Toggle __instance)
    {
        if (!EasyKeyConfig.LoadScreenOn || !IsSaveRow(__instance) || !__instance.isOn) return true;
        return false;
    }

    /// <summary>Called every frame by <see cref="LoadScreenTicker"/>: presses the play button once the double-clicked save is selected and the button shows,
    /// or gives up after the deadline.</summary>
    internal static void Tick()
    {
        if (!EasyKeyConfig.LoadScreenOn || _pendingSession == null) return;

        // realtimeSinceStartup ignores timeScale, so the deadline holds even while the game is
        // paused.
        if (Time.realtimeSinceStartup - _pendingAt > LaunchDeadline)
        {
            DropPending("5 s passed without that save selected and the Load button showing");
            return;
        }
        // The load waits until both the play button is active and the selected save is the
        // double-clicked one.
        if (!_playButtonObject.activeSelf || SelectedSession() != _pendingSession) return;

        // Launch once: a later double-click while the load is in flight is ignored.
        _pendingSession = null;
        _launched = true;
        _playButton.onClick.Invoke();
    }

    /// <summary>Forgets the last click and any pending load.</summary>
    internal static void ClearPending()
    {
        _lastClickSession = null;
        _pendingSession = null;
    }

    /// <summary>True for a row of the saves toggle group.</summary>
    private static bool IsSaveRow(Toggle toggle)
    {
        if (_savesGroup == IntPtr.Zero) return false;
        var group = toggle.group;
        return group != null && group.Pointer == _savesGroup;
    }

    /// <summary>Notes a left click on a save row; a second click on the same save within the window queues its load. Rows without a session id are ignored.</summary>
    private static void NoteLeftClick(Toggle toggle)
    {
        var panel = toggle.GetComponentInParent<SaveSlotPanel>();
        var id = panel == null ? null : panel.sessionID;
        if (string.IsNullOrEmpty(id)) return;
        var now = Time.realtimeSinceStartup;
        // A click on another save, or one after the window, starts a new pair. Clicks at 10.0 s
        // and 10.4 s queue a load; clicks at 10.0 s and 10.6 s do not.
        if (id != _lastClickSession || now - _lastClickAt > DoubleClickWindow)
        {
            _lastClickSession = id;
            _lastClickAt = now;
            return;
        }
        // This is cleared so a third quick click starts a new pair instead of pairing again.
        _lastClickSession = null;
        // A load already started; a further double-click must not queue a second one.
        if (_launched) return;
        _pendingSession = id;
        // The deadline counts from the second click.
        _pendingAt = now;
    }

    private static void DropPending(string reason)
    {
        _pendingSession = null;
    }

    /// <summary>The session id of the save the page has selected, or null.</summary>
    private static string SelectedSession()
    {
        var loaded = _page.SelectedSessionData;
        return loaded?.metadata.sessionId;
    }
}

/// <summary>Added to the load screen page so the pending load is checked every frame.</summary>
public class LoadScreenTicker : MonoBehaviour
{
    /// <summary>Runs <seealso cref="LoadScreen.Tick"/> once a frame.</summary>
    private void Update()
    {
        LoadScreen.Tick();
    }
}
