// Plays the game's part and no more: loads the game loader's Harmony copy, the game's data and
// every mod of the Mods folder (assemblies, then decs), runs the Dec loader, which starts the mod,
// then for each language id given loads the language, rebuilds the main menu and prints it with
// the name lists in play and the item decs.
//   dotnet run --project example -- [--game DIR] ID...
// Without --game it runs on the game folder the build lays out: the stand-in game's data and the
// built mod with the sample pack from example/Mod.
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

var ids = args.ToList();
string game = Path.Combine(AppContext.BaseDirectory, "Game");
int gameArg = ids.IndexOf("--game");
if (gameArg >= 0 && gameArg + 1 < ids.Count)
{
    game = Path.GetFullPath(ids[gameArg + 1]);
    ids.RemoveRange(gameArg, 2);
}

// The loader has its own Harmony copy loaded before any mod.
var loaderHarmony = Path.Combine(game, "Loader", "AshHarmony.dll");
if (File.Exists(loaderHarmony)) Assembly.LoadFrom(loaderHarmony);

// The project theme: a default font that is a variation over a font file, and one font for Label.
var theme = new Theme { DefaultFont = new FontVariation { BaseFont = new FontFile() } };
theme.SetFont("font", "Label", new FontFile());
ThemeDB.SetProjectTheme(theme);

Localization.ReadLanguages(Path.Combine(game, "Data", "Locales"));
var modsDir = Path.Combine(game, "Mods");
var mods = Directory.Exists(modsDir) ? Directory.GetDirectories(modsDir).Order().ToArray() : [];
foreach (var mod in mods)
{
    var assemblies = Path.Combine(mod, "Assemblies");
    if (!Directory.Exists(assemblies)) continue;
    // A mod's own Harmony is left to the mod.
    foreach (var dll in Directory.GetFiles(assemblies, "*.dll").Order())
        if (Path.GetFileName(dll) != "0Harmony.dll") Assembly.LoadFrom(dll);
}

var parser = new Dec.Parser(message => Console.WriteLine("[Dec] " + message));
parser.AddDirectory(Path.Combine(game, "Data", "Decs"));
foreach (var mod in mods)
    if (Directory.Exists(Path.Combine(mod, "Decs"))) parser.AddDirectory(Path.Combine(mod, "Decs"));
parser.Finish();
NameListOf.MaleNames = Dec.Database<NameListDec>.Get("MaleNames");
NameListOf.FemaleNames = Dec.Database<NameListDec>.Get("FemaleNames");

var root = new Window { Name = "root" };
var panel = new Control { Name = "MainMenu", Size = root.GetVisibleRect().Size };
root.AddChild(panel);
foreach (var id in ids)
{
    Console.WriteLine($"== language {id}");
    Localization.LoadLocals(id);
    foreach (var node in panel.GetChildren()) node.QueueFree();
    MainMenu.MakeMenuPanel(panel);
    // The frame ends: what was queued for deletion is freed.
    foreach (var node in panel.GetChildren())
        if (node.IsQueuedForDeletion()) node.Free();

    foreach (var node in panel.GetChildren().OfType<Control>())
    {
        string text = node switch { Label l => l.Text, Button b => b.Text, _ => "" };
        Console.WriteLine($"  {node.Name}: '{text}' tooltip '{node.TooltipText}'");
        if (node is OptionButton dropdown)
            Console.WriteLine($"    items [{string.Join(", ", Enumerable.Range(0, dropdown.ItemCount).Select(dropdown.GetItemText))}] " +
                $"position {dropdown.Position} anchors ({dropdown.AnchorLeft}, {dropdown.AnchorRight})");
    }
    Console.WriteLine("  male names: " + Names(NameListOf.MaleNames));
    Console.WriteLine("  female names: " + Names(NameListOf.FemaleNames));
    foreach (var item in Dec.Database.List.OfType<ItemDec>())
        Console.WriteLine($"  item {item.DecName}: '{item.label}' '{item.description}'");
}

static string Names(NameListDec? names) => names == null ? "none"
    : $"first [{string.Join(", ", names.First)}] last [{string.Join(", ", names.Last)}] nick [{string.Join(", ", names.Nick)}]";
