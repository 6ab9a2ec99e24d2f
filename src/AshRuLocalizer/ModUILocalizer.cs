using System.Collections.Generic;
using System.Xml.Linq;
using Ascent.Engine;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshRuLocalizer
{
    // Overlay entries from each pack's modui.xml, keyed by the exact English UI text. Empty for
    // a language with no overlay. Besides exact entries, an entry may be a template (see
    // Templates) or a prefix.
    internal static class ModUILocalizerMod
    {
        // english -> translated, for the active language
        internal static readonly Dictionary<string, string> ActiveMap = new Dictionary<string, string>();
        // english prefix -> translated prefix, matched in source order
        internal static readonly List<(string, string)> Prefixes = new List<(string, string)>();
        internal static string ActiveId; // null = no overlay active

        /// <summary> Rebuild the active overlay from the pack for this language (or clear it). </summary>
        internal static void SetLanguage(Pack pack)
        {
            // Everything is cleared before loading, so a failed or missing modui.xml leaves no
            // overlay at all, not the previous language's.
            ActiveMap.Clear();
            Prefixes.Clear();
            Templates.Clear();
            ActiveId = null;
            // The memo caches results from the old tables and must go when they change.
            Swap.Reset();

            if (pack != null && System.IO.File.Exists(pack.ModUiXml))
            {
                try
                {
                    var root = XDocument.Load(pack.ModUiXml).Root;
                    foreach (var e in root.Elements("s"))
                    {
                        string en = (string)e.Element("en");
                        string tr = (string)e.Element("tr");
                        if (string.IsNullOrEmpty(en) || string.IsNullOrEmpty(tr)) continue;
                        // A missing or unknown kind attribute falls through to the exact-match
                        // tier.
                        switch ((string)e.Attribute("kind"))
                        {
                            case "template":
                                Templates.Add(en, tr);
                                break;
                            case "prefix":
                                // prefixes are matched in source order
                                Prefixes.Add((en, tr));
                                break;
                            default:
                                // With a duplicate English key, the later entry wins.
                                ActiveMap[en] = tr; // exact-match tier
                                break;
                        }
                    }
                    // Set only after the whole file parsed; on an exception ActiveId stays null
                    // and Swap.Apply does nothing, even for entries already read.
                    ActiveId = pack.Id;
                }
                catch (System.Exception e) { Log(pack.Id + ": modui.xml unreadable: " + e.Message); }
            }

            Log($"language='{pack?.Id ?? "none"}' -> {ActiveMap.Count} string(s), {Templates.Count} template(s), {Prefixes.Count} prefix(es) active.");
        }

        internal static void Log(string m) { LocalizerMod.Log("[modui] " + m); }
    }

    [GamePatch(typeof(Localization), "LoadLocals")]
    static class LoadLocalsGate
    {
        private static void Postfix(string currentId)
        {
            ModUILocalizerMod.SetLanguage(Packs.For(currentId));
            // Packs with only templates or prefixes skip the self-test, since it needs an exact
            // entry to probe.
            if (ModUILocalizerMod.ActiveMap.Count == 0) return;

            // Self-test: an instanced Label proves the Text setter patch fires.
            try
            {
                string k = null, v = null;
                // Takes whichever entry the dictionary enumerates first; any exact entry works as
                // a probe.
                foreach (var kv in ModUILocalizerMod.ActiveMap) { k = kv.Key; v = kv.Value; break; }
                var probe = new Godot.Label();
                probe.Text = k;
                // If the key contains a carriage return, Compute matches the normalized form, so
                // the probe can report a miss even with the patch working.
                ModUILocalizerMod.Log($"self-test: Label.Text '{k}' -> '{probe.Text}' {(probe.Text == v ? "(PATCH WORKS)" : "(PATCH NOT FIRING)")}");
                // Freed at once because the Label is never added to the scene tree.
                probe.Free();
            }
            catch (System.Exception e) { ModUILocalizerMod.Log("self-test failed: " + e.Message); }
        }
    }
}
