/*
 * Provides the base class for these tests. Its constructor resets the engine host and the static
 * workshop, sound, Harmony, loader and preload registries, creates a GM and scene settings, and
 * starts recording warnings and errors in Errors. Protected helpers build children, inactive
 * prefab-like objects, workshop groups and parts, attachment points and hands, and Step advances
 * the host frame by frame. The assembly attribute makes tests run one at a time over this static
 * state.
 */
using System.Collections.Generic;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a clean engine, workshop and game, with the game manager running.</summary>
public abstract class EngineTest
{
    protected readonly List<string> Errors = new List<string>();

    protected EngineTest()
    {
        EngineHost.Reset();
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary = new Dictionary<string, ModularWorkshopPartsDefinition>();
        SM.PlayedCoreSounds.Clear();
        SM.PlayedCoreSoundPositions.Clear();
        HarmonyLib.Harmony.Instances.Clear();
        OtherLoader.OtherLoader.DirectLoadMods.Clear();
        Sodalite.Api.GameAPI.PreloadedAssets.Clear();
        new GameObject("GM").AddComponent<GM>();
        GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
        // Any message other than a plain log, such as a warning, error or exception, is added to
        // Errors for the tests to check.
        Application.logMessageReceived += (condition, stack, type) => { if (type != LogType.Log) Errors.Add(condition); };
    }

    protected static void Step(int frames = 1, float dt = 0.02f)
    {
        // Each frame is one EngineHost.Step of dt seconds, 0.02 unless given.
        for (int i = 0; i < frames; i++) EngineHost.Step(dt);
    }

    protected static Transform Child(Component parent, string name, Vector3 localPosition = default(Vector3))
    {
        Transform t = new GameObject(name).transform;
        // Parenting without keeping the world position lets the local position set next stand
        // exactly as given.
        t.SetParent(parent.transform, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>An inactive object, as a prefab is built in code before its fields are set.</summary>
    protected static T Inactive<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        // Deactivating before AddComponent holds back the component's activation until the test
        // calls SetActive(true).
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    protected static ModularWorkshopPartsDefinition Group(string id, params GameObject[] prefabs)
    {
        ModularWorkshopPartsDefinition def = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        def.ModularPartsGroupID = id;
        def.ModularPrefabs.AddRange(prefabs);
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary[id] = def;
        return def;
    }

    /// <summary>A part prefab (kept inactive, as an asset) of the given part type, registered in its group.</summary>
    protected static T Part<T>(string group, string partName) where T : ModularWeaponPart
    {
        T part = Inactive<T>(partName);
        part.Name = partName;
        ModularWorkshopPartsDefinition def;
        // The part joins its group if the group exists; otherwise a new group is made with the
        // part as its only prefab.
        if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(group, out def)) def.ModularPrefabs.Add(part.gameObject);
        else Group(group, part.gameObject);
        return part;
    }

    protected static ModularWeaponPartsAttachmentPoint Point(string group, Transform at)
    {
        return new ModularWeaponPartsAttachmentPoint { ModularPartsGroupID = group, ModularPartPoint = at };
    }

    protected static FVRViveHand Hand()
    {
        return new GameObject("Hand").AddComponent<FVRViveHand>();
    }
}
