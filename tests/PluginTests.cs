/*
 * Loads the mod assembly through the BepInEx chainloader and checks what its plugins register. The
 * underbarrel plugin is checked for its logger, its Harmony instance, an OtherLoader direct-load
 * entry and a preloaded bundle. The multiple-group-ID plugin adds parts carrying
 * MultipleGroupIDAttachment to further ModularWorkshop groups, and is checked for its timed scans.
 * Extra builds such parts and In queries group membership. Step(n, 0.25f) advances in
 * quarter-second frames, so the 20 s scan window is tested by counting frames.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Melvelin.ModulUnderbarrelM26MASS;
using ModularWorkshop;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class PluginTests : EngineTest
{
    /// <summary>
    /// The assembly is found through the plugin type, so the plugins the chainloader loads and the
    /// folder taken from Mod.Location come from the same file.
    /// </summary>
    private static readonly Assembly Mod = typeof(ModulUnderbarrelM26MASSPlugin).Assembly;

    [Fact]
    public void ModulUnderbarrelM26MASSPlugin_starts_and_registers_its_bundles()
    {
        BaseUnityPlugin plugin = Chainloader.LoadPlugins(Mod).OfType<ModulUnderbarrelM26MASSPlugin>().Single();

        // The plugin's private static Logger must be the very instance that BaseUnityPlugin
        // exposes, and it is named without the GUID's author prefix.
        object logger = typeof(ModulUnderbarrelM26MASSPlugin).GetField("Logger", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Same(typeof(BaseUnityPlugin).GetProperty("Logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin), logger);
        Assert.Equal("ModulUnderbarrelM26MASS", ((ManualLogSource)logger).SourceName);
        // Exactly one Harmony instance exists, and its ID is the plugin GUID.
        Assert.Equal("Melvelin.ModulUnderbarrelM26MASS", Assert.Single(HarmonyLib.Harmony.Instances).Id);
        string folder = Path.GetDirectoryName(Mod.Location);
        OtherLoader.DirectLoadMod load = Assert.Single(OtherLoader.OtherLoader.DirectLoadMods);
        // Only LoadAny names a bundle (the receiver); Dependancy, LoadFirst and LoadLast are empty
        // strings. The path is the assembly's folder.
        Assert.Equal(new[] { folder, "Melvelin.ModulUnderbarrelM26MASS", "", "", "modulunderbarrelm26_receiver", "" },
            new[] { load.Path, load.Guid, load.Dependancy, load.LoadFirst, load.LoadAny, load.LoadLast });
        // Exactly one preloaded asset is expected: the workshop bundle file next to the assembly.
        Assert.Equal(Path.Combine(folder, "mw_modulunderbarrelm26mass"), Assert.Single(Sodalite.Api.GameAPI.PreloadedAssets));
    }

    /// <summary>
    /// The part stays inactive, as a loaded prefab would. Its ModularWeaponPart.Name is set to
    /// partName, because the plugin's duplicate check works on part names.
    /// </summary>
    private static MultipleGroupIDAttachment Extra(string partName, params string[] groups)
    {
        MultipleGroupIDAttachment extra = Inactive<ModularWeaponPart>(partName).gameObject.AddComponent<MultipleGroupIDAttachment>();
        extra.GetComponent<ModularWeaponPart>().Name = partName;
        extra.AdditionalGroupIDs = groups;
        return extra;
    }

    /// <summary>
    /// A group that does not exist yields false instead of throwing, since the lookup uses
    /// TryGetValue.
    /// </summary>
    private static bool In(string group, MultipleGroupIDAttachment part)
    {
        ModularWorkshopPartsDefinition def;
        return ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(group, out def) && def.ModularPrefabs.Contains(part.gameObject);
    }

    [Fact]
    public void MultipleGroupIDPlugin_scans_for_20_seconds_at_start_and_at_each_scene_load()
    {
        // M26 is already in Barrels and asks for Underbarrels (missing), Barrels_AR (existing) and
        // an empty ID.
        MultipleGroupIDAttachment m26 = Extra("M26", "Underbarrels", "Barrels_AR", "");
        Group("Barrels", m26.gameObject);
        GameObject other = Extra("Other").gameObject;
        Group("Barrels_AR", other);

        Chainloader.LoadPlugins(Mod);

        ModularWorkshopPartsDefinition created = ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary["Underbarrels"];
        // A missing group is created on the fly, with asset name "<ID>_DynamicDefinition" and
        // display name and group ID both equal to the requested ID.
        Assert.Equal(new[] { "Underbarrels_DynamicDefinition", "Underbarrels", "Underbarrels" }, new[] { created.name, created.DisplayName, created.ModularPartsGroupID });
        Assert.Equal(new[] { m26.gameObject }, created.ModularPrefabs);
        // In an existing group the part is appended after the prefabs already there. The empty ID
        // creates no group.
        Assert.Equal(new[] { other, m26.gameObject }, ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary["Barrels_AR"].ModularPrefabs);
        Assert.False(ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.ContainsKey(""));

        // A part made 5 s into the scan is registered within seven further frames (1.75 s).
        Step(20, 0.25f); // 5 s
        MultipleGroupIDAttachment late = Extra("Late", "Stocks");
        Step(7, 0.25f);
        Assert.True(In("Stocks", late), "a part loaded while the scan runs is registered within 1.5 s");

        SceneManager.LoadScene("Range"); // asked for while a scan runs: not started twice
        // The scene load came at 6.75 s. Had it restarted the scan, a part made at 21.75 s would
        // still be found by 31.75 s.
        Step(60, 0.25f); // 21.75 s
        MultipleGroupIDAttachment after = Extra("After", "Grips");
        Step(40, 0.25f); // 31.75 s
        Assert.False(In("Grips", after), "the scan stops after 20 s");

        SceneManager.LoadScene("Range");
        // The scan on scene load registers the part without any further Step.
        Assert.True(In("Grips", after), "a scene load scans again");
        // Repeated scans do not append M26 a second time to Barrels_AR.
        Assert.Equal(2, ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary["Barrels_AR"].ModularPrefabs.Count);
    }

    [Fact]
    public void MultipleGroupIDPlugin_skips_parts_of_the_same_name_and_waits_for_the_workshop()
    {
        // "m26" and "M26" differ only in case. Barrels_AR ends up holding only lowerCase while M26
        // still joins Underbarrels, so the name match ignores case and applies per group.
        GameObject lowerCase = Extra("m26").gameObject;
        Group("Barrels_AR", lowerCase);
        MultipleGroupIDAttachment m26 = Extra("M26", "Barrels_AR", "Underbarrels");
        // Both the copy and the reloaded part carry the part name "Grip". The test checks that
        // only the reloaded one is registered.
        MultipleGroupIDAttachment unloaded = Extra("Grip", "Grips");
        MultipleGroupIDAttachment spawned = Object.Instantiate(unloaded);
        Object.Destroy(unloaded.gameObject); // its bundle unloaded, the copy left in the scene
        Step();
        MultipleGroupIDAttachment grip = Extra("Grip", "Grips"); // and loaded again
        // A null dictionary stands for a workshop that is not ready. Ten frames (2.5 s) of
        // scanning pass with nowhere to register, then the dictionary is built and six more frames
        // are stepped.
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary = null;

        Chainloader.LoadPlugins(Mod);
        Step(10, 0.25f);
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary = new System.Collections.Generic.Dictionary<string, ModularWorkshopPartsDefinition>();
        Group("Barrels_AR", lowerCase);
        Step(6, 0.25f);

        Assert.Equal(new[] { lowerCase }, ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary["Barrels_AR"].ModularPrefabs);
        Assert.True(In("Underbarrels", m26));
        Assert.True(In("Grips", grip) && !In("Grips", spawned), "the prefab, not its scene copy");
    }
}
