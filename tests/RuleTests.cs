/*
 * Tests the mod's runtime rules inside one process. The mod is started once through a lazily run
 * bootstrap, and its console output is captured. Later tests force that start before they rely on
 * patched setters. Each test writes XML packs into fresh temp folders and hands them to the
 * localizers, then builds or sets Godot controls to see whether text was swapped. Parallel runs
 * are turned off because the tests share the started mod, the redirected console and the loaded
 * language state.
 */
using Ascent.Engine;
using Ascent.UI;
using AshRuLocalizer;
using AshRuLocalizer.Native;
using Godot;
using RenriMex.NativeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshLanguagesMod.Tests;

// A target that does not exist; only GamePatches.Apply on this assembly sees it.
[GamePatch(typeof(MainMenu), "NoSuchMethod")]
static class MissingTargetPatch
{
    private static void Postfix() { }
}

// The rules under the jobs, in this process: the mod is started once as the Dec loader starts it,
// through its own Harmony (no loader copy is loaded here).
public class RuleTests
{
    /// <summary>
    /// The Lazy runs the bootstrap at most once per process, whichever test reads Value first. The
    /// captured output is kept so SecondRouteStandsDown can check which route applied the patches.
    /// </summary>
    private static readonly Lazy<string> Started = new(() => Capture(() => new Bootstrap().PostLoad(_ => { })));

    private static string Capture(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        // Restoring in finally gives the console back to later tests even when the action throws.
        try { action(); } finally { Console.SetOut(previous); }
        return writer.ToString();
    }

    private static Pack WritePack(string file, string xml)
    {
        // Each pack gets its own temp directory, so packs written by different tests never
        // overwrite one another.
        var dir = Directory.CreateTempSubdirectory("ashlanguagesmod-pack").FullName;
        File.WriteAllText(Path.Combine(dir, file), xml);
        return new Pack { Id = "xx", Dir = dir };
    }

    [Fact]
    public void SecondRouteStandsDown()
    {
        Assert.Contains("through this mod's Harmony", Started.Value);
        // A second ApplyAll after the bootstrap has to report standing down instead of patching
        // again.
        string output = Capture(() => LocalizerMod.ApplyAll("test route"));
        Assert.Contains("already applied through the game mod loader; the copy loaded through the test route stands down.", output);
    }

    [Fact]
    public void MissingTargetFailsWithGamePatchException()
    {
        // Only this test assembly is scanned, where MissingTargetPatch names a method MainMenu
        // lacks. The failure surfaces wrapped, with the original MissingMemberException kept as
        // the inner exception.
        var ex = Assert.Throws<GamePatchException>(() => GamePatches.Apply(new HarmonyLib.Harmony("tests"), typeof(RuleTests).Assembly));
        Assert.Contains("MissingTargetPatch could not patch Ascent.UI.MainMenu.NoSuchMethod", ex.Message);
        Assert.IsType<MissingMemberException>(ex.InnerException);
    }

    [Fact]
    public void EveryPatchedSetterSwapsText()
    {
        _ = Started.Value;
        ModUILocalizerMod.SetLanguage(WritePack("modui.xml", "<ModUI><s><en>Play</en><tr>Играть</tr></s></ModUI>"));
        var label = new Label { Text = "Play" };
        var button = new Button { Text = "Play", TooltipText = "Play" };
        var rich = new RichTextLabel { Text = "Play" };
        var label3D = new Label3D { Text = "Play" };
        var option = new OptionButton();
        option.AddItem("Play");
        option.AddItem("Stop");
        // Item 1 is renamed after it is added, so SetItemText is checked as well as AddItem.
        option.SetItemText(1, "Play");
        var popup = new PopupMenu();
        popup.AddItem("Play");
        Assert.All(new[] { label.Text, button.Text, button.TooltipText, rich.Text, label3D.Text,
            option.GetItemText(0), option.GetItemText(1), popup.GetItemText(0) }, text => Assert.Equal("Играть", text));
    }

    [Fact]
    public void MatchingRules()
    {
        _ = Started.Value;
        ModUILocalizerMod.SetLanguage(WritePack("modui.xml", """
            <ModUI>
              <s><en>Hello
            World</en><tr>Привет, мир</tr></s>
              <s kind="template"><en>Day {}</en><tr>День {0}</tr></s>
              <s kind="template"><en>Day {} left</en><tr>Остался день {0}</tr></s>
              <s kind="template"><en>{} / {}</en><tr>{0} из {1}</tr></s>
              <s kind="prefix"><en>Level </en><tr>Уровень </tr></s>
            </ModUI>
            """));
        string Swap(string text) => new Label { Text = text }.Text;
        // Input with CRLF line endings still matches the entry whose en text spans two lines.
        Assert.Equal("Привет, мир", Swap("Hello\r\nWorld"));
        // "Day 5 left" also fits "Day {}" with {} = "5 left". The result shows that the longer
        // template wins.
        Assert.Equal("Остался день 5", Swap("Day 5 left"));
        Assert.Equal("День one", Swap("Day one"));
        // "Wave 3 / 7" becomes "Wave 3 из 7", yet "a / b" stays unchanged. So a template match
        // depends on the captured values, not only on the literal text around the placeholders.
        Assert.Equal("Wave 3 из 7", Swap("Wave 3 / 7"));
        Assert.Equal("a / b", Swap("a / b"));
        Assert.Equal("Уровень 5", Swap("Level 5"));
        // The prefix is "Level " with a trailing space, so "Levels" does not match.
        Assert.Equal("Levels", Swap("Levels"));
    }

    [Fact]
    public void BundledLocaleMapsTheOldTranslationToo()
    {
        _ = Started.Value;
        var game = Directory.CreateTempSubdirectory("ashlanguagesmod-game").FullName;
        Directory.CreateDirectory(Path.Combine(game, "xx"));
        File.WriteAllText(Path.Combine(game, "xx", "data.xml"), "<Language><Keys><Btn_Quit>Quit</Btn_Quit><Btn_Play>Play</Btn_Play></Keys></Language>");
        Localization.ReadLanguages(game);
        Localization.LoadLocals("xx");
        // The pack's " Leave " is trimmed. Both the key and the game's old text "Quit" then map to
        // it, while Btn_Play, which the pack does not contain, keeps the game's text.
        BundledLocale.Ensure(WritePack("data.xml", "<Language><Keys><Btn_Quit> Leave </Btn_Quit></Keys></Language>"));
        Assert.Equal("Leave", Localization.Localize("Btn_Quit", true));
        Assert.Equal("Leave", Localization.Localize("Quit", true));
        Assert.Equal("Play", Localization.Localize("Btn_Play", true));
    }
}
