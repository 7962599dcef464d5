/*
 * Keeps translation tables for UI text and raises a static event when the current language
 * changes. The static constructor loads the files in Content/Languages in name order, each a JSON
 * object of keys to strings. It names each language by the part of the file name after the first
 * '-' and makes the first file's language both current and default. Only strings starting with "~"
 * are translated; anything else passes through unchanged. A key missing from a table falls back to
 * its own text without the "~". Controls read text through the lookup methods and re-read it when
 * OnChangeLanguage fires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Terminal.Service.Loging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;

namespace XNA.Controls
{
    public static class ControlUtils
    {
        private static readonly Color _disabledColor = Color.FromNonPremultiplied(0, 0, 0, 150);

        private static string _currentLang;
        /// <summary>
        /// Maps a language code to its table. The tables are concurrent; this outer map is a plain
        /// Dictionary.
        /// </summary>
        private static Dictionary<string, ConcurrentDictionary<string, string>> Languages = new Dictionary<string, ConcurrentDictionary<string, string>>(3);

        public static string DefaultLang { get; set; }

        static ControlUtils()
        {
            if (Directory.Exists("Content/Languages") && Directory.GetFiles("Content/Languages").Length != 0)
            {
                var files = new List<string>(5);
                foreach (var item in new DirectoryInfo("Content/Languages").GetFiles())
                {
                    files.Add(item.Name);
                }

                files.Sort();

                for (byte i = 0; i < files.Count; i++)
                {
                    if (i == 0)
                    {
                        // Split('-')[1] is the text between the first and second '-', so "01-UA"
                        // gives "UA". A name with no '-' throws IndexOutOfRangeException.
                        _currentLang = files[i].Split('-')[1];
                        DefaultLang = files[i].Split('-')[1];
                    }
                    string data = File.ReadAllText("Content/Languages" + Path.DirectorySeparatorChar + files[i]);
                    ConcurrentDictionary<string, string> parseData = null;
                    try
                    {
                        parseData = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(data);
                    }
                    catch { }
                    // A file that is not valid JSON, or that parses to null, is deleted and
                    // loading stops. Files sorted after it are never loaded.
                    if (parseData == null)
                    {
                        for (byte j = 0; j < files.Count; j++)
                            File.Delete("Content/Languages" + Path.DirectorySeparatorChar + files[i]);
                        return;
                    }
                    // Two files with the same language code make Add throw.
                    Languages.Add(files[i].Split('-')[1], parseData);
                }
            }
            else
            {
                // With no language files there are no tables, so every "~" key falls back to its
                // own text.
                Directory.CreateDirectory("Content/Languages");
                _currentLang = "UA";
                DefaultLang = "UA";
            }
        }

        public static string GlobalLang
        {
            get => _currentLang;
            set
            {
                // The event fires only on a real change; assigning the current value again does
                // nothing.
                if (_currentLang != value)
                {
                    _currentLang = value;
                    OnChangeLanguage?.Invoke(_currentLang);
                }
            }
        }

        public static event Action<string> OnChangeLanguage;

        /// <summary>
        /// Subscribes a control to OnChangeLanguage holding it only weakly, so the static event does
        /// not keep it alive after it leaves the screen; the handler removes itself once the control
        /// is gone. onChange gets the control as its argument and must not capture it.
        /// </summary>
        public static void SubscribeLanguageChange<T>(T control, Action<T, string> onChange) where T : class
        {
            WeakReference<T> weakControl = new WeakReference<T>(control);
            // Declared before the lambda so that the lambda can refer to itself when it
            // unsubscribes.
            Action<string> handler = null;
            handler = lang =>
            {
                if (weakControl.TryGetTarget(out T target))
                    onChange(target, lang);
                else
                    OnChangeLanguage -= handler;
            };
            OnChangeLanguage += handler;
        }

        public static string GetTextForLangAndKey(string lang, string key)
        {
            if (lang == null)
            {
                Logs.AppError.Warning("Язык равен NULL: " + Environment.StackTrace);
                return "мова?";
            }
            if (key == null)
            {
                Logs.AppError.Warning("Ключ равен NULL: " + Environment.StackTrace);
                return "?!?!";
            }
            // Example: "Hello" comes back as "Hello". "~OK" returns the entry for "~OK" in that
            // language, or "OK" when the language or the key is missing.
            if (!key.StartsWith("~")) return key;
            if (Languages.ContainsKey(lang))
            {
                if (Languages[lang].ContainsKey(key)) return Languages[lang][key];
                else return key.Substring(1);
            }
            else return key.Substring(1);
        }

        public static string GetTextForKeyAndDefaultLang(string key)
        {
            return GetTextForLangAndKey(DefaultLang, key);
        }

        /// <summary>
        /// An extension method, so a key can be translated as key.GetTextForKeyAndCurrentLang().
        /// </summary>
        public static string GetTextForKeyAndCurrentLang(this string key)
        {
            return GetTextForLangAndKey(GlobalLang, key);
        }

        /// <summary>
        /// Returns one entry per table holding the key. A "~" key found in no table yields just the
        /// key without "~"; a plain string yields itself.
        /// </summary>
        public static string[] GetAllValuesByKey(string key)
        {
            if (key == null)
            {
                Logs.AppError.Warning("Ключ равен NULL: " + Environment.StackTrace);
                return new string[0];
            }
            if (!key.StartsWith("~", StringComparison.Ordinal)) return new[] { key };
            else
            {
                var list = new List<string>(5);
                foreach (var item in Languages.Keys)
                {
                    if (Languages[item].ContainsKey(key))
                        list.Add(Languages[item][key]);
                }
                if (!list.Any())
                    list.Add(key.Substring(1));
                return list.ToArray();
            }
        }

        public static bool KeyExists(string key)
        {
            // Checks only the default language's table.
            return Languages.ContainsKey(DefaultLang) && Languages[DefaultLang].ContainsKey(key);
        }

        public static string[] GetAllLanguages()
        {
            var strs = new string[Languages.Keys.Count];
            Languages.Keys.CopyTo(strs, 0);
            return strs;
        }

        public static void AddRecordToLang(string lang, string key, string value)
        {
            // Languages[lang] throws KeyNotFoundException for an unknown language. TryAdd fails
            // only if another thread added the same key after the ContainsKey check, and that case
            // is logged.
            if (Languages[lang].ContainsKey(key))
                Languages[lang][key] = value;
            else
            {
                if (!Languages[lang].TryAdd(key, value))
                    Logs.AppError.Warning($"Не возможно добавить в список слов ключ: {key}, значение: {value}");
            }
        }

        public static void RemoveRecordByKey(string key)
        {
            foreach (var item in Languages.Keys)
            {
                Languages[item].TryRemove(key, out _);
            }
        }

        public static void RemoveDinamicsRecords()
        {
            foreach (var item in Languages.Keys)
            {
                // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this
                // loop is allowed. Only keys beginning with "~~" are removed.
                foreach (var key in Languages[item].Keys)
                    if (key.StartsWith("~~", StringComparison.Ordinal))
                        Languages[item].TryRemove(key, out _);
            }
        }

        public static void RemoveLang(string lang)
        {
            // No event is raised. If the removed language is current, lookups fall back to the key
            // text.
            Languages.Remove(lang);
        }

        public static void DrawDisabledBG()
        {
            // Covers the whole window in black at alpha 150, under a modal panel.
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, GraphicInstance.Window, _disabledColor);
        }
    }
}
