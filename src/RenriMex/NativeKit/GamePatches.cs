namespace RenriMex.NativeKit;

using System.Linq;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Applies every [GamePatch] class of an assembly. When the game's loader has its own Harmony
/// copy loaded, patches go through it, so every patch of one game method stays in one chain; a
/// class whose patch methods use this mod's Harmony types, or any class when there is no loader
/// copy, goes through the given Harmony.
/// </summary>
internal static class GamePatches
{
    // In the order LoaderCopy.Patch takes them.
    private static readonly string[] PatchMethodNames = ["Prefix", "Postfix", "Transpiler", "Finalizer"];

    internal static void Apply(Harmony harmony, Assembly assembly)
    {
        LoaderCopy? loader = LoaderCopy.TryCreate(harmony.Id);
        int throughLoader = 0, throughOwn = 0;
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            foreach (GamePatchAttribute patch in type.GetCustomAttributes<GamePatchAttribute>())
            {
                try
                {
                    MethodInfo?[] methods = PatchMethodNames.Select(name => type.GetMethod(name,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).ToArray();
                    MethodBase target = Target(patch) ?? throw new MissingMemberException(patch.Type?.FullName, patch.Member);
                    if (loader != null && !methods.Any(LoaderCopy.TouchesOwnHarmony))
                    {
                        loader.Patch(target, methods);
                        throughLoader++;
                        continue;
                    }
                    HarmonyMethod? Wrap(MethodInfo? m) => m is null ? null : new HarmonyMethod(m);
                    harmony.Patch(target, Wrap(methods[0]), Wrap(methods[1]), Wrap(methods[2]), Wrap(methods[3]));
                    throughOwn++;
                }
                catch (Exception ex)
                {
                    throw new GamePatchException($"{type.FullName} could not patch {patch.Type?.FullName}.{patch.Member} ({patch.Kind})", ex);
                }
            }
        }
        HarmonyHome.Report($"{throughLoader + throughOwn} game patch(es) applied: {throughLoader} through the game loader's Harmony copy, " +
            $"{throughOwn} through this mod's Harmony.");
    }

    // Null when the member is not there.
    private static MethodBase? Target(GamePatchAttribute patch) => patch.Kind switch
    {
        GamePatchKind.Getter => AccessTools.PropertyGetter(patch.Type, patch.Member),
        GamePatchKind.Setter => AccessTools.PropertySetter(patch.Type, patch.Member),
        GamePatchKind.Constructor => AccessTools.Constructor(patch.Type, patch.Args),
        _ => AccessTools.Method(patch.Type, patch.Member, patch.Args),
    };
}
