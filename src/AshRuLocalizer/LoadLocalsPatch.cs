using System;
using System.Collections.Generic;
using System.Reflection;
using Ascent.Engine;
using RenriMex.NativeKit;
using Dec;
using HarmonyLib;

namespace AshRuLocalizer
{
    // Runs after Localization.LoadLocals(string currentId), which reloads the game's string table.
    // It renames the installed languages, applies the active pack's bundled content and font,
    // and re-localizes the listed string fields of every loaded Dec.
    //
    // Each field is looked up under the key "<DecClass>.<DecName>.<field>". A field is replaced
    // only when the lookup returns text that differs from both the key and the current value.
    [GamePatch(typeof(Localization), "LoadLocals")]
    static class LoadLocalsPatch
    {
        /// <summary>
        /// Read through reflection because the dictionary is private; if the field is not found
        /// this stays null and NameLanguages does nothing.
        /// </summary>
        private static readonly FieldInfo KeyToEntriesF =
            AccessTools.Field(typeof(Localization), "KeyToEntries");

        /// <summary>
        /// One entry per Dec type, never cleared, so the field scan is done once per type across
        /// all language changes.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> _cache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] LocalizableFields(Type t)
        {
            if (_cache.TryGetValue(t, out var fields)) return fields;
            var list = new List<FieldInfo>();
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only public instance string fields whose lower-cased name is in
                // LocalizerMod.Fields qualify; a non-string field with a listed name is skipped.
                if (f.FieldType == typeof(string) && LocalizerMod.Fields.Contains(f.Name.ToLowerInvariant()))
                    list.Add(f);
            }
            fields = list.ToArray();
            _cache[t] = fields;
            return fields;
        }

        private static void Postfix(string currentId)
        {
            // Runs even when no pack matches the new language, so every installed pack keeps its
            // own name in the list.
            NameLanguages();
            var pack = Packs.For(currentId);
            if (pack != null)
            {
                BundledLocale.Ensure(pack);
                BundledNames.Apply(pack);
                PackFont.Apply(pack);
            }
            int total = 0, changed = 0;
            try
            {
                // Any exception stops the whole scan; fields already replaced keep their new text
                // and the counts logged are partial.
                foreach (var d in Dec.Database.List)
                {
                    total++;
                    var type = d.GetType();
                    var fields = LocalizableFields(type);
                    if (fields.Length == 0) continue;
                    string cls = type.Name, id = d.DecName;
                    foreach (var f in fields)
                    {
                        string orig = (string)f.GetValue(d);
                        // Null or empty fields are skipped, so an empty value is never given a
                        // translation.
                        if (string.IsNullOrEmpty(orig)) continue;
                        string key = cls + "." + id + "." + f.Name;
                        // Assumes a missing key comes back as the key itself or as empty text;
                        // both cases leave the field alone.
                        string t = Localization.Localize(key, true);
                        // Because the current value is compared, reloading the same language
                        // leaves already localized fields unchanged and they are not counted
                        // again.
                        if (!string.IsNullOrEmpty(t) && t != key && t != orig) { f.SetValue(d, t); changed++; }
                    }
                }
            }
            catch (Exception e) { LocalizerMod.Log("Postfix error: " + e); }
            LocalizerMod.Log($"dec content ({currentId}): scanned {total} decs, localized {changed} field(s).");
        }

        /// <summary>
        /// Rename the Languages screen entry of every installed pack that names itself in its
        /// pack.xml. Read live from the private Localization dictionary; changes take effect
        /// next time the screen builds.
        /// </summary>
        private static void NameLanguages()
        {
            try
            {
                if (!(KeyToEntriesF?.GetValue(null) is Dictionary<string, LocalizationLanguage> byKey)) return;
                foreach (var pack in Packs.All)
                {
                    // Packs without a DisplayName, or whose id is not a game language key, are
                    // skipped.
                    if (pack.DisplayName != null && byKey.TryGetValue(pack.Id, out var lang)
                        && lang.DisplayName != pack.DisplayName)
                    {
                        LocalizerMod.Log($"{pack.Id}: language list name '{lang.DisplayName}' -> '{pack.DisplayName}'.");
                        lang.DisplayName = pack.DisplayName;
                    }
                }
            }
            catch (Exception e) { LocalizerMod.Log("language names: " + e.Message); }
        }
    }
}
