namespace RenriMex.NativeKit;

using System.Linq;
using System.Reflection;

/// <summary>
/// Makes this mod's Harmony (assembly 0Harmony) loadable before the mod starts, from the
/// 0Harmony.dll that ships beside the mod's assembly, and keeps the kit's own log for where the
/// mod's log cannot be used yet.
/// </summary>
internal static class HarmonyHome
{
    private const string HarmonyName = "0Harmony";
    private static string _displayName = "NativeKit";
    private static string _logFile = "nativekit.log";
    private static bool _hooked;

    internal static bool Ensure(string displayName, string logFile)
    {
        _displayName = displayName;
        _logFile = logFile;
        try
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == HarmonyName)) return true;
            if (!_hooked)
            {
                _hooked = true;
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            }
            // Loads it now, so a missing copy is reported here and not as a type load failure later.
            Assembly.Load(HarmonyName);
            return true;
        }
        catch (Exception e)
        {
            Report(displayName, logFile, "Harmony (" + HarmonyName + ".dll) could not be loaded; nothing is patched: " + e.Message);
            return false;
        }
    }

    // Where the runtime cannot find 0Harmony itself, it is taken from beside this assembly.
    private static Assembly? Resolve(object? sender, ResolveEventArgs args)
    {
        if (new AssemblyName(args.Name).Name != HarmonyName) return null;
        var path = Path.Combine(Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location)!, HarmonyName + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    /// <summary>
    /// Appends the line to the log file in the temp folder, in the mod log's format, and writes it
    /// to the console. Never throws.
    /// </summary>
    internal static void Report(string displayName, string logFile, string message)
    {
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine); } catch { }
        try { Console.WriteLine("[" + displayName + "] " + message); } catch { }
    }

    /// <summary>Reports under the names the last Ensure was given.</summary>
    internal static void Report(string message) => Report(_displayName, _logFile, message);
}
