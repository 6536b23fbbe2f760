/*
 * Adds each part that carries MultipleGroupIDAttachment to the prefab lists of the extra groups
 * named in its AdditionalGroupIDs. On plugin start and on every scene load, a coroutine rescans
 * every 1.5 seconds for about 20 seconds. Each scan picks up loaded objects that belong to no
 * scene and prefabs already listed in existing group definitions. Each prefab and group pair is
 * handled once and recorded in m_registeredPairs. A group missing from the shared dictionary gets
 * a new definition created for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using FistVR;
using ModularWorkshop;
using OpenScripts2;

[BepInPlugin("com.custom.multiplegroupidattachment", "MultipleGroupIDAttachment", "1.0.0")]
public class MultipleGroupIDPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still refers to this instance.
    /// </summary>
    private static MultipleGroupIDPlugin s_instance;
    public static MultipleGroupIDPlugin Instance => s_instance;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Keys have the form "&lt;prefab instance ID&gt;:&lt;group ID&gt;", e.g. "1234:Grips_AR". A
    /// pair is added whether the prefab was injected, was already present, or was skipped by name,
    /// and it is then never processed again.
    /// </summary>
    private HashSet<string> m_registeredPairs = new HashSet<string>();
    /// <summary>
    /// Only one scan routine runs at a time. A scene load during a running routine does not start
    /// another or extend the window.
    /// </summary>
    private bool m_isRunning = false;

    public void Awake()
    {
        s_instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
        TriggerScan();
    }

    public void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (s_instance == this) s_instance = null;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        TriggerScan();
    }

    public void TriggerScan()
    {
        if (!m_isRunning)
        {
            StartCoroutine(RegistrationRoutine());
        }
    }

    private IEnumerator RegistrationRoutine()
    {
        m_isRunning = true;
        float totalWait = 0f;

        // Each pass scans, waits 1.5 s, then adds 1.5. The loop exits once the counter reaches
        // 21.0 after 14 waits. That gives 14 scans in the loop plus the final one, 15 in all.
        while (totalWait < 20f)
        {
            ProcessRegistrations();
            yield return new WaitForSeconds(1.5f);
            totalWait += 1.5f;
        }

        ProcessRegistrations();
        m_isRunning = false;
    }

    private void ProcessRegistrations()
    {
        // Until the parts dictionary exists, a scan does nothing. The next tick of the routine
        // tries again.
        if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary == null) return;

        // 1. Scan loaded prefabs (scene copies are skipped)
        MultipleGroupIDAttachment[] loadedParts = Resources.FindObjectsOfTypeAll<MultipleGroupIDAttachment>();
        if (loadedParts != null && loadedParts.Length > 0)
        {
            for (int s = 0; s < loadedParts.Length; s++)
            {
                MultipleGroupIDAttachment part = loadedParts[s];
                // FindObjectsOfTypeAll also returns inactive objects and assets. An invalid scene
                // means the object belongs to no loaded scene, so only prefab-like objects are
                // injected.
                if (part != null && part.gameObject != null && !part.gameObject.scene.IsValid() && part.AdditionalGroupIDs != null && part.AdditionalGroupIDs.Length > 0)
                {
                    InjectPrefabIntoGroups(part.gameObject, part.AdditionalGroupIDs);
                }
            }
        }

        // 2. Scan base dictionary definitions
        if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Count > 0)
        {
            // The values are copied first because InjectPrefabIntoGroups may add new groups to the
            // dictionary. Enumerating Values directly while it changes would throw.
            List<ModularWorkshopPartsDefinition> definitions = new List<ModularWorkshopPartsDefinition>(ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Values);
            for (int g = 0; g < definitions.Count; g++)
            {
                ModularWorkshopPartsDefinition def = definitions[g];
                if (def == null || def.ModularPrefabs == null) continue;

                for (int p = 0; p < def.ModularPrefabs.Count; p++)
                {
                    GameObject prefab = def.ModularPrefabs[p];
                    if (prefab == null) continue;

                    MultipleGroupIDAttachment part = prefab.GetComponent<MultipleGroupIDAttachment>();
                    if (part != null && part.AdditionalGroupIDs != null && part.AdditionalGroupIDs.Length > 0)
                    {
                        InjectPrefabIntoGroups(prefab, part.AdditionalGroupIDs);
                    }
                }
            }
        }
    }

    private void InjectPrefabIntoGroups(GameObject prefab, string[] targetGroupIDs)
    {
        ModularWeaponPart weaponPart = prefab.GetComponent<ModularWeaponPart>();
        string partName = weaponPart != null ? weaponPart.Name : prefab.name;
        // The instance ID identifies the prefab object in the registration key. A partName falling
        // back to prefab.name is only used for the name check below.
        int prefabID = prefab.GetInstanceID();

        for (int i = 0; i < targetGroupIDs.Length; i++)
        {
            string targetGroupID = targetGroupIDs[i];
            if (string.IsNullOrEmpty(targetGroupID)) continue;

            string registrationKey = prefabID.ToString() + ":" + targetGroupID;
            if (m_registeredPairs.Contains(registrationKey)) continue;

            ModularWorkshopPartsDefinition def;
            // With an existing group whose ModularPrefabs is null, the pair is not recorded, so it
            // is retried on each scan.
            if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(targetGroupID, out def))
            {
                if (def != null && def.ModularPrefabs != null)
                {
                    // Check if part name already exists in the group dictionary
                    if (IsPartNameAlreadyInGroup(def, partName))
                    {
                        m_registeredPairs.Add(registrationKey);
                        continue;
                    }

                    // Guards prefabs without a ModularWeaponPart, which the name check cannot
                    // catch, from being added twice.
                    if (!def.ModularPrefabs.Contains(prefab))
                    {
                        def.ModularPrefabs.Add(prefab);
                        m_registeredPairs.Add(registrationKey);
                        if (EnableDebugLogging) Debug.Log($"[MultipleGroupIDAttachment] Injected prefab '{prefab.name}' into existing group: {targetGroupID}");
                    }
                    else
                    {
                        m_registeredPairs.Add(registrationKey);
                    }
                }
            }
            else
            {
                // Create new definition dynamically
                def = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
                // The new definition takes its name, group ID and display name from the group ID,
                // and is stored under that key with this prefab as its only entry.
                def.name = targetGroupID + "_DynamicDefinition";
                def.ModularPartsGroupID = targetGroupID;
                def.DisplayName = targetGroupID;
                def.ModularPrefabs = new List<GameObject>();
                def.ModularPrefabs.Add(prefab);

                ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Add(targetGroupID, def);
                m_registeredPairs.Add(registrationKey);
                if (EnableDebugLogging) Debug.Log($"[MultipleGroupIDAttachment] Created dynamic group '{targetGroupID}' and registered prefab: {prefab.name}");
            }
        }
    }

    private bool IsPartNameAlreadyInGroup(ModularWorkshopPartsDefinition def, string targetPartName)
    {
        // Prefabs without a ModularWeaponPart never match, so a prefab identified only by its
        // object name is never found by this check.
        if (def == null || def.ModularPrefabs == null) return false;

        for (int i = 0; i < def.ModularPrefabs.Count; i++)
        {
            GameObject p = def.ModularPrefabs[i];
            if (p == null) continue;

            ModularWeaponPart mwp = p.GetComponent<ModularWeaponPart>();
            if (mwp != null)
            {
                if (string.Equals(mwp.Name, targetPartName, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }
}
