// Stand-in for the one member of the mod loader's own fork of Harmony that NuGet's Lib.Harmony
// lacks: PatchAll(Type) applies the patches of that one class, through Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
