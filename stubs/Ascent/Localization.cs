// Stand-in for the game (assembly Ascent), which is not rebuilt: the game types the mod patches
// and reads, with plain behaviour that lets the mod's code run. Its data is in Data/.
using System.Xml.Linq;

namespace Ascent.Engine
{
    public sealed class LocalizationLanguage(string id, string dataXml)
    {
        internal string DataXml { get; } = dataXml;
        public string DisplayName { get; set; } = id;
    }

    public static class Localization
    {
        // The active table: key -> text.
        private static Dictionary<string, string> KeyToLocal = new();
        // The languages by id.
        private static Dictionary<string, LocalizationLanguage> KeyToEntries = new();

        internal static IEnumerable<LocalizationLanguage> Languages => KeyToEntries.Values;

        // Every <localesDir>/<id>/data.xml is a language.
        public static void ReadLanguages(string localesDir)
        {
            foreach (var dir in Directory.GetDirectories(localesDir).Order())
            {
                var dataXml = Path.Combine(dir, "data.xml");
                if (File.Exists(dataXml)) KeyToEntries[Path.GetFileName(dir)] = new LocalizationLanguage(Path.GetFileName(dir), dataXml);
            }
        }

        public static void LoadLocals(string currentId)
        {
            var table = new Dictionary<string, string>();
            if (KeyToEntries.TryGetValue(currentId, out var language))
            {
                var keys = XDocument.Load(language.DataXml).Root?.Element("Keys");
                if (keys != null) foreach (var k in keys.Elements()) table[k.Name.LocalName] = k.Value.Trim();
            }
            else Godot.GD.Print("Localization: unknown language " + currentId);
            KeyToLocal = table;
        }

        // The active text, or the key itself where there is none (reported unless quiet).
        public static string Localize(string key, bool quiet = false)
        {
            if (KeyToLocal.TryGetValue(key, out var text)) return text;
            if (!quiet) Godot.GD.Print("Localization: no text for " + key);
            return key;
        }
    }
}
