/*
 * Resolves text keys to the game's current language from a JSON table embedded in the plugin
 * assembly, falling back to english and then to the key itself. Init must run first; both Get
 * overloads go through Lookup, which loads the table lazily on first use and reads the language
 * from the game's LocalizationManager. Missing texts and load failures are logged rather than
 * thrown, so callers always get a string back.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using SandSailorStudio.Localization;

namespace AskaShared.Game;

public static class ModStrings
{
    private const string FallbackLanguage = "english";

    private static ManualLogSource? _log;
    private static string? _prefix;
    private static Dictionary<string, Dictionary<string, string>>? _table;
    private static bool _loadFailed;
    /// <summary>
    /// Ids already warned about: a missing english text is keyed by the key alone and a missing
    /// translation by key plus language, so each language warns once per key.
    /// </summary>
    private static readonly HashSet<string> _warned = new HashSet<string>();

    public static void Init(ManualLogSource log, string logPrefix)
    {
        _log = log ?? throw new System.ArgumentNullException(nameof(log));
        _prefix = logPrefix ?? throw new System.ArgumentNullException(nameof(logPrefix));
    }

    public static string Get(string key)
    {
        return Lookup(key);
    }

    public static string Get(string key, params object[] args)
    {
        var text = Lookup(key);
        // Without args the text is returned as-is, so braces in it are never treated as
        // placeholders.
        if (args == null || args.Length == 0) return text;

        try
        {
            return string.Format(text, args);
        }
        catch (System.FormatException e)
        {
            // For example '{0} of {1}' given one argument throws here, and the unformatted text is
            // shown instead.
            _log!.LogWarning($"{_prefix} '{key}' has a bad placeholder: {e.Message}");
            return text;
        }
    }

    private static string Lookup(string key)
    {
        if (_log is null)
            throw new System.InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");

        var table = Table();
        if (table == null) return key;

        if (!table.TryGetValue(key, out var texts)
            || !texts.TryGetValue(FallbackLanguage, out var english)
            || string.IsNullOrEmpty(english))
        {
            WarnOnce(key, "'" + key + "' has no english text; showing the key");
            return key;
        }

        var language = CurrentLanguage();
        if (texts.TryGetValue(language, out var localized) && !string.IsNullOrEmpty(localized))
            return localized;

        WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
        return english;
    }

    private static string CurrentLanguage()
    {
        var manager = LocalizationManager.Instance;
        if (manager == null) return FallbackLanguage;
        return Name(manager.SystemLanguage);
    }

    private static string Name(Language language)
    {
        // Other languages use the enum member name exactly as ToString spells it, and the table's
        // dictionaries compare keys case-sensitively, so the JSON language names must match that
        // spelling; only English maps to the lowercase fallback key.
        if (language != Language.English) return language.ToString();
        return FallbackLanguage;
    }

    private static void WarnOnce(string id, string message)
    {
        if (_warned.Add(id))
            _log!.LogWarning($"{_prefix} {message}");
    }

    private static Dictionary<string, Dictionary<string, string>>? Table()
    {
        // The table is loaded once; after a failure _loadFailed stops further attempts and every
        // lookup returns its key.
        if (_table != null || _loadFailed) return _table;

        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetName().Name + ".Strings.json";
        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new System.InvalidOperationException("the embedded resource '" + resourceName + "' is missing");

            using var reader = new StreamReader(stream);
            // The JSON is read as an object of keys, each mapping language names to text.
            _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
        }
        catch (System.Exception e)
        {
            _loadFailed = true;
            _log!.LogError($"{_prefix} the string table could not be read, every string shows its key: {e}");
        }
        return _table;
    }
}
