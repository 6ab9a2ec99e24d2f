/*
 * Most facts share one run of the sample pack, which the Lazy starts once for all of them, and
 * read its output cut at the "== language en" header that Program prints before each language; the
 * rest each run their own copy of the game after changing its files. Checks are plain substring
 * matches on the mod's log lines and on the menu, name lists and items that Program prints.
 */
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace AshLanguagesMod.Tests;

// The jobs as the game runs them: example/ on the sample pack, in Russian, then English.
public class JobTests
{
    /// <summary>
    /// Lazy with default thread safety runs the process only once even when facts read it in
    /// parallel, and a failure is cached and rethrown to every reader.
    /// </summary>
    private static readonly Lazy<string> Sample = new(() => GameRun.Run(_ => { }, "ru", "en"));
    /// <summary>
    /// Everything before the English header, so the start-up log lines (patch counts, language
    /// packs) count as part of the Russian run.
    /// </summary>
    private static string Ru => Sample.Value.Split("== language en")[0];
    private static string En => Sample.Value.Split("== language en")[1];

    [Fact]
    public void StartPatchesThroughTheLoaderCopy()
    {
        // Program loads Loader/AshHarmony.dll from the sample game folder before any mod, so every
        // patch finds a loader copy.
        Assert.Contains("11 game patch(es) applied: 11 through the game loader's Harmony copy", Sample.Value);
        Assert.Contains("Languages Mod initialised through the game mod loader", Sample.Value);
    }

    [Fact]
    public void PackIsFoundAndNamesItsLanguage()
    {
        Assert.Contains("language packs: ru", Ru);
        // en keeps its id as DisplayName, since LocalizationLanguage defaults to it; only ru gets
        // a name from its pack.
        Assert.Contains("items [en, Русский]", Ru);
    }

    [Fact]
    public void BundledLocaleWinsOverTheGameTable()
    {
        Assert.Contains("Title: 'Восхождение'", Ru);
        Assert.Contains("Quit: 'Выйти'", Ru);
        Assert.Contains("New Game: 'Новая игра'", Ru);
    }

    [Fact]
    public void BundledNamesInheritAndAppend()
    {
        // The female list keeps its own first names, takes the male last names as they are, and
        // adds Звезда after the inherited nick Гроза.
        Assert.Contains("male names: first [Иван, Пётр] last [Сидоров, Орлов] nick [Гроза]", Ru);
        Assert.Contains("female names: first [Анна, Мария] last [Сидоров, Орлов] nick [Гроза, Звезда]", Ru);
    }

    [Fact]
    public void DecFieldsFollowTheLanguage()
    {
        // Only the label turns Russian; the description stays as the English text.
        Assert.Contains("item Sword: 'меч' 'A sharp blade.'", Ru);
        Assert.Contains("item Sword: 'sword'", En);
    }

    [Fact]
    public void OverlaySwapsUiTextAndIsClearedOnChange()
    {
        // MainMenu sets its tooltips as literal English, so they change only through the overlay:
        // "Start a new colony" as a whole string, "Saves found: 3" through the template with the
        // number kept, "Quit to desktop" through the prefix with the rest, desktop, left as it
        // was.
        Assert.Contains("-> 1 string(s), 1 template(s), 1 prefix(es) active.", Ru);
        Assert.Contains("(PATCH WORKS)", Ru);
        Assert.Contains("tooltip 'Начать новую колонию'", Ru);
        Assert.Contains("tooltip 'Найдено сохранений: 3'", Ru);
        Assert.Contains("tooltip 'Выход: desktop'", Ru);
        Assert.Contains("language='none' -> 0 string(s)", En);
        Assert.Contains("tooltip 'Start a new colony'", En);
    }

    [Fact]
    public void DropdownIsRestoredTopRightOnEveryBuild()
    {
        // Width 72 = 8 × 7 characters of Русский + 16; x = 1152 − 25 − 72 = 1055, y is the 25 px
        // margin.
        Assert.Contains("[langmenu] pos=(1055, 25) size=(72, 24)", Ru);
        foreach (var part in new[] { Ru, En })
        {
            // One line per run shows the dropdown made on the previous build was freed and not
            // left beside the new one.
            Assert.Single(part.Split('\n'), l => l.Contains("Language Select"));
            Assert.Contains("position (1055, 25) anchors (1, 1)", part);
        }
    }

    [Fact]
    public void PackFontIsAddedAsFallbackAndProblemsAreLogged()
    {
        string output = GameRun.Run(game =>
        {
            var mod = GameRun.ModDir(game);
            Directory.CreateDirectory(Path.Combine(mod, "Fonts"));
            // The first four bytes are the signature FontFile.LoadDynamicFont accepts; the rest is
            // filler.
            File.WriteAllBytes(Path.Combine(mod, "Fonts", "pack.ttf"), [0, 1, 0, 0, 9, 9]);
            File.WriteAllText(Path.Combine(mod, "Locales", "ru", "pack.xml"), "<LanguagePack><Font>pack.ttf</Font></LanguagePack>");
            Directory.CreateDirectory(Path.Combine(mod, "Locales", "en"));
            File.WriteAllText(Path.Combine(mod, "Locales", "en", "data.xml"), "<Language />");
            File.WriteAllText(Path.Combine(mod, "Locales", "en", "pack.xml"), "<LanguagePack><Font>gone.ttf</Font></LanguagePack>");
            Directory.CreateDirectory(Path.Combine(mod, "Locales", "de"));
            File.WriteAllText(Path.Combine(mod, "Locales", "de", "data.xml"), "<Language />");
            // The DisplayName element is never closed, so this pack.xml cannot be parsed.
            File.WriteAllText(Path.Combine(mod, "Locales", "de", "pack.xml"), "<LanguagePack><DisplayName>");
        }, "ru", "en");
        // The theme's variation, its base font, the Label font and ThemeDB.FallbackFont.
        Assert.Contains("ru font: pack.ttf added as the fallback of 4 font(s) (project theme found).", output);
        Assert.Contains("gone.ttf not found — system fallback only.", output);
        Assert.Contains("de: pack.xml unreadable", output);
        // de and en count as packs once their folders hold a data.xml.
        Assert.Contains("language packs: de, en, ru", output);
    }

    [Fact]
    public void WithoutLoaderCopyEveryPatchGoesThroughTheModsHarmony()
    {
        string output = GameRun.Run(game =>
        {
            Directory.Delete(Path.Combine(game, "Loader"), true);
            // With no Locales folder the dropdown lists only en: 8 × 2 + 16 = 32 wide, so x = 1152
            // − 25 − 32 = 1095.
            Directory.Delete(Path.Combine(GameRun.ModDir(game), "Locales"), true);
        }, "en");
        Assert.Contains("11 game patch(es) applied: 0 through the game loader's Harmony copy, 11 through this mod's Harmony.", output);
        Assert.Contains("no Locales folder at", output);
        Assert.Contains("dec content (en): scanned 5 decs", output);
        Assert.Contains("position (1095, 25) anchors (1, 1)", output);
    }

    [Fact]
    public void WithoutHarmonyNothingStarts()
    {
        // Without this file Ensure's Assembly.Load finds no 0Harmony and fails; the button text
        // still comes from the game's own ru table, while the tooltip stays English since no
        // overlay runs.
        string output = GameRun.Run(game => File.Delete(Path.Combine(GameRun.ModDir(game), "Assemblies", "0Harmony.dll")), "ru");
        Assert.Contains("Harmony (0Harmony.dll) could not be loaded; nothing is patched", output);
        Assert.DoesNotContain("initialised", output);
        Assert.Contains("New Game: 'Новая игра' tooltip 'Start a new colony'", output);
    }

    [Fact]
    public void OlderCopyMakesThisCopyStandDown()
    {
        string output = GameRun.Run(game =>
        {
            // Program loads the assemblies of every mod folder before the Dec loader starts the
            // mod, so this marker is loaded whatever the order of the folders.
            var older = Directory.CreateDirectory(Path.Combine(game, "Mods", "Older", "Assemblies")).FullName;
            WriteEmptyAssembly(Path.Combine(older, "AshRuLocalizer.dll"), new AssemblyName("AshRuLocalizer"));
        }, "ru");
        Assert.Contains("an older copy of this mod (AshRuLocalizer", output);
        Assert.DoesNotContain("initialised", output);
    }

    [Fact]
    public void FailureInsideStartIsReported()
    {
        // A 0Harmony without Harmony's types: Ensure loads it, Start cannot resolve HarmonyLib.Harmony.
        string output = GameRun.Run(game => WriteEmptyAssembly(Path.Combine(GameRun.ModDir(game), "Assemblies", "0Harmony.dll"),
            typeof(HarmonyLib.Harmony).Assembly.GetName()), "en");
        Assert.Contains("[Languages Mod] could not start: System.TypeLoadException", output);
        Assert.DoesNotContain("initialised", output);
    }

    /// <summary>
    /// Writes a dll holding only the given identity and one empty type, so name checks match it
    /// while none of the expected types resolve.
    /// </summary>
    private static void WriteEmptyAssembly(string path, AssemblyName name)
    {
        var builder = new PersistedAssemblyBuilder(name, typeof(object).Assembly);
        builder.DefineDynamicModule(name.Name!).DefineType("Marker").CreateType();
        builder.Save(path);
    }
}
