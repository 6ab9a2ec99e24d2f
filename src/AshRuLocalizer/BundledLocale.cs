using System.Xml.Linq;
using HarmonyLib;
using AscentLocalizer = Ascent.Engine.Localization;

namespace AshRuLocalizer;

/// <summary>
/// Merges a bundled pack's own locale (the pack's <c>data.xml</c>
/// <c>&lt;Keys&gt;</c> block) into the game's active key-to-local dictionary.
/// The pack's values win over existing entries for the same key, and an existing
/// translation of a key is also mapped to the pack's value.
///
/// A failure here must never break anything — it is logged and skipped.
/// </summary>
internal static class BundledLocale
{
    /// <summary>
    /// Merges one pack's locale into the game's KeyToLocal dictionary.
    /// </summary>
    internal static void Ensure(Pack pack)
    {
        try
        {
            // This is null when the field is missing or is not a Dictionary<string, string>.
            var k2l = KeyToLocalF?.GetValue(null) as Dictionary<string, string>;
            if (k2l == null) { LocalizerMod.Log("bundled locale: KeyToLocal not reachable — skipping (game may have renamed it)."); return; }

            var merge = Load(pack);
            // Null means the parse failed and was already logged.
            if (merge == null || merge.Count == 0) return;

            // an existing translation of the key also maps to the pack's value
            foreach (var kv in merge)
            {
                // This lookup must run before the line below overwrites the key. Example:
                // k2l["Btn_Quit"]="Quit" and the pack gives "Leave", so both "Quit" and "Btn_Quit"
                // map to "Leave".
                if (k2l.TryGetValue(kv.Key, out var existing) && !string.IsNullOrEmpty(existing))
                    k2l[existing.Trim()] = kv.Value;

                k2l[kv.Key] = kv.Value;                    // the pack's own string WINS
            }
            LocalizerMod.Log($"bundled {pack.Id} locale merged: {merge.Count} key(s) into the active translation table.");
        }
        catch (Exception ex) { LocalizerMod.Log("bundled " + pack.Id + " locale merge failed: " + ex.Message); }
    }

    /// <summary>Reads one pack's locale out of its data.xml &lt;Keys&gt;.</summary>
    private static Dictionary<string, string>? Load(Pack pack)
    {
        try
        {
            var d = new Dictionary<string, string>();
            var keys = XDocument.Load(pack.DataXml).Root?.Element("Keys");
            // Element names become keys, a repeated name keeps its last value, and values are
            // trimmed. Without <Keys> the result is empty and nothing is merged.
            if (keys != null) foreach (var k in keys.Elements()) d[k.Name.LocalName] = k.Value.Trim();
            return d;
        }
        catch (Exception ex) { LocalizerMod.Log("bundled " + pack.Id + " data.xml parse failed: " + ex.Message); return null; }
    }

    private static readonly System.Reflection.FieldInfo? KeyToLocalF =
        AccessTools.Field(typeof(AscentLocalizer), "KeyToLocal");
}
