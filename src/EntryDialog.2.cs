using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SandSailorStudio.UI;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AskaEasyKey.Older;

// Makes the name, password and count dialogs ready to type in when they open, confirms them with
// Enter through the dialog's own OK button, and lets Escape cancel the edit and back out of the
// dialog without the menu stepping back a second time.
internal static class EntryDialog
{
    private const string Prefix = "[EntryDialog]";

    // After a refused confirm, how long to wait before giving the field back for editing.
    private const float ReEditDelaySeconds = 0.3f;

    // How many frames to wait for the selection or the field's focus to settle.
    private const int FocusWaitFrames = 10;

    /// <summary>
    /// Only one dialog is tracked at a time; opening another replaces these three, so late
    /// callbacks for the old dialog fail IsTracked and do nothing.
    /// </summary>
    private static ConfirmActionMenu? _menu;
    private static TMP_InputField? _field;
    private static Action? _beginEdit;

    /// <summary>
    /// Held in static fields so one delegate instance serves every AddListener call.
    /// </summary>
    private static readonly Action<string> SubmitListener = OnSubmit;
    private static readonly Action<string> EndEditListener = OnEndEdit;

    /// <summary>
    /// Keyed by native pointer so a field reused across openings gets its listeners only once;
    /// adding again would confirm twice per Enter.
    /// </summary>
    private static readonly HashSet<nint> Wired = new();
    /// <summary>
    /// Keyed by dialog type name plus problem, so each failure is logged once per session rather
    /// than on every opening.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    // Frame of the last Escape that cancelled an edit; the menu's back-press prefix checks it.
    private static int _cancelledFrame = -1000;

    // Called when a dialog activates: remembers it, wires Enter and Escape on its field once, and
    // starts the edit once the dialog has settled.
    internal static void Attach(ConfirmActionMenu menu, TMP_InputField? field, Action beginEdit)
    {
        // Gamepad mode is left to the game's own behaviour.
        if (MenuManager.CurrentInputMode == MenuManager.InputMode.Gamepad) return;
        if (field == null)
        {
            ReportOnce(menu, "has no input field");
            return;
        }
        // Without a confirm button Enter would have nothing to press, so the dialog is left alone.
        if (ConfirmButton(menu) == null)
        {
            ReportOnce(menu, "has no Confirm button");
            return;
        }

        _menu = menu;
        _field = field;
        _beginEdit = beginEdit;

        if (Wired.Add(field.Pointer))
        {
            field.onSubmit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(SubmitListener));
            field.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(EndEditListener));
        }

        menu.StartCoroutine(BeginEditWhenSelected(menu));
    }

    // Waits a few frames for the game to select something inside the dialog, then starts the edit.
    private static IEnumerator BeginEditWhenSelected(ConfirmActionMenu menu)
    {
        var waited = 0;
        // Waits at most FocusWaitFrames frames; after that the edit starts anyway unless the
        // dialog is no longer tracked.
        while (waited < FocusWaitFrames && Holds("Open", () => IsTracked(menu) && !SelectionInside(menu)))
        {
            yield return null;
            waited++;
        }

        Guard("Open", () =>
        {
            if (!IsTracked(menu)) return;
            _beginEdit!();
        });
    }

    private static bool IsTracked(ConfirmActionMenu menu) =>
        menu != null && _menu != null && menu.Pointer == _menu.Pointer && _field != null;

    private static bool SelectionInside(ConfirmActionMenu menu)
    {
        var es = EventSystem.current;
        var g = es == null ? null : es.currentSelectedGameObject;
        return g != null && g.transform.IsChildOf(menu.transform);
    }

    // Read by the menu's back-press prefix on the very call an Escape makes.
    internal static bool EscapeUsed() => Time.frameCount - _cancelledFrame <= 1;

    // Every action catches its own exception. A throw escaping into the game's dispatch would
    // take the frame down; this way a broken input costs its enhancement and nothing more.
    internal static void Guard(string where, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Prefix} {where} threw; the dialog keeps the game's behaviour: {ex}");
        }
    }

    // A test the dialog reads its state through. A test that throws counts as false.
    private static bool Holds(string where, Func<bool> test)
    {
        var held = false;
        Guard(where, () => held = test());
        return held;
    }

    private static void OnSubmit(string text)
    {
        Guard("Enter", () =>
        {
            var menu = _menu;
            // Enter on a closed or replaced dialog is ignored.
            if (!IsOpen(menu)) return;

            // Confirm a frame later through the OK button, and only if that button is interactable.
            var caret = _field!.caretPosition;
            menu!.StartCoroutine(ConfirmAfterEdit(menu, caret));
        });
    }

    private static IEnumerator ConfirmAfterEdit(ConfirmActionMenu menu, int caret)
    {
        // Waiting a frame lets the field finish ending its edit before the button reads the value.
        yield return null;

        var refused = false;
        Guard("Enter", () =>
        {
            if (!IsOpen(menu)) return;
            var button = ConfirmButton(menu);
            if (button != null && button.IsInteractable()) button.onClick.Invoke();
            else refused = true;
        });
        // A successful confirm ends here; only a refusal, such as an invalid value, goes on to
        // re-edit.
        if (!refused) yield break;

        // The confirm was refused: after a short delay give the field back for editing and put the
        // caret where it was.
        var until = Time.unscaledTime + ReEditDelaySeconds;
        while (Time.unscaledTime < until) yield return null;
        if (!Holds("Re-edit", () => IsOpen(menu))) yield break;

        Guard("Re-edit", () => _beginEdit!());
        var i = 0;
        // Caret restore only works once the field is focused, so this waits up to FocusWaitFrames.
        while (i < FocusWaitFrames && Holds("Re-edit", () => IsOpen(menu) && !_field!.isFocused))
        {
            yield return null;
            i++;
        }
        Guard("Re-edit", () =>
        {
            if (IsOpen(menu) && _field!.isFocused) _field.caretPosition = caret;
        });
    }

    // An edit cancelled with Escape backs out of the dialog.
    private static void OnEndEdit(string text)
    {
        Guard("Escape", () =>
        {
            var menu = _menu;
            // Only Escape sets wasCanceled; ending an edit with a click or Enter does not back
            // out.
            if (!IsOpen(menu) || !_field!.wasCanceled) return;

            // Stamped first, so the menu's own back press for this Escape is skipped.
            _cancelledFrame = Time.frameCount;
            menu!.OnBackPressed();
        });
    }

    /// <summary>
    /// The null-forgiving operator is fine here because IsTracked checks menu for null first.
    /// </summary>
    private static bool IsOpen(ConfirmActionMenu? menu) => IsTracked(menu!) && menu!.IsActive;

    private static Button? ConfirmButton(ConfirmActionMenu menu) =>
        menu.ConfirmButton == null ? null : menu.ConfirmButton.GetComponent<Button>();

    private static void ReportOnce(ConfirmActionMenu menu, string problem)
    {
        var dialog = menu.GetIl2CppType().Name;
        if (!Reported.Add(dialog + problem)) return;

        Plugin.Log.LogError($"{Prefix} {dialog} {problem}, so it keeps the game's behaviour.");
    }
}
