using System;
using HarmonyLib;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The modules patch one class of hooks at a time with PatchAll(typeof(Hooks)); Harmony itself only
    /// patches a whole assembly, so this applies the patches that one class declares.
    /// </summary>
    internal static class HarmonyTypes
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
