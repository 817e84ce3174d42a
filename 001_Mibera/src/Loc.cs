using System;
using System.Collections.Generic;
using UnityEngine;
using Evolve.Sim;

namespace Mibera
{
    /// <summary>
    /// Langue de l'interface, partagée par l'hôte 2D (Lang/*.json) et le lab 3D
    /// (Locales/*.json). Chargée à la première demande ; l'appelant peut
    /// l'initialiser d'avance.
    /// </summary>
    public static class Loc
    {
        public static readonly string[] Codes = { "fr", "en", "de", "es", "it", "zh", "ja", "pt" };

        /// <summary>
        /// Current holds the chosen language, Fallback holds French overwritten by English, and
        /// Names holds creature names.
        /// </summary>
        static readonly Dictionary<string, string> Current = new Dictionary<string, string>();
        static readonly Dictionary<string, string> Fallback = new Dictionary<string, string>();
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>();

        public static event Action Changed;

        /// <summary>Langue du téléphone/PC (sans persistance) : détection sur nouvelle install.</summary>
        public static string DeviceCode()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.French: return "fr";
                case SystemLanguage.English: return "en";
                case SystemLanguage.German: return "de";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.Chinese: case SystemLanguage.ChineseSimplified: case SystemLanguage.ChineseTraditional: return "zh";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Portuguese: return "pt";
                default: return "en";
            }
        }

        /// <summary>
        /// Loads the fallback only once, then the chosen language. An unknown or null code falls
        /// back to the saved choice, then to the device language; the result is saved.
        /// </summary>
        public static void Init(string code = null)
        {
            if (Fallback.Count == 0)
            {
                // fr d'abord (référence), l'anglais complète et remplace
                Load("Locales/fr", Fallback);
                Load("Lang/fr", Fallback);
                var en = new Dictionary<string, string>();
                Load("Locales/en", en);
                Load("Lang/en", en);
                // English overwrites French for keys both files define; keys only French has
                // remain as French.
                foreach (var kv in en) Fallback[kv.Key] = kv.Value;
            }
            if (Array.IndexOf(Codes, code) < 0) code = PlayerPrefs.GetString("mibera.lang", "");
            if (Array.IndexOf(Codes, code) < 0) code = DeviceCode();
            Code = code;
            PlayerPrefs.SetString("mibera.lang", code);

            Current.Clear();
            Load("Locales/" + code, Current);
            // Lang is loaded after Locales, so it wins for keys both define.
            Load("Lang/" + code, Current);
            Names.Clear();
            Load("Locales/names", Names);
            // The base names file serves French; other languages overwrite it with their own file,
            // keeping base names for missing keys.
            if (code != "fr") Load("Locales/names." + code, Names);
            Changed?.Invoke();
        }

        public static string Code { get; private set; }

        public static string T(string key)
        {
            if (Code == null) Init();
            if (Current.TryGetValue(key, out var s)) return s;
            // A key missing in both dictionaries is returned unchanged, so a missing translation
            // appears as its key.
            return Fallback.TryGetValue(key, out s) ? s : key;
        }

        public static string T(string key, params object[] pairs)
        {
            var s = T(key);
            // Arguments come as name/value pairs; a last odd argument is ignored. For example
            // T("k", "n", 3) replaces "{n}" with "3".
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                s = s.Replace("{" + pairs[i] + "}", Convert.ToString(pairs[i + 1], System.Globalization.CultureInfo.CurrentCulture));
            return s;
        }

        /// <summary>
        /// Nom d'une créature sur la clé de sa branche. Repli : l'identifiant
        /// technique si la créature est inconnue, la clé si le nom manque.
        /// </summary>
        public static string Name(string creatureId, string branch = "None", bool awakened = false)
        {
            if (Code == null) Init();
            CreatureDef def;
            try { def = Catalog.Get(creatureId); }
            catch (ArgumentException) { return creatureId; }
            string key = awakened ? def.AwakenedKey
                      : branch == "A" ? def.A?.Key
                      : branch == "B" ? def.B?.Key
                      : def.Base.Key;
            // A branch with no definition or no key falls back to the base form's name.
            key ??= def.Base.Key;
            return Names.TryGetValue(key, out var s) ? s : key;
        }

        /// <summary>
        /// Police des libellés. Le japonais et le chinois ont leur police Noto ;
        /// les autres langues partagent la même police latine.
        /// </summary>
        public static Font Font()
        {
            if (Code == null) Init();
            return Resources.Load<Font>(
                Code == "ja" ? "Fonts/NotoSansJP"
                : Code == "zh" ? "Fonts/NotoSansSC"
                : "Fonts/Nunito-ExtraBold");
        }

        /// <summary>
        /// Police des titres et annonces, avec les mêmes polices Noto pour le
        /// japonais et le chinois.
        /// </summary>
        public static Font DisplayFont()
        {
            if (Code == null) Init();
            return Resources.Load<Font>(
                Code == "ja" ? "Fonts/NotoSansJP"
                : Code == "zh" ? "Fonts/NotoSansSC"
                : "Fonts/LilitaOne-Regular");
        }

        /// <summary>Gras quand la police est une Noto.</summary>
        public static FontStyle Style(Font f) => f != null && f.name.StartsWith("Noto")
            ? FontStyle.Bold : FontStyle.Normal;

        static void Load(string path, Dictionary<string, string> into)
        {
            var ta = Resources.Load<TextAsset>(path);
            if (ta == null) return;
            var text = ta.text.TrimStart();
            // Text is detected by pattern rather than parsed: an "entries" array, however spaced
            // or indented, means the table schema, anything else is read as a flat object.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "\"entries\"\\s*:\\s*\\[")) // Locales en schéma tableau
            {
                var t = JsonUtility.FromJson<Table>(text);
                if (t?.entries != null)
                    foreach (var e in t.entries) into[e.k] = e.v;
            }
            else // Lang/*.json, schéma objet existant
            {
                var o = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
                foreach (var kv in o)
                    if (kv.Value is string s && !kv.Key.StartsWith("_")) into[kv.Key] = s;
            }
        }

        [Serializable] class Entry { public string k; public string v; }
        [Serializable] class Table { public Entry[] entries; }
    }
}
