// Stand-in for the Harmony copy that the game's loader ships (assembly AshHarmony): its own
// HarmonyLib.Harmony and HarmonyMethod types, in the shape the mod's LoaderCopy drives, handing
// every patch on to Lib.Harmony.
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib
{
    public class Harmony(string id)
    {
        private readonly LibHarmony::HarmonyLib.Harmony _inner = new(id);

        public MethodInfo Patch(MethodBase original, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null,
            HarmonyMethod? transpiler = null, HarmonyMethod? finalizer = null) =>
            _inner.Patch(original, prefix?.Inner, postfix?.Inner, transpiler?.Inner, finalizer?.Inner);
    }

    public class HarmonyMethod(MethodInfo method)
    {
        internal LibHarmony::HarmonyLib.HarmonyMethod Inner { get; } = new(method);
    }
}
