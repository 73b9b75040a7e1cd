using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using SandSailorStudio.UI;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AskaEasyKey
{
    /// <summary>
    /// What a dialog that takes a value looks like from here, whichever shape of it the game used:
    /// a field to type into and an action the game already runs on its button.
    ///
    /// One dialog is tracked at a time, from when it activates: its field starts editing, Enter
    /// confirms it, and Escape on the field backs out of it. A dialog missing its field or its
    /// Confirm button is reported once and left to the game; the guard rail here catches anything
    /// that throws.
    /// </summary>
    internal static class EntryDialog
    {
        private const string Prefix = "[EntryDialog]";

        /// <summary>
        /// How long to wait, on the unscaled clock, after a Confirm that could not be pressed before
        /// the field is edited again.
        /// </summary>
        private const float ReEditDelaySeconds = 0.3f;

        /// <summary>
        /// Most frames to wait for the selection to move into the dialog, or for the field to take
        /// focus again.
        /// </summary>
        private const int FocusWaitFrames = 10;

        private static readonly Action<string> SubmitListener = OnSubmit;
        private static readonly Action<string> EndEditListener = OnEndEdit;

        /// <summary>
        /// Every field already wired, by the address it has, so a dialog reused on another
        /// activation is not wired for a second time.
        /// </summary>
        private static readonly HashSet<nint> Wired = new HashSet<nint>();

        /// <summary>
        /// Problems already reported, one line each while the game runs.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private static ConfirmActionMenu _menu;
        private static TMP_InputField _field;
        private static Action _beginEdit;

        /// <summary>
        /// The frame an Escape cancelled an edit on, so the same press arriving as a back goes
        /// nowhere. Starts well before any frame so the comparison cannot hit.
        /// </summary>
        private static int _cancelledFrame = -1000;

        internal static void Attach(ConfirmActionMenu menu, TMP_InputField field, Action beginEdit)
        {
            // With a controller, nothing is tracked or wired, and the dialog keeps the game's
            // behaviour.
            if (MenuManager.CurrentInputMode == MenuManager.InputMode.Controller)
                return;

            if (field == null)
            {
                ReportOnce(menu, "has no input field");
                return;
            }
            if (ConfirmButton(menu) == null)
            {
                ReportOnce(menu, "has no Confirm button");
                return;
            }

            // Replacing these untracks any earlier dialog, so its waiting coroutines find
            // IsTracked false and stop.
            _menu = menu;
            _field = field;
            _beginEdit = beginEdit;

            // Keyed on the native address, so the same field seen through a different wrapper is
            // still wired once. Listeners are never removed.
            if (Wired.Add(field.Pointer))
            {
                field.onSubmit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(SubmitListener));
                field.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(EndEditListener));
            }

            // Editing begins once the selection has moved into the dialog, or after
            // FocusWaitFrames frames at most.
            menu.StartCoroutine(BeginEditWhenSelected(menu));
        }

        private static IEnumerator BeginEditWhenSelected(ConfirmActionMenu menu)
        {
            int waited = 0;
            // Stops early when the selection lands inside the dialog, when the dialog stops being
            // tracked, or when the test throws, since Holds then gives false.
            for (;
                waited < FocusWaitFrames
                    && Holds("Open", () => IsTracked(menu) && !SelectionInside(menu));
                waited++)
            {
                yield return null;
            }
            Guard("Open", () =>
            {
                // Begins the edit after FocusWaitFrames even if the selection never moved inside.
                if (!IsTracked(menu))
                    return;
                _beginEdit();
            });
        }

        /// <summary>
        /// Still the dialog this was attached to, whose field is still standing: the menu object
        /// outlives its activations, so a coroutine waiting on frames needs both checked each time
        /// it resumes.
        /// </summary>
        private static bool IsTracked(ConfirmActionMenu menu)
        {
            // Native addresses are compared so two wrapper objects for one menu count as the same
            // menu. Unity's null check also treats destroyed objects as null.
            return menu != null && _menu != null && menu.Pointer == _menu.Pointer && _field != null;
        }

        private static bool SelectionInside(ConfirmActionMenu menu)
        {
            var system = EventSystem.current;
            GameObject selected = system == null ? null : system.currentSelectedGameObject;
            // IsChildOf is also true for the menu's own transform.
            return selected != null && selected.transform.IsChildOf(menu.transform);
        }

        /// <summary>
        /// True on the frame an Escape cancelled an edit and on the frame after it, so the same
        /// press does not also go back.
        /// </summary>
        internal static bool EscapeUsed() => Time.frameCount - _cancelledFrame <= 1;

        /// <summary>
        /// Runs an action, logging anything it throws so the dialog keeps the game's behaviour.
        /// </summary>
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

        /// <summary>
        /// Runs a question under the guard rail, defaulting to false if it throws.
        /// </summary>
        private static bool Holds(string where, Func<bool> test)
        {
            bool result = false;
            Guard(where, () => result = test());
            return result;
        }

        /// <summary>
        /// Enter on the field confirms the open dialog, one frame later.
        /// </summary>
        private static void OnSubmit(string text)
        {
            if (!EasyKeyConfig.EnhancedDialogOn)
                return;
            Guard("Enter", () =>
            {
                ConfirmActionMenu menu = _menu;
                if (!IsOpen(menu))
                    return;

                // The caret is captured now, before the confirm attempt ends the edit, so a
                // refused Confirm can restore it.
                menu.StartCoroutine(ConfirmAfterEdit(menu, _field.caretPosition));
            });
        }

        /// <summary>
        /// One frame after Enter, presses Confirm if it can be pressed. If it cannot, waits
        /// <see cref="ReEditDelaySeconds"/> and, with the dialog still open, starts editing again
        /// and puts the caret back where it was.
        /// </summary>
        private static IEnumerator ConfirmAfterEdit(ConfirmActionMenu menu, int caret)
        {
            // Confirm is pressed only after the field's own submit handling has returned.
            yield return null;

            bool refused = false;
            Guard("Enter", () =>
            {
                if (!IsOpen(menu))
                    return;

                Button confirm = ConfirmButton(menu);
                // A missing or non-interactable button counts as refused, and nothing is pressed.
                if (confirm != null && confirm.IsInteractable())
                    confirm.onClick.Invoke();
                else
                    refused = true;
            });
            if (!refused)
                yield break;

            // Unscaled time keeps the wait running while the game's time scale is 0. 0.3 s is
            // about 18 frames at 60 fps.
            float until = Time.unscaledTime + ReEditDelaySeconds;
            while (Time.unscaledTime < until)
                yield return null;
            // Checked again because the dialog may have closed or been replaced during the wait.
            if (!Holds("Re-edit", () => IsOpen(menu)))
                yield break;

            Guard("Re-edit", () => _beginEdit());
            for (int waited = 0;
                 waited < FocusWaitFrames && Holds("Re-edit", () => IsOpen(menu) && !_field.isFocused);
                 waited++)
            {
                yield return null;
            }
            Guard("Re-edit", () =>
            {
                // The caret is restored only if focus returned within FocusWaitFrames; otherwise
                // it stays wherever the field put it.
                if (IsOpen(menu) && _field.isFocused)
                    _field.caretPosition = caret;
            });
        }

        /// <summary>
        /// An edit cancelled with Escape backs out of the dialog, and the frame is noted so the
        /// game's own back press for the same key is skipped.
        /// </summary>
        private static void OnEndEdit(string text)
        {
            if (!EasyKeyConfig.EnhancedDialogOn)
                return;
            Guard("Escape", () =>
            {
                ConfirmActionMenu menu = _menu;
                // Only a cancelled edit backs out. Submitting or clicking away ends the edit
                // without closing the dialog.
                if (!IsOpen(menu) || !_field.wasCanceled)
                    return;
                // The frame is recorded before OnBackPressed, so the game's back press for this
                // same Escape is already seen as used.
                _cancelledFrame = Time.frameCount;
                menu.OnBackPressed();
            });
        }

        private static bool IsOpen(ConfirmActionMenu menu)
        {
            return IsTracked(menu) && menu.IsActive;
        }

        private static Button ConfirmButton(ConfirmActionMenu menu)
        {
            return menu.ConfirmButton == null ? null : menu.ConfirmButton.GetComponent<Button>();
        }

        private static void ReportOnce(ConfirmActionMenu menu, string problem)
        {
            string dialog = menu.GetIl2CppType().Name;
            // The key is the type name followed by the problem, so each dialog type logs each
            // problem once.
            if (!Reported.Add(dialog + problem))
                return;
            Plugin.Log.LogError(
                $"{Prefix} {dialog} {problem}, so it keeps the game's behaviour.");
        }
    }
}
