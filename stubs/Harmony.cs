// Stand-in for Harmony.PatchAll(Type), which the Lib.Harmony package lacks: it patches the one
// annotated class it is given.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
