// Stand-in for the game's title screen and saves (SSSGame, SSSGame.Network, SSSGame.Localization,
// SandSailorStudio.Storage, SandSailorStudio.Localization): the localizer, the saves read from the
// game folder, the network session and the load of a save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Localization;
using SandSailorStudio.Storage;
using Stubs;
using TMPro;
using UnityEngine;

namespace Il2CppSystem.Threading.Tasks
{
    public class Task<T>(T result) : Il2CppSystem.Object
    {
        /// <summary>
        /// Every task here is finished as soon as it is created, and IsFaulted and IsCanceled are
        /// fixed at false. A .NET Task is different: its status changes as its work runs, and it
        /// can end faulted or canceled.
        /// </summary>
        public bool IsCompleted => true;
        public bool IsFaulted => false;
        public bool IsCanceled => false;
        public T Result { get; } = result;
    }
}

namespace SandSailorStudio.Localization
{
    public enum Language { English, French, German }

    public class LocalizationManager : Il2CppSystem.Object
    {
        private static readonly Dictionary<string, string> English = new()
        {
            ["misc.ui_hold_format"] = "Hold {0}",
            ["common.resume"] = "Resume",
            ["common.settings"] = "Settings",
            ["common.play"] = "Play",
            ["common.quit"] = "Quit",
        };

        public static LocalizationManager Instance { get; set; }
        public Language SystemLanguage { get; set; } = Language.English;

        public string Loc(string key, bool warn = true) => English.TryGetValue(key, out var text) ? text : key;
    }
}

namespace SSSGame.Localization
{
    public class LocalizedText : MonoBehaviour
    {
        public string Key;

        public void SetLocalizationKey(string key)
        {
            Key = key;
            var text = GetComponent<TMP_Text>();
            if (text != null) text.text = LocalizationManager.Instance.Loc(key);
        }
    }
}

namespace SSSGame.Network
{
    public class NetworkSession : Il2CppSystem.Object
    {
        public enum Role { LocalGame, Host, Client }

        public class SessionParameters : Il2CppSystem.Object
        {
            public string saveID;
            public bool skipLastSession;
            public Role role;
        }

        public SessionParameters Parameters;

        public void AddParameters(SessionParameters parameters) => Parameters = parameters;
    }
}

namespace SSSGame
{
    public class SessionMetaData : Il2CppSystem.Object
    {
        public string sessionId;
        public string sessionName;
        public DateTime actualLastSavedDate;
        public bool isValid = true;
        public bool isSessionOwner = true;
        public bool isCorrupted;
        public int backupID = -1;
    }

    public class DataElement : Il2CppSystem.Object;

    public class DataElementInt2 : DataElement
    {
        public Vector2Int value;
    }

    public class CampaignData : Il2CppSystem.Object
    {
        public readonly Dictionary<string, DataElement> Elements = new();
        public bool TryGetElement(string key, out DataElement element) => Elements.TryGetValue(key, out element);
    }

    public class SessionData : Il2CppSystem.Object
    {
        public SessionMetaData metadata = new();
        public CampaignData campaignData = new();
    }

    /// <summary>The title screen: its button column, the save list and the load of a save.</summary>
    public class MainMenu : MonoBehaviour
    {
        public GameObject buttonsParent;
        public StorageManager _storageManager;
        public Network.NetworkSession NetworkSession = new();
        public bool _currentAutoSelect = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        public void RefreshSelectables() { }

        public void LoadSession() => Game.Say($"loading save '{NetworkSession.Parameters?.saveID}' (skipLastSession={NetworkSession.Parameters?.skipLastSession}, {NetworkSession.Parameters?.role})");
    }
}

namespace SandSailorStudio.Storage
{
    using SSSGame;

    /// <summary>
    /// The saves under the game folder: Saves/&lt;id&gt;/session.txt holds "key = value" lines (name,
    /// saved as an ISO date, valid, owner, corrupted, backup, campaign as "x,y").
    /// </summary>
    public class StorageManager(string root) : Il2CppSystem.Object
    {
        public Il2CppSystem.Threading.Tasks.Task<Il2CppSystem.Collections.Generic.List<SessionData>> ReadAllSessions()
        {
            var list = new Il2CppSystem.Collections.Generic.List<SessionData>();
            if (Directory.Exists(root))
                foreach (var folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
                    if (File.Exists(Path.Combine(folder, "session.txt"))) list.Add(Read(folder));
            return new(list);
        }

        public bool TryGetSessionStoragePath(string sessionId, out string path)
        {
            path = Path.Combine(root, sessionId);
            return Directory.Exists(path);
        }

        private static SessionData Read(string folder)
        {
            var values = File.ReadAllLines(Path.Combine(folder, "session.txt")).Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            string Get(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;
            var data = new SessionData();
            var id = Path.GetFileName(folder);
            data.metadata.sessionId = id;
            data.metadata.sessionName = Get("name", id);
            data.metadata.actualLastSavedDate = DateTime.Parse(Get("saved", "2026-01-01"), CultureInfo.InvariantCulture);
            data.metadata.isValid = bool.Parse(Get("valid", "true"));
            data.metadata.isSessionOwner = bool.Parse(Get("owner", "true"));
            data.metadata.isCorrupted = bool.Parse(Get("corrupted", "false"));
            data.metadata.backupID = int.Parse(Get("backup", "-1"));
            var campaign = Get("campaign", null);
            if (campaign != null)
            {
                var xy = campaign.Split(',').Select(int.Parse).ToArray();
                data.campaignData.Elements["cmID"] = new DataElementInt2 { value = new Vector2Int(xy[0], xy[1]) };
            }
            return data;
        }
    }
}
