/*
 * Merges the mod's translation tables, embedded as resources, into the game's Localization and
 * serves lookups from both. Init subscribes to the game's language-change event once and injects
 * into a localizer that already exists. The SetupLanguage postfix injects again whenever the game
 * sets up a language, and Inject records the current language and number culture. T and Game ask
 * the game's localizer first and fall back to the English table or to given text, while W reads
 * the cached tables directly, which Table loads lazily per language from two resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CyroTec
{
    /// <summary>
    /// Translations. The mod's keys are added to the game's localization with the kwui_ prefix.
    /// English is the fallback for every key.
    /// </summary>
    internal static class L10n
    {
        private const string Prefix = "kwui_";
        private const string ResourceFolder = "CyroTec.Translations.";

        private static readonly Dictionary<string, Dictionary<string, string>> _loaded =
            new Dictionary<string, Dictionary<string, string>>();

        private static string _language = "English";
        private static CultureInfo _culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Game language names mapped to culture names; CultureFor uses them only for number
        /// formatting, and a language not listed keeps the invariant culture.
        /// </summary>
        private static readonly Dictionary<string, string> Cultures = new Dictionary<string, string>
        {
            { "Swedish", "sv-SE" }, { "French", "fr-FR" }, { "Italian", "it-IT" }, { "German", "de-DE" },
            { "Spanish", "es-ES" }, { "Russian", "ru-RU" }, { "Romanian", "ro-RO" }, { "Bulgarian", "bg-BG" },
            { "Macedonian", "mk-MK" }, { "Finnish", "fi-FI" }, { "Danish", "da-DK" }, { "Norwegian", "nb-NO" },
            { "Icelandic", "is-IS" }, { "Turkish", "tr-TR" }, { "Lithuanian", "lt-LT" }, { "Czech", "cs-CZ" },
            { "Hungarian", "hu-HU" }, { "Slovak", "sk-SK" }, { "Polish", "pl-PL" }, { "Dutch", "nl-NL" },
            { "Portuguese_European", "pt-PT" }, { "Portuguese_Brazilian", "pt-BR" }, { "Chinese", "zh-CN" },
            { "Chinese_Trad", "zh-TW" }, { "Japanese", "ja-JP" }, { "Korean", "ko-KR" }, { "Hindi", "hi-IN" },
            { "Thai", "th-TH" }, { "Croatian", "hr-HR" }, { "Georgian", "ka-GE" }, { "Greek", "el-GR" },
            { "Serbian", "sr-Latn-RS" }, { "Ukrainian", "uk-UA" }, { "Latvian", "lv-LV" },
        };

        internal static string Language => _language;
        internal static CultureInfo Culture => _culture;

        /// <summary>
        /// Raised from the game's OnLanguageChange; an exception from a handler is logged rather
        /// than passed back into the game.
        /// </summary>
        internal static event Action Changed;

        internal static void Init()
        {
            try
            {
                // The flag keeps repeated Init calls from subscribing more than once.
                if (!_hooked)
                {
                    _hooked = true;
                    Localization.OnLanguageChange += () =>
                    {
                        try { Changed?.Invoke(); } catch (Exception e)
                        {
                            Plugin.Log.LogError($"Language change: {e}");
                        }
                    };
                }
                // Reads the static instance field directly; when it is null there is nothing to
                // inject yet, and injection waits for the SetupLanguage postfix.
                var loc = AccessTools.StaticFieldRefAccess<Localization, Localization>("m_instance");
                if (loc != null) Inject(loc, loc.GetSelectedLanguage());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Translations not loaded, using English: {e}");
            }
        }

        internal static string T(string key, params string[] args)
        {
            string found = null;
            try
            {
                var loc = Localization.instance;
                if (loc != null)
                {
                    found = loc.Localize("$" + Prefix + key, args);
                    if (found.StartsWith("[" + Prefix)) found = null; // unknown key comes back bracketed
                }
            }
            catch { found = null; }
            // Fallback goes to the English table, then to the bare key, with placeholders filled
            // by Insert; for example, T("missing") with no localizer returns "missing".
            if (found == null)
            {
                Table("English").TryGetValue(key, out found);
                found = Insert(found ?? key, args);
            }
            return found;
        }

        /// <summary>
        /// A string from the current language's table, or the given English text. Meant for the
        /// settings window; the mod's own text uses T(), which goes through the game's localizer.
        /// </summary>
        internal static string W(string key, string english)
        {
            // Reads only the current language's table, so a key missing there returns the given
            // English text, not the English table's entry.
            return Table(_language).TryGetValue(key, out var value) ? value : english;
        }

        internal static string Game(string token, string fallback, params string[] args)
        {
            try
            {
                var loc = Localization.instance;
                if (loc != null)
                {
                    var found = loc.Localize(token, args);
                    // Results that are empty or start with "[" or "$" are taken as unresolved, and
                    // the fallback is used instead.
                    if (!string.IsNullOrEmpty(found) && !found.StartsWith("[") && !found.StartsWith("$"))
                        return found;
                }
            }
            catch { }
            return Insert(fallback, args);
        }

        private static bool IsWindowKey(string key)
        {
            // Keys with these prefixes belong to the settings window and are served by W, so
            // Inject leaves them out of the game's localization.
            return key.StartsWith("s_") || key.StartsWith("sec_") || key.StartsWith("grp_") ||
                   key.StartsWith("enum_");
        }

        /// <summary>
        /// Uses the current language's number format; for example, 1.5f with "0.0" gives "1,5"
        /// under German.
        /// </summary>
        internal static string Num(float value, string format) => value.ToString(format, _culture);

        private static string Insert(string text, string[] args)
        {
            // Placeholders are 1-based: "$1 of $2" with {"3", "5"} becomes "3 of 5"; null args
            // leave the text unchanged.
            for (var i = 0; args != null && i < args.Length; i++)
                text = text.Replace("$" + (i + 1), args[i]);
            return text;
        }

        private static void Inject(Localization loc, string language)
        {
            try
            {
                if (loc == null || string.IsNullOrEmpty(language)) return;

                // AddWord is private, so a delegate to it is built once and then reused.
                if (_addWord == null)
                    _addWord = AccessTools.MethodDelegate<Action<Localization, string, string>>(
                        AccessTools.Method(typeof(Localization), "AddWord"));
                var english = Table("English");
                var wanted = Table(language);
                // The loop runs over the English table, so a key that appears only in a
                // translation table is never added.
                foreach (var pair in english)
                    if (!IsWindowKey(pair.Key))
                        _addWord(loc, Prefix + pair.Key,
                            wanted.TryGetValue(pair.Key, out var translated) ? translated : pair.Value);

                _language = language;
                _culture = CultureFor(language);

                // Localize() caches its lookups; without this our keys keep whichever language
                // was loaded when they were first asked for.
                if (_cache == null) _cache = AccessTools.FieldRefAccess<Localization, object>("m_cache");
                var cache = _cache(loc);
                cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Translations for {language}: {e}");
            }
        }

        private static Action<Localization, string, string> _addWord;
        private static AccessTools.FieldRef<Localization, object> _cache;
        private static bool _hooked;

        internal static Dictionary<string, string> Table(string language)
        {
            // The table is stored before reading, so a language with no resources is cached as an
            // empty table and its resources are not looked for again.
            if (_loaded.TryGetValue(language, out var cached)) return cached;
            var table = new Dictionary<string, string>();
            _loaded[language] = table;
            Read(table, ResourceFolder + language + ".txt");
            // This file is read second, so for a key found in both files the .settings.txt value
            // wins.
            Read(table, ResourceFolder + language + ".settings.txt");
            return table;
        }

        private static void Read(Dictionary<string, string> table, string resource)
        {
            var stream = typeof(L10n).Assembly.GetManifestResourceStream(resource);
            if (stream == null) return;

            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Each line is key=value; blank lines, lines starting with '#' and lines with
                    // nothing before '=' are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    var split = line.IndexOf('=');
                    if (split <= 0) continue;
                    var key = line.Substring(0, split).Trim();
                    // A literal backslash-n becomes a line break, and an empty value is dropped so
                    // the key keeps its fallback.
                    var value = line.Substring(split + 1).Trim().Replace("\\n", "\n");
                    if (value.Length > 0) table[key] = value;
                }
            }
        }

        private static CultureInfo CultureFor(string language)
        {
            if (!Cultures.TryGetValue(language, out var name)) return CultureInfo.InvariantCulture;
            try
            {
                // Only the number format is taken from the language's culture, and the rest stays
                // invariant; if the runtime cannot create the culture, invariant is used.
                var format = (NumberFormatInfo)CultureInfo.GetCultureInfo(name).NumberFormat.Clone();
                var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                culture.NumberFormat = format;
                return culture;
            }
            catch { return CultureInfo.InvariantCulture; }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class AddOurLines
        {
            /// <summary>
            /// Runs after each SetupLanguage, so switching language adds the mod's lines again in
            /// the new language.
            /// </summary>
            private static void Postfix(Localization __instance, string language) => Inject(__instance, language);
        }
    }
}
