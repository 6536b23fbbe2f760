// Stand-in for HarmonyX's Harmony.CreateAndPatchAll (BepInEx ships HarmonyX). It hands on to the served
// Lib.Harmony package, which lacks that member, behind the alias LibHarmony.
extern alias LibHarmony;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public class Harmony
    {
        public static readonly List<Harmony> Instances = new List<Harmony>();

        public string Id { get; private set; }

        private Harmony(string id) { Id = id; }

        public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            new LibHarmony::HarmonyLib.Harmony(harmonyInstanceId).PatchAll(assembly);
            // Unlike HarmonyX, the returned instance patched nothing.
            Harmony harmony = new Harmony(harmonyInstanceId);
            Instances.Add(harmony);
            return harmony;
        }
    }
}
