// The host's part, and no more: what BepInEx, the engine and the ModularWorkshop mod would do in the game.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using ModularWorkshop;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // The workshop's parts group, with a part prefab as the mod's bundle holds it.
        GameObject prefab = new GameObject("M26MASS_Underbarrel");
        prefab.SetActive(false);
        prefab.AddComponent<ModularWeaponPart>().Name = "M26 MASS";
        prefab.AddComponent<MultipleGroupIDAttachment>().AdditionalGroupIDs = new[] { "Underbarrels_AR15" };
        ModularWorkshopPartsDefinition group = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        group.name = group.ModularPartsGroupID = "Underbarrels_M4";
        group.ModularPrefabs.Add(prefab);
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary[group.ModularPartsGroupID] = group;

        // BepInEx: load the plugin assembly from its folder and start its plugins.
        string dll = Path.Combine(AppContext.BaseDirectory, "ModulUnderbarrelM26MASS.dll");
        foreach (var plugin in Chainloader.LoadPlugins(Assembly.LoadFrom(dll)))
            Console.WriteLine("plugin started: " + plugin.GetType().Name);

        // The engine: frames past the plugin's 20 s scan.
        for (int frame = 0; frame < 25 * 50; frame++) EngineHost.Step(0.02f);

        foreach (HarmonyLib.Harmony harmony in HarmonyLib.Harmony.Instances)
            Console.WriteLine("Harmony id: " + harmony.Id);
        foreach (OtherLoader.DirectLoadMod load in OtherLoader.OtherLoader.DirectLoadMods)
            Console.WriteLine("OtherLoader direct load: " + load.Guid + " from " + load.Path + " (load any: " + load.LoadAny + ")");
        foreach (string path in Sodalite.Api.GameAPI.PreloadedAssets)
            Console.WriteLine("Sodalite preload: " + path);
        foreach (var entry in ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary)
            Console.WriteLine("parts group " + entry.Key + " (" + entry.Value.name + "): " + string.Join(", ", entry.Value.ModularPrefabs.ConvertAll(p => p.name)));
    }
}
