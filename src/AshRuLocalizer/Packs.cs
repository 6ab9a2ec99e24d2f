using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AshRuLocalizer
{
    // A language pack = one subfolder of the mod's Locales folder. The subfolder name IS the
    // game language id, so no list of ids is hard-coded anywhere — drop a new folder with a
    // data.xml in it and the language appears.
    //
    // Pack folder layout:
    //   data.xml      the one required file
    //   modui.xml     overlay for UI strings (optional)
    //   pack.xml      optional metadata (display name, font file) — see ReadMeta
    internal sealed class Pack
    {
        internal string Id;          // language id = the folder name
        internal string Dir;         // folder full path
        internal string DisplayName; // Languages screen name (pack.xml); null = keep the game's
        internal string FontFile;    // pack font, full path under the mod's Fonts folder
        internal string NamesPrefix; // display-name prefix override (BundledNames)

        internal string DataXml => Path.Combine(Dir, "data.xml");
        internal string ModUiXml => Path.Combine(Dir, "modui.xml");
    }

    internal static class Packs
    {
        private static List<Pack> _all;

        /// <summary> Every pack folder with a data.xml, discovered on first use. </summary>
        internal static IReadOnlyList<Pack> All => _all ?? (_all = Discover());

        /// <summary> The pack whose folder name equals the language id, if installed. </summary>
        internal static Pack For(string currentId)
        {
            if (string.IsNullOrEmpty(currentId)) return null;
            foreach (var p in All)
                if (string.Equals(p.Id, currentId, System.StringComparison.Ordinal)) return p;
            return null;
        }

        private static List<Pack> Discover()
        {
            var found = new List<Pack>();
            string locales = Path.Combine(LocalizerMod.ModDir, "Locales");
            try
            {
                if (!Directory.Exists(locales)) { LocalizerMod.Log("no Locales folder at " + locales); return found; }
                foreach (var dir in Directory.GetDirectories(locales))
                {
                    // Folder name becomes the id as is, with no trimming or case change.
                    var pack = new Pack { Id = Path.GetFileName(dir), Dir = dir };
                    // Folders without data.xml are not packs and are skipped without a log line.
                    if (!File.Exists(pack.DataXml)) continue;
                    ReadMeta(pack);
                    found.Add(pack);
                }
                LocalizerMod.Log("language packs: " + string.Join(", ",
                    found.ConvertAll(p => p.Id)));
            }
            catch (Exception e) { LocalizerMod.Log("language packs: discovery failed: " + e.Message); }
            return found;
        }

        // Optional pack.xml (a plain XML document, like every overlay file in this mod):
        //   <?xml version="1.0" encoding="utf-8"?>
        //   <LanguagePack>
        //     <DisplayName>…</DisplayName>  Languages screen name; without it the game's own
        //                                   name stays.
        //     <Font>…</Font>                Pack font, as a path relative to the mod's Fonts
        //                                   folder; absent = no pack font.
        //     <NamesPrefix>…</NamesPrefix>  BundledNames display-name prefix override; optional.
        //   </LanguagePack>
        // Malformed meta falls back to defaults (logged) — never breaks the pack itself.
        private static void ReadMeta(Pack p)
        {
            string meta = Path.Combine(p.Dir, "pack.xml");
            if (!File.Exists(meta)) return;
            try
            {
                var root = XDocument.Load(meta).Root;
                p.DisplayName = Text(root, "DisplayName");
                p.NamesPrefix = Text(root, "NamesPrefix");
                string font = Text(root, "Font");
                // The value is combined with the Fonts folder as given; an absolute path in it
                // replaces the base path.
                if (font != null) p.FontFile = Path.Combine(LocalizerMod.ModDir, "Fonts", font);
            }
            catch (Exception e)
            {
                LocalizerMod.Log($"{p.Id}: pack.xml unreadable ({e.Message}); using the defaults.");
            }
        }

        static string Text(XElement root, string name)
        {
            string v = (string)root?.Element(name);
            v = v?.Trim();
            // Whitespace-only text counts as absent, so an empty DisplayName keeps the game's
            // name.
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }
}
