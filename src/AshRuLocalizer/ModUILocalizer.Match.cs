using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ascent.Engine;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshRuLocalizer
{
    // Templated matching: an entry may contain {} holes (xml marks them kind="template"). The
    // holes match arbitrary text; the translation is formatted with the captured values in
    // order ({0}, {1}, …).
    //
    // Guard against over-matching: every hole must contain a digit unless the template has at
    // least three letters of its own outside the holes. Entries are kept ordered by their
    // letter count, most specific first, and the first match wins.
    internal static class Templates
    {
        internal static int Count => _entries.Count;
        /// <summary>
        /// Templates with fewer than three letters outside the holes are marked Numeric; for
        /// example "{} / {}" has 0 and "Day {}" has 3.
        /// </summary>
        private const int NumericBelow = 3;

        private sealed class Entry
        {
            public string[] Segments;   // literal parts between holes (holes = gaps)
            public string Tr;           // translation, holes as {0}{1}…
            public bool Numeric;
            public int Literal;
            public string En;          // for logging
            public bool Logged;
        }

        private static readonly List<Entry> _entries = new List<Entry>();

        internal static void Clear() { _entries.Clear(); }

        internal static void Add(string en, string tr)
        {
            string[] segs = SplitOnHoles(en);
            int literal = 0;
            foreach (var s in segs)
                for (int i = 0; i < s.Length; i++)
                    if (char.IsLetter(s[i])) literal++;
            var e = new Entry { Segments = segs, Tr = tr, Numeric = literal < NumericBelow, Literal = literal, En = en };
            // Inserted before the first entry with fewer letters, so entries with equal counts
            // keep file order and the most specific is tried first.
            int pos = _entries.FindIndex(x => x.Literal < literal);
            if (pos < 0) _entries.Add(e); else _entries.Insert(pos, e);
        }

        // "aa{}bb{}cc" -> ["aa","bb","cc"]
        private static string[] SplitOnHoles(string template)
        {
            var parts = new List<string>();
            int from = 0;
            while (true)
            {
                int open = template.IndexOf('{', from);
                if (open < 0) break;
                // An unclosed '{' ends the scan, so it and the rest of the text stay literal in
                // the last segment.
                int close = template.IndexOf('}', open);
                if (close < 0) break;
                // Adjacent holes "{}{}" give an empty segment between them; TryMatch then hands
                // the whole remainder to the first hole and the second stays empty, so HolesOk
                // rejects the match.
                parts.Add(template.Substring(from, open - from));
                from = close + 1;
            }
            parts.Add(template.Substring(from));
            return parts.ToArray();
        }

        internal static bool TryApply(string value, out string result)
        {
            result = null;
            foreach (var e in _entries)
            {
                if (TryMatch(value, e.Segments, out string[] holes) && HolesOk(holes, e.Numeric))
                {
                    // Each captured text fills {0}, {1} and so on in order; a translation with
                    // more indexes than holes throws a FormatException, and the catch ends the
                    // search without trying later entries.
                    try { result = string.Format(e.Tr, (object[])holes); }
                    catch { return false; } // malformed translation: the game's own text wins
                    if (!e.Logged)
                    {
                        e.Logged = true;
                        ModUILocalizerMod.Log($"TEMPLATE '{e.En}' matched '{value}' -> '{result}'");
                    }
                    return true;
                }
            }
            return false;
        }

        // A hole must capture non-empty text; templates with few letters of their own also need
        // a digit in every hole.
        private static bool HolesOk(string[] holes, bool numeric)
        {
            foreach (var h in holes)
            {
                if (h.Length == 0) return false;
                if (numeric)
                {
                    bool digit = false;
                    foreach (char c in h) if (char.IsDigit(c)) { digit = true; break; }
                    if (!digit) return false;
                }
            }
            return true;
        }

        private static bool TryMatch(string value, string[] seg, out string[] holes)
        {
            holes = null;
            if (seg == null || seg.Length == 0) return false;
            // The first segment is anchored at the start; an empty one, as in "{} left", matches
            // any value.
            if (!value.StartsWith(seg[0], StringComparison.Ordinal)) return false;
            int at = seg[0].Length;
            var caps = new string[seg.Length - 1];
            for (int i = 1; i < seg.Length; i++)
            {
                string s = seg[i];
                // An empty segment in the middle or at the end makes the hole take the rest of the
                // value.
                if (s.Length == 0) { caps[i - 1] = value.Substring(at); at = value.Length; continue; }
                // Uses the earliest occurrence, so with "{} of {}" and "a of b of c" the first
                // hole is "a" and the second is "b of c".
                int next = value.IndexOf(s, at, StringComparison.Ordinal);
                if (next < 0) return false;
                caps[i - 1] = value.Substring(at, next - at);
                at = next + s.Length;
            }
            // Text after the last segment means no match, so a template can never match a mere
            // prefix of the value.
            if (at != value.Length) return false;
            holes = caps;
            return true;
        }
    }

    // All Text "setter" patches funnel through here. Prefix rewrites the incoming string.
    internal static class Swap
    {
        /// <summary>
        /// When the memo is full it is emptied completely, not trimmed, so memory stays bounded by
        /// this count.
        /// </summary>
        private const int MemoLimit = 8192;
        private static readonly HashSet<string> _logged = new HashSet<string>();
        // Memo of the last computed outcome — including misses (null = leave the value as is).
        // Common runtime strings pass through Apply over and over; the memo makes the repeats a
        // dictionary lookup instead of prefix/template scanning.
        // Cleared on language change (see Reset).
        private static readonly Dictionary<string, string> _memo = new Dictionary<string, string>();
        private static readonly object _gate = new object();
        private static long _calls, _misses, _missTicks;
        private const long ReportEvery = 20000;

        internal static void Reset()
        {
            lock (_gate) { _memo.Clear(); _calls = _misses = _missTicks = 0; }
        }

        internal static void Apply(ref string value)
        {
            // Read before taking the lock; empty strings are never memoized or counted.
            if (value == null || value.Length == 0 || ModUILocalizerMod.ActiveId == null) return;
            // The lock covers the memo, the counters and the _logged set used inside Compute.
            lock (_gate)
            {
                _calls++;
                if (_memo.TryGetValue(value, out var cached))
                {
                    if (cached != null) value = cached;
                    Report();
                    return;
                }
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                string result = Compute(value);
                _missTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                _misses++;
                if (_memo.Count >= MemoLimit) _memo.Clear();
                // Misses are stored as null so repeated untranslated strings skip the template and
                // prefix scan as well.
                _memo[value] = result;
                if (result != null) value = result;
                Report();
            }
        }

        // Runtime cost log: one short line per ReportEvery calls.
        private static void Report()
        {
            // Counts go back to zero on Reset, so the interval restarts with each language change.
            if (_calls % ReportEvery != 0) return;
            double ms = _missTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            ModUILocalizerMod.Log($"cost: {_calls} sets, {_misses} computed ({ms:F1} ms total, " +
                $"{(_misses == 0 ? 0 : ms * 1000 / _misses):F1} µs each), memo {_memo.Count}.");
        }

        // Exact entries first, then templates, then prefixes. Strings without any letter are
        // left alone.
        private static string Compute(string value)
        {
            if (value.IndexOf('\r') >= 0)
            {
                // Match on \n line ends only.
                return Compute(value.Replace("\r\n", "\n").Replace('\r', '\n'));
            }
            if (ModUILocalizerMod.ActiveMap.TryGetValue(value, out string mapped))
            {
                if (_logged.Add(value)) ModUILocalizerMod.Log($"SWAP '{value}' -> '{mapped}'");
                return mapped;
            }
            bool hasLetter = false;
            foreach (char c in value) if (char.IsLetter(c)) { hasLetter = true; break; }
            // Checked after the exact lookup, so an exact entry for a letterless string still
            // applies.
            if (!hasLetter) return null; // pure numbers/symbols — nothing to translate

            if (Templates.TryApply(value, out string templated)) return templated;

            foreach ((string pfx, string pfxTr) in ModUILocalizerMod.Prefixes)
            {
                if (value.StartsWith(pfx, StringComparison.Ordinal))
                {
                    // The unmatched tail is kept as is: with prefix "Level " -> "Уровень " and
                    // "Level 5", the result is "Уровень 5".
                    string nv = pfxTr + value.Substring(pfx.Length);
                    if (_logged.Add("prefix:" + pfx))
                        ModUILocalizerMod.Log($"PREFIX '{pfx}' matched '{value}' -> '{nv}'");
                    return nv;
                }
            }

            return null;
        }
    }

    // Every Text-setter patch below funnels through Swap.Apply; anything unmatched is untouched.
    [GamePatch(typeof(Label), nameof(Label.Text), GamePatchKind.Setter)]
    static class LabelTextPatch
    {
        private static void Prefix(ref string value) => Swap.Apply(ref value);
    }

    // Buttons cover almost every menu choice and confirmation label.
    [GamePatch(typeof(Button), nameof(Button.Text), GamePatchKind.Setter)]
    static class ButtonTextPatch
    {
        private static void Prefix(ref string value) => Swap.Apply(ref value);
    }

    // RichTextLabel covers panels that show descriptions or instructions with BBCode.
    [GamePatch(typeof(RichTextLabel), nameof(RichTextLabel.Text), GamePatchKind.Setter)]
    static class RichTextLabelPatch
    {
        private static void Prefix(ref string value) => Swap.Apply(ref value);
    }

    // Tooltips of any Control.
    [GamePatch(typeof(Control), nameof(Control.TooltipText), GamePatchKind.Setter)]
    static class TooltipTextPatch
    {
        private static void Prefix(ref string value) => Swap.Apply(ref value);
    }

    // Items added to option buttons through the (label, id) overload.
    [GamePatch(typeof(OptionButton), nameof(OptionButton.AddItem), new Type[] { typeof(string), typeof(int) })]
    static class OptionAddItemPatch
    {
        private static void Prefix(ref string label) => Swap.Apply(ref label);
    }

    // Option items renamed at runtime through SetItemText.
    [GamePatch(typeof(OptionButton), nameof(OptionButton.SetItemText), new Type[] { typeof(int), typeof(string) })]
    static class OptionSetItemTextPatch
    {
        private static void Prefix(ref string text) => Swap.Apply(ref text);
    }

    // Context menu items added through the (label, id, accelerator) overload.
    [GamePatch(typeof(PopupMenu), nameof(PopupMenu.AddItem), new Type[] { typeof(string), typeof(int), typeof(Key) })]
    static class PopupAddItemPatch
    {
        private static void Prefix(ref string label) => Swap.Apply(ref label);
    }

    // Label3D draws world-space text. Same funnel as every hook above.
    [GamePatch(typeof(Label3D), nameof(Label3D.Text), GamePatchKind.Setter)]
    static class Label3DTextPatch
    {
        private static void Prefix(ref string value) => Swap.Apply(ref value);
    }
}
