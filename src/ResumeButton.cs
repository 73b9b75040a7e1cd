using System;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AskaEasyKey;

/// <summary>
/// Adds a "Resume" button that loads the most recently saved game, at the top of the title
/// screen's button column. It is a clone of the column's own "ButtonSettings" button (font,
/// colour, size) with its localizer rebound to "common.resume", with a note beneath it that
/// names the save. While both show, the column's enclosing panel is grown by two rows
/// (<see cref="SetPanelHeight"/>).
///
/// "Most recently saved" is the newest <c>SessionMetaData.actualLastSavedDate</c> among the
/// saves that can be loaded: valid, owned by the player, not corrupted, not a backup, and not
/// a campaign.
///
/// Loading registers the session's parameters on the menu's network session and then calls
/// <see cref="MainMenu.LoadSession"/>.
/// The save list is read from <see cref="MainMenu._storageManager"/>.
/// </summary>
[HarmonyPatch]
public static class ResumeButton
{
    /// <summary>
    /// Both paths are looked up under the menu's buttonsParent. Attach gives up and adds nothing if
    /// the column, template, layout, panel or label is missing.
    /// </summary>
    private const string ColumnPath = "ButtonsPanel/MainButtonGroup";
    private const string TemplateName = "ButtonSettings";
    /// <summary>The localization key the cloned label is rebound to.</summary>
    private const string LabelKey = "common.resume";

    /// <summary>The rows the Resume button and its note add to the column.</summary>
    private const int ResumeRows = 2;
    /// <summary>The save's Alias file, under the session's storage folder.</summary>
    private const string AliasFileName = "alias";

    private static MainMenu _menu;
    private static GameObject _column;
    private static GameObject _template;
    private static TMP_Text _label;
    private static RectTransform _panel;
    /// <summary>
    /// The panel's own height, taken once in Attach. SetPanelHeight always works from this value,
    /// so repeated calls never add growth on top of growth.
    /// </summary>
    private static float _panelHeight;
    /// <summary>
    /// One row is the template's height plus the layout's spacing. For example, 40 tall with 10
    /// spacing is 50 per row, so Resume adds 2 × 50 = 100.
    /// </summary>
    private static float _rowHeight;

    private static Button _button;
    private static TextMeshProUGUI _note;
    private static string _saveId;
    private static string _noteText;
    /// <summary>The frame the save list was last read on, so it is read once per frame.</summary>
    private static int _shownFrame;
    /// <summary>Persistent: the cached IL2CPP wrapper must outlive the cloned button.</summary>
    private static UnityAction _onClick;

    private static readonly char[] LineBreaks = ['\r', '\n'];

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
    public static void AfterStart(MainMenu __instance)
    {
        // Attach adds ResumeButtonColumn to the column. If the column is active, its OnEnable runs
        // Refresh at once, so the button can already exist when SelectFirst runs next.
        Attach(__instance);
        SelectFirst();
    }

    /// <summary>
    /// Shows, hides, or creates the button from the current save list and sets the panel
    /// height to match. The save list is read once per frame.
    /// </summary>
    internal static void Refresh(string trigger)
    {
        // Frame counts never go below zero, so the -1 set in Attach forces a fresh read after each
        // menu Start.
        if (_shownFrame != Time.frameCount)
        {
            _shownFrame = Time.frameCount;
            // With the option off, no save is chosen. The button and note then hide, and the panel
            // keeps its own height.
            var latest = EasyKeyConfig.ResumeButtonOn ? ReadMostRecentSave() : null;
            _saveId = latest?.metadata.sessionId;
            _noteText = latest == null ? null : NoteText(latest.metadata);
        }

        var visible = _column.activeInHierarchy;

        // Lazy and cached: the clone is made only once the button is wanted and visible.
        if (_saveId != null && visible && _button == null)
        {
            _button = CreateButton();
            _note = CreateNote();
        }

        if (_button != null)
        {
            // The clone is only hidden, never destroyed, so it is reused when a save shows up
            // again.
            _button.gameObject.SetActive(_saveId != null);
            // OnClick disables the button. Showing the column again makes it clickable again.
            _button.interactable = true;
            _note.gameObject.SetActive(_saveId != null);
            if (_saveId != null)
            {
                _note.text = _noteText;
            }
        }

        // The panel grows only when the button has a save and the column is visible.
        SetPanelHeight(_saveId != null && visible);
    }

    /// <summary>Puts the panel back to its own height when the column is hidden.</summary>
    internal static void ColumnHidden()
    {
        if (_panel != null)
        {
            SetPanelHeight(false);
        }
    }

    /// <summary>
    /// Finds the button column, its template button and the enclosing panel, and remembers
    /// the panel's height and the height of one row. Without them the button is not added.
    /// </summary>
    private static void Attach(MainMenu menu)
    {
        // State from an earlier menu is cleared, so its clone is not reused. _onClick is kept on
        // purpose.
        _menu = null;
        _button = null;
        _note = null;
        _saveId = null;
        _shownFrame = -1;

        var column = menu.buttonsParent == null ? null : menu.buttonsParent.transform.Find(ColumnPath);
        var template = column == null ? null : column.Find(TemplateName);
        var layout = column == null ? null : column.GetComponent<VerticalLayoutGroup>();
        var panel = column == null ? null : column.parent.TryCast<RectTransform>();
        var label = template == null ? null : template.GetComponentInChildren<TMP_Text>(true);

        // Every object found here is used later without null checks, so all of them must be
        // present.
        if (template == null || layout == null || panel == null || label == null
            || template.GetComponentInChildren<LocalizedText>(true) == null)
        {
            Plugin.Log.LogWarning(
                $"Easy Key: the title screen has no labeled '{TemplateName}' button in a vertical "
                + $"'{ColumnPath}', so the Resume button is not added.");
            return;
        }

        _menu = menu;
        _column = column.gameObject;
        _template = template.gameObject;
        _label = label;
        _panel = panel;
        _panelHeight = panel.sizeDelta.y;
        _rowHeight = template.GetComponent<RectTransform>().rect.height + layout.spacing;
        // Added only on success, so Refresh and ColumnHidden are reached only once these fields
        // are set.
        _column.AddComponent<ResumeButtonColumn>();
    }

    private static SessionData ReadMostRecentSave()
    {
        var storage = _menu._storageManager;
        var task = storage == null ? null : storage.ReadAllSessions();

        // The pattern also rejects a null task. A read still running is not waited for, so the
        // button stays hidden on that frame.
        if (task is not { IsCompleted: true, IsFaulted: false, IsCanceled: false })
        {
            Plugin.Log.LogWarning(
                $"Easy Key: the title screen could not read the save list "
                + $"(storage={storage != null} completed={task != null && task.IsCompleted} "
                + $"faulted={task != null && task.IsFaulted}), so the Resume button is hidden.");
            return null;
        }

        // ReadAlias relies on this path: _storageManager was non-null when the list was read.
        return MostRecentSave(task.Result, out _, out _);
    }

    /// <summary>
    /// The newest loadable save in <paramref name="sessions"/> (<c>ReadAllSessions</c>), with
    /// <paramref name="kept"/> as how many passed <see cref="IsLoadable"/> and
    /// <paramref name="skipped"/> as how many did not.
    /// </summary>
    internal static SessionData MostRecentSave(Il2CppSystem.Collections.Generic.List<SessionData> sessions, out int kept, out int skipped)
    {
        kept = 0;
        skipped = 0;
        SessionData latest = null;
        // Starting from long.MinValue means the first loadable save is always taken.
        var latestTicks = long.MinValue;

        // A null list counts as empty, and the result is null.
        for (var i = 0; i < (sessions?.Count ?? 0); i++)
        {
            var session = sessions[i];
            if (!IsLoadable(session))
            {
                skipped += 1;
                continue;
            }

            kept += 1;
            var ticks = session.metadata.actualLastSavedDate.Ticks;
            // A tie keeps the save that came first in the list.
            if (ticks <= latestTicks)
            {
                continue;
            }

            latestTicks = ticks;
            latest = session;
        }

        return latest;
    }

    /// <summary>
    /// Starts <paramref name="saveId"/>: the session's parameters, then the menu's own load.
    /// </summary>
    internal static void StartSave(MainMenu menu, string saveId)
    {
        // The parameters are added before LoadSession is called.
        menu.NetworkSession.AddParameters(new SSSGame.Network.NetworkSession.SessionParameters
        {
            saveID = saveId,
            skipLastSession = true,
            role = SSSGame.Network.NetworkSession.Role.LocalGame,
        });
        menu.LoadSession();
    }

    /// <summary>
    /// The note under the Resume button: the save's Alias file when there is one
    /// (see <see cref="ReadAlias"/>), otherwise the session's name.
    /// </summary>
    private static string NoteText(SessionMetaData meta) =>
        ReadAlias(meta.sessionId) ?? meta.sessionName;

    /// <summary>
    /// The first line of the save's Alias file, or null when the save's folder does not
    /// resolve, the file is missing or cannot be read, or it holds nothing.
    /// </summary>
    private static string ReadAlias(string sessionId)
    {
        // _storageManager is not checked here. NoteText is only reached after ReadMostRecentSave
        // found it non-null.
        if (!_menu._storageManager.TryGetSessionStoragePath(sessionId, out var folder) || string.IsNullOrEmpty(folder))
        {
            Plugin.Log.LogWarning(
                $"Easy Key: no folder resolves for save '{sessionId}', so the Resume note "
                + "shows the save's own name.");
            return null;
        }

        var path = Path.Combine(folder, AliasFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        string text;
        try
        {
            // Only these two exception types are caught; any other exception propagates.
            text = File.ReadAllText(path).Trim();
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            Plugin.Log.LogWarning(
                $"Easy Key: the Alias name of save '{sessionId}' could not be read ({error.Message}), "
                + "so the Resume note shows the save's own name.");
            return null;
        }

        // Only the first line is kept. For example, "  Camp\r\nold " gives "Camp".
        var firstBreak = text.IndexOfAny(LineBreaks);
        if (firstBreak >= 0)
        {
            text = text[..firstBreak].TrimEnd();
        }

        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Whether the save can be loaded from here: valid, owned by the player, not corrupted,
    /// not a campaign, and not a backup of another save.
    /// </summary>
    private static bool IsLoadable(SessionData session)
    {
        if (session == null)
        {
            return false;
        }

        var meta = session.metadata;
        return meta.isValid
            && meta.isSessionOwner
            && !meta.isCorrupted
            && !IsCampaign(session)
            && meta.backupID < 0;
    }

    /// <summary>
    /// A campaign has a <c>cmID</c> element in its campaign data other than (-1, -1).
    /// </summary>
    private static bool IsCampaign(SessionData session)
    {
        // A missing cmID, a null element, or a value that is not a DataElementInt2 means the save
        // is not a campaign.
        if (session.campaignData is not { } campaign
            || !campaign.TryGetElement("cmID", out var element)
            || element == null)
        {
            return false;
        }

        var cmId = element.TryCast<DataElementInt2>();
        return cmId != null
            && !(cmId.value.x == -1 && cmId.value.y == -1);
    }

    /// <summary>
    /// Clones the template button into the column as the column's first object, with its
    /// localizer rebound to the Resume key and its listeners replaced by ours.
    /// </summary>
    private static Button CreateButton()
    {
        var clone = UnityEngine.Object.Instantiate(_template, _column.transform, worldPositionStays: false);
        clone.name = "ButtonResume";
        clone.transform.SetAsFirstSibling();

        var localized = clone.GetComponentInChildren<LocalizedText>(true);
        localized.SetLocalizationKey(LabelKey);

        var button = clone.GetComponent<Button>();
        // Drop the clone's copied listeners before the one listener is attached.
        button.onClick = new Button.ButtonClickedEvent();
        // The wrapper is made only once and is shared by every clone.
        _onClick ??= DelegateSupport.ConvertDelegate<UnityAction>(new Action(OnClick));
        button.onClick.AddListener(_onClick);

        return button;
    }

    /// <summary>
    /// The note naming the save, one button tall, styled like the template's label.
    /// </summary>
    private static TextMeshProUGUI CreateNote()
    {
        var noteObject = new GameObject("ResumeNote") { layer = _template.layer };
        var rect = noteObject.AddComponent<RectTransform>();
        rect.SetParent(_column.transform, worldPositionStays: false);
        rect.SetAsFirstSibling();
        // The note is as large as the template button, so it takes exactly one row.
        rect.sizeDelta = _template.GetComponent<RectTransform>().rect.size;

        var text = noteObject.AddComponent<TextMeshProUGUI>();
        text.font = _label.font;
        text.fontSharedMaterial = _label.fontSharedMaterial;
        text.fontStyle = _label.fontStyle;
        text.fontSize = _label.fontSize;
        text.color = _label.color;
        text.alignment = TextAlignmentOptions.Bottom;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        // The note takes no clicks, so it never catches a pointer meant for the column.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// The panel's height: its own height, grown by the Resume button's and note's rows
    /// when they show.
    /// </summary>
    private static void SetPanelHeight(bool withResume)
    {
        var size = _panel.sizeDelta;
        size.y = _panelHeight + (withResume ? ResumeRows * _rowHeight : 0f);
        _panel.sizeDelta = size;
    }

    /// <summary>
    /// Gives the title screen's first selection to the Resume button when it shows and the
    /// menu selects automatically.
    /// </summary>
    private static void SelectFirst()
    {
        // This only acts when the button is showing and the menu selects automatically.
        if (_button == null || !_button.gameObject.activeInHierarchy || !_menu._currentAutoSelect)
        {
            return;
        }

        var current = EventSystem.current;
        if (current == null)
        {
            return;
        }

        _menu.RefreshSelectables();
        current.SetSelectedGameObject(_button.gameObject);
    }

    private static void OnClick()
    {
        // _saveId is null once no save qualifies, so a stale click loads nothing.
        if (_saveId == null)
        {
            return;
        }

        // One click, one load: a second click while the load runs does nothing.
        _button.interactable = false;
        StartSave(_menu, _saveId);
    }
}
