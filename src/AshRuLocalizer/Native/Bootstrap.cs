using System;
using Dec;

namespace AshRuLocalizer.Native
{
    // Entry point: the game's Dec loader calls PostLoad, which starts the localizer once the
    // patch host is ready.
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                // Start runs only when Ensure returns true; on false the localizer is not started
                // and no patches are applied.
                if (RenriMex.NativeKit.HarmonyHome.Ensure(LocalizerMod.DisplayName, LocalizerMod.LogFile))
                    Start();
            }
            catch (Exception e) { RenriMex.NativeKit.HarmonyHome.Report(LocalizerMod.DisplayName, LocalizerMod.LogFile, "could not start: " + e); }
        }

        /// <summary>
        /// Kept out of line so PostLoad can be compiled and its try entered before any type that
        /// Start uses has to resolve; a failure there is then caught and reported.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Start()
        {
            LocalizerMod.ApplyAll("game mod loader");
        }
    }
}
