using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace AshRuLocalizer
{
    // Appends the pack's font to the fallback list of every font in the project theme and of
    // ThemeDB.FallbackFont, so characters the game's own fonts lack are drawn with the pack
    // font. Font variations are followed down to their base fonts.
    internal static class PackFont
    {
        internal static void Apply(Pack pack)
        {
            // Checked before the try, so a null pack would throw here to the caller.
            if (pack.FontFile == null) return; // no pack font configured
            try
            {
                if (!File.Exists(pack.FontFile))
                {
                    LocalizerMod.Log($"{pack.Id} font: {pack.FontFile} not found — system fallback only.");
                    return;
                }
                var font = new FontFile();
                var error = font.LoadDynamicFont(pack.FontFile);
                if (error != Error.Ok)
                {
                    LocalizerMod.Log($"{pack.Id} font: load failed ({error}) — system fallback only.");
                    return;
                }

                // Keyed by instance id so a font reached twice, through the theme and a variation
                // chain, is counted once.
                var seen = new HashSet<ulong>();
                int attached = 0;
                var theme = ThemeDB.GetProjectTheme();
                if (theme != null)
                {
                    attached += Attach(theme.DefaultFont, font, seen);
                    foreach (var typeName in theme.GetFontTypeList())
                        foreach (var fontName in theme.GetFontList(typeName))
                            attached += Attach(theme.GetFont(fontName, typeName), font, seen);
                }
                attached += Attach(ThemeDB.FallbackFont, font, seen);
                LocalizerMod.Log($"{pack.Id} font: {Path.GetFileName(pack.FontFile)} added as the fallback of {attached} font(s) " +
                                 $"(project theme {(theme != null ? "found" : "absent")}).");
            }
            catch (Exception e) { LocalizerMod.Log(pack.Id + " font: failed: " + e.Message); }
        }

        // FontVariations chain to a base font that may itself be a FontVariation — walk the
        // whole variation chain.
        private static int Attach(Font font, FontFile ours, HashSet<ulong> seen)
        {
            // Skips the pack font itself so it never lists itself as a fallback.
            if (font == null || font == ours || !seen.Add(font.GetInstanceId())) return 0;
            int attached = 0;
            // Copies the list and assigns it back, since the setter is what applies the change to
            // the font.
            var fallbacks = new Godot.Collections.Array<Font>(font.Fallbacks);
            // Re-applying the same FontFile instance adds nothing; a new FontFile loaded on a
            // later language change is appended again.
            if (!fallbacks.Contains(ours))
            {
                fallbacks.Add(ours);
                font.Fallbacks = fallbacks;
                attached++;
            }
            if (font is FontVariation variation) attached += Attach(variation.BaseFont, ours, seen);
            return attached;
        }
    }
}
