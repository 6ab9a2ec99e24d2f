/*
 * Drives a second Harmony copy, loaded as an assembly named "AshHarmony", entirely through
 * reflection. TryCreate finds that assembly's Harmony and HarmonyMethod types, picks its Patch
 * overload and creates a Harmony instance with the given id. It returns null when that assembly is
 * absent, when it is the very Harmony this mod compiles against, or when any step throws. Patch
 * wraps each patch method in that copy's HarmonyMethod before invoking it. TouchesOwnHarmony flags
 * methods whose signatures use this mod's own Harmony types.
 */
namespace RenriMex.NativeKit;

using System.Linq;
using System.Reflection;

internal sealed class LoaderCopy
{
    private readonly object _harmony;
    private readonly Type _methodType;
    private readonly MethodInfo _patch;
    private LoaderCopy(object harmony, Type methodType, MethodInfo patch)
    { _harmony = harmony; _methodType = methodType; _patch = patch; }

    internal static LoaderCopy? TryCreate(string id)
    {
        try
        {
            Assembly? own = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshHarmony");
            Type? harmonyType = own?.GetType("HarmonyLib.Harmony");
            Type? methodType = own?.GetType("HarmonyLib.HarmonyMethod");
            if (harmonyType is null || methodType is null || harmonyType == typeof(HarmonyLib.Harmony)) return null;
            // The first parameter takes the original method, and the next four take the
            // HarmonyMethod-typed patch slots.
            MethodInfo? patch = harmonyType.GetMethods().FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length >= 5 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            return patch is null ? null : new LoaderCopy(Activator.CreateInstance(harmonyType, id)!, methodType, patch);
        }
        catch { return null; }
    }

    internal void Patch(MethodBase original, MethodInfo?[] methods)
    {
        // methods needs at least four entries. Slots 1 to 4 get wrappers or null, and any further
        // Patch parameters stay null.
        var args = new object?[_patch.GetParameters().Length];
        args[0] = original;
        for (var i = 0; i < 4; i++) args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_methodType, methods[i]!);
        // The reflection wrapper is unwrapped so callers see the real error Harmony raised.
        try { _patch.Invoke(_harmony, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
    }

    // True when the method's return or parameter types (element and generic
    // arguments included) come from the Harmony assembly this mod is compiled against.
    internal static bool TouchesOwnHarmony(MethodInfo? m)
    {
        if (m is null) return false;
        var own = typeof(HarmonyLib.Harmony).Assembly;
        bool FromOwn(Type? t)
        {
            if (t is null) return false;
            if (t.HasElementType) return FromOwn(t.GetElementType());
            if (t.IsGenericType && t.GetGenericArguments().Any(FromOwn)) return true;
            return t.Assembly == own;
        }
        return FromOwn(m.ReturnType) || m.GetParameters().Any(p => FromOwn(p.ParameterType));
    }
}
