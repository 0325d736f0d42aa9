// Stand-in for the one part of BepInEx's HarmonyX that Lib.Harmony lacks: PatchAll(Type).
// Everything else is the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXShim
    {
        /// <summary>Applies the patches of one annotated class, as HarmonyX's PatchAll(Type) does.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
