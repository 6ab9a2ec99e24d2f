using System.Reflection;

namespace AshRuLocalizer;

/// <summary>
/// Entry point: applies this mod's game patches once per process and writes the
/// mod's log (OS temp dir and the Godot console).
/// </summary>
public static class LocalizerMod {
    // The folder above the one that holds this assembly.
    internal static string ModDir =>
    Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))!;
    internal const string LogFile = "ashlanguagesmod.log";
    internal const string DisplayName = "Languages Mod";

    internal static readonly HashSet<string> Fields = ["label", "description", "text", "displaylabel"];

    private static readonly object Gate = new();
    /// <summary>
    /// If an assembly with one of these names is already loaded, this copy applies nothing.
    /// </summary>
    private static readonly string[] OlderAssemblies = ["AshRuLocalizer"];

    /// <summary>
    /// Applies the patches through the given loader route. Only the first copy to
    /// arrive does any work; a later copy, or a copy running beside an older build
    /// of this mod, stands down.
    /// </summary>
    public static void ApplyAll(string route) {
        lock (Gate) {
            // AppDomain data is shared by every copy of this assembly in the process, while each
            // copy has its own static fields.
            if (AppDomain.CurrentDomain.GetData(AppliedKey) is string applied) {
                if (applied != route)
                    Log($"already applied through the {applied}; the copy loaded through the {route} stands down.");
                return;
            }
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                string name = loaded.GetName().Name!;
                if (Array.IndexOf(OlderAssemblies, name) >= 0) {
                    Log($"an older copy of this mod ({name}, {loaded.GetName().Version}) is already running; this copy " +
                        "stands down. Remove the older copy (AshRuLocalizerNative in the game's Mods folder, or update it in the RenriMex Hub).");
                    // Recorded in place of a route, so any later copy also stands down.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy (" + name + ")");
                    return;
                }
            }
            // Marked before patching, so if Apply throws, no later copy retries.
            AppDomain.CurrentDomain.SetData(AppliedKey, route);
        }
        try {
            RenriMex.NativeKit.GamePatches.Apply(new HarmonyLib.Harmony("renrimex.rulocalizer"), Assembly.GetExecutingAssembly());
            Log("Languages Mod initialised through the " + route + "; Harmony postfix on Localization.LoadLocals applied.");
        } catch (Exception ex) { Log("Init failed: " + ex); }
    }

    internal static void Log(string m) {
        // Each sink has its own try, so a failed file write still prints to the console and Log
        // never throws.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), LogFile), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        try { Godot.GD.Print("[Languages Mod] " + m); } catch { }
    }
    private const string AppliedKey = "renrimex.rulocalizer.applied";
}
