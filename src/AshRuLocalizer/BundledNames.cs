/*
 * Swaps the game's in-play male and female name lists for lists read from the mod folder's XML
 * file. Apply uses the pack's prefix to choose which decNames to take. LoadFile reads every
 * NameListDec and resolves parent inheritance into NameLists. Copy then writes First, Last and
 * Nick onto the game's own NameListDec objects through Assign. The LogCounts calls before and
 * after the copy only report list sizes.
 */
using System.Xml.Linq;
using Ascent.Entities;

namespace AshRuLocalizer;

/// <summary>
/// Replaces the game's male and female name lists with a bundled pack's own
/// lists, read from Names/Names.xml in the mod folder. Entries are NameListDec
/// elements keyed by decName; a "parent" attribute inherits the parent's lists,
/// and a list with mode="append" extends the inherited one instead of replacing it.
/// A failure here is logged and skipped.
/// </summary>
internal static class BundledNames
{
    internal static void Apply(Pack pack)
    {
        // The prefix selects this pack's entries in the file; the male list, for example, is
        // looked up under prefix + "MaleNames". A pack without a prefix changes no names.
        var prefix = pack.NamesPrefix;
        if (prefix == null) return;
        try
        {
            // Reports whether NameListOf.MaleNames is the very instance the Dec database holds, so
            // writing its fields also changes the database entry.
            LocalizerMod.Log("names: NameListOf.MaleNames is Database.Get(\"MaleNames\") = " +
                ReferenceEquals(NameListOf.MaleNames, Dec.Database<NameListDec>.Get("MaleNames")));
            var bundled = LoadFile();
            // A missing or unreadable file leaves the game's lists exactly as they were.
            if (bundled == null) return;
            LogCounts(prefix + "NeutralNames (base)", bundled.GetValueOrDefault(prefix + "NeutralNames"));
            LogCounts(prefix + "MaleNames (resolved)", bundled.GetValueOrDefault(prefix + "MaleNames"));
            LogCounts(prefix + "FemaleNames (resolved)", bundled.GetValueOrDefault(prefix + "FemaleNames"));
            Copy(bundled, prefix + "MaleNames", NameListOf.MaleNames, "MaleNames");
            Copy(bundled, prefix + "FemaleNames", NameListOf.FemaleNames, "FemaleNames");
            LogCounts("MaleNames (in play)", NameListOf.MaleNames);
            LogCounts("FemaleNames (in play)", NameListOf.FemaleNames);
        }
        catch (Exception ex) { LocalizerMod.Log("names: apply failed: " + ex); }
    }

    private static void LogCounts(string label, NameListDec? dec)
    {
        // Wraps the dec's three list references, without copying them, so both overloads log in
        // the same format.
        LogCounts(label, dec is null ? null : new NameLists { First = dec.First, Last = dec.Last, Nick = dec.Nick });
    }

    private static void LogCounts(string label, NameLists? lists)
    {
        if (lists == null) { LocalizerMod.Log("names: " + label + " — not found"); return; }
        // Each count is padded to width 4, and -1 stands for a missing list.
        LocalizerMod.Log($"names: {label,-26} First {Count(lists.First),4}, Last {Count(lists.Last),4}, Nick {Count(lists.Nick),4}");
    }

    // -1 marks a missing list.
    private static int Count(List<string>? list) => list?.Count ?? -1;

    /// <summary>
    /// Replaces fields on the existing target object rather than the NameListOf reference, so
    /// anything holding that NameListDec sees the new lists.
    /// </summary>
    private static void Copy(Dictionary<string, NameLists> bundled, string sourceDecName, NameListDec? target, string targetLabel)
    {
        var source = bundled.GetValueOrDefault(sourceDecName);
        if (source == null)
        {
            LocalizerMod.Log("names: " + sourceDecName + " not found in Names/Names.xml — leaving " + targetLabel + " untouched.");
            return;
        }
        if (target is null)
        {
            LocalizerMod.Log("names: NameListOf." + targetLabel + " is null — skipping.");
            return;
        }
        // Each list is handled on its own: a source with 40 First names, no Last and an empty Nick
        // logs "First 40, Last -1, Nick -1", and only First changes.
        int first = Assign(source.First, ref target.First);
        int last = Assign(source.Last, ref target.Last);
        int nick = Assign(source.Nick, ref target.Nick);
        LocalizerMod.Log($"names: {sourceDecName} -> {targetLabel}  First {first}, Last {last}, Nick {nick}");
    }

    // An empty or missing bundled list leaves the game's list as it is.
    private static int Assign(List<string>? source, ref List<string> target)
    {
        if (source == null || source.Count == 0) return -1;
        // A fresh copy keeps the game's list from sharing an instance with the resolved
        // dictionary.
        target = new List<string>(source);
        return target.Count;
    }

    private static Dictionary<string, NameLists>? LoadFile()
    {
        var path = Path.Combine(LocalizerMod.ModDir, "Names", "Names.xml");
        try
        {
            if (!File.Exists(path))
            {
                LocalizerMod.Log("names: " + path + " not found — names left as they are.");
                return null;
            }
            // A later entry with the same decName overwrites an earlier one, and entries without a
            // decName are skipped.
            var raw = new Dictionary<string, XElement>();
            foreach (var el in XDocument.Load(path).Root!.Elements("NameListDec"))
            {
                var decName = (string?)el.Attribute("decName");
                if (!string.IsNullOrEmpty(decName)) raw[decName] = el;
            }

            var resolved = new Dictionary<string, NameLists>();
            // A memoised recursive resolve: the parent is resolved first so its lists can be
            // inherited. An unknown parent yields null, which means no inheritance. Once depth
            // passes 8 the call also returns null, which ends a parent cycle; the deepest entry in
            // the cycle then resolves as if it had no parent.
            NameLists? Resolve(string name, int depth)
            {
                if (resolved.TryGetValue(name, out var done)) return done;
                if (depth > 8 || !raw.TryGetValue(name, out var dec)) return null;
                var parentName = (string?)dec.Attribute("parent");
                var parent = parentName == null ? null : Resolve(parentName, depth + 1);
                var lists = new NameLists
                {
                    First = Field(dec, "First", parent?.First),
                    Last = Field(dec, "Last", parent?.Last),
                    Nick = Field(dec, "Nick", parent?.Nick),
                };
                resolved[name] = lists;
                return lists;
            }
            // Parents that are already resolved come from the cache instead of being built again.
            foreach (var name in raw.Keys) Resolve(name, 0);
            return resolved;
        }
        catch (Exception ex) { LocalizerMod.Log("names: could not read " + path + ": " + ex.Message); return null; }
    }

    /// <summary>
    /// A missing element copies the inherited list, or gives null. A present element's li values
    /// replace the inherited list unless mode="append" is set. For example, a parent First of [A,B]
    /// and a child First of [C] give [A,B,C] with append and [C] without it. An empty element
    /// without append gives an empty list, which Assign treats as "keep the game's list".
    /// </summary>
    private static List<string>? Field(XElement dec, string fieldName, List<string>? inherited)
    {
        var list = dec.Element(fieldName);
        if (list == null) return inherited != null ? new List<string>(inherited) : null;
        var own = new List<string>();
        foreach (var li in list.Elements("li")) own.Add(li.Value);
        if ((string?)list.Attribute("mode") == "append" && inherited != null)
        {
            var merged = new List<string>(inherited);
            merged.AddRange(own);
            return merged;
        }
        return own;
    }

    /// <summary>
    /// A null field means no level of the inheritance chain supplied that list.
    /// </summary>
    private sealed class NameLists
    {
        public List<string>? First;
        public List<string>? Last;
        public List<string>? Nick;
    }
}
