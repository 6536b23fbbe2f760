/*
 * Forces chosen parts onto the sub-attachment points of a modular firearm or modular physical
 * object, using rules keyed by sub-point group ID and optionally by parent part name. Awake finds
 * the target and subscribes to its PartAdded event. Start makes one pass over the sub-points
 * already present, and each later part addition checks that part's own sub-points. Both paths pick
 * a rule with FindMatchingRule and pass the chosen name to the weapon's
 * ConfigureModularWeaponPart, with a flag that ignores events raised during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using ModularWorkshop;
using UnityEngine;

/// <summary>
/// Overrides the default parts selected on sub-attachment points of ModularFVRFireArm and ModularFVRPhysicalObject assets.
/// </summary>
public class ModularSubPartOverride : MonoBehaviour
{
    /// <summary>
    /// Rules are tried in array order and the first match wins. A rule with a null or empty group
    /// ID is never matched.
    /// </summary>
    [System.Serializable]
    public class SubPartOverrideRule
    {
        [Tooltip("The ModularPartsGroupID of the sub-attachment point to override (e.g. GasBlocks_AR).")]
        public string TargetSubGroupID;

        [Tooltip("The exact Name of the modular part you want to force-select for this sub-point.")]
        public string DesiredPartName;

        [Tooltip("Optional: If specified, this override only triggers if the parent part matches this name. Leave empty to apply to any parent part.")]
        public string OnlyWhenParentPartIs;
    }

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If true, will not overwrite parts restored from a player's Vault save file.")]
    public bool RespectVaultSaves = true;

    [Tooltip("Rules defining which sub-attachment points to override with your chosen parts.")]
    public SubPartOverrideRule[] Overrides = new SubPartOverrideRule[0];

    private IModularWeapon m_modularWeapon;
    private ModularFVRFireArm m_modularFireArm;
    private ModularFVRPhysicalObject m_modularPhysicalObject;

    /// <summary>
    /// Tracks whether a handler was added, so OnDestroy removes it only when one exists and only
    /// once.
    /// </summary>
    private bool m_hasSubscribed;
    /// <summary>
    /// True only while ApplySubPartOverride runs. OnPartAdded returns early while it is set, so
    /// parts added by an override do not start further overrides from this component.
    /// </summary>
    private bool m_isApplyingOverride;

    public void Awake()
    {
        // 1. Resolve the target modular weapon interface (supports both ModularFVRFireArm and ModularFVRPhysicalObject)
        Component weaponComponent = GetComponent(typeof(IModularWeapon));
        if (weaponComponent == null)
        {
            weaponComponent = GetComponentInChildren(typeof(IModularWeapon));
        }

        if (weaponComponent != null)
        {
            m_modularWeapon = (IModularWeapon)weaponComponent;
            // If the found component yields no firearm, m_modularFireArm stays null and the
            // physical-object lookup below runs.
            m_modularFireArm = m_modularWeapon.GetModularFVRFireArm;
        }

        // 2. If not a firearm, check if it is a raw ModularFVRPhysicalObject
        if (m_modularFireArm == null)
        {
            m_modularPhysicalObject = GetComponent<ModularFVRPhysicalObject>();
            if (m_modularPhysicalObject == null)
            {
                m_modularPhysicalObject = GetComponentInChildren<ModularFVRPhysicalObject>();
            }
        }

        // Returning here leaves m_hasSubscribed false, so OnDestroy has nothing to undo. Start
        // still runs, but GetActiveSubPoints returns null and that pass exits.
        if (m_modularFireArm == null && m_modularPhysicalObject == null)
        {
            Debug.LogError("[ModularSubPartOverride] Fatal: Neither IModularWeapon (ModularFVRFireArm) nor ModularFVRPhysicalObject found on GameObject or children!");
            return;
        }

        // 3. Subscribe to PartAdded in Awake.
        if (!m_hasSubscribed)
        {
            // The firearm is preferred when both targets exist, and OnDestroy unsubscribes using
            // the same order of checks.
            if (m_modularFireArm != null)
            {
                m_modularFireArm.PartAdded += OnPartAdded;
                m_hasSubscribed = true;
                if (EnableDebugLogging) Debug.Log("[ModularSubPartOverride] Subscribed to ModularFVRFireArm.PartAdded event.");
            }
            else if (m_modularPhysicalObject != null)
            {
                m_modularPhysicalObject.PartAdded += OnPartAdded;
                m_hasSubscribed = true;
                if (EnableDebugLogging) Debug.Log("[ModularSubPartOverride] Subscribed to ModularFVRPhysicalObject.PartAdded event.");
            }
        }
    }

    /// <summary>
    /// Start runs after this component's Awake, so the subscription is already in place and later
    /// additions go through OnPartAdded.
    /// </summary>
    public void Start()
    {
        // Reconcile any sub-points that were populated before this component started
        ReconcileExistingSubPoints();
    }

    public void OnDestroy()
    {
        if (m_hasSubscribed)
        {
            if (m_modularFireArm != null)
            {
                m_modularFireArm.PartAdded -= OnPartAdded;
            }
            else if (m_modularPhysicalObject != null)
            {
                m_modularPhysicalObject.PartAdded -= OnPartAdded;
            }
            m_hasSubscribed = false;
        }
    }

    /// <summary>
    /// Checks if the weapon has been loaded from a saved vault file.
    /// </summary>
    private bool IsWeaponUnvaulted()
    {
        if (m_modularFireArm != null)
        {
            return m_modularFireArm.WasUnvaulted;
        }
        else if (m_modularPhysicalObject != null)
        {
            return m_modularPhysicalObject.WasUnvaulted;
        }
        return false;
    }

    /// <summary>
    /// Helper to retrieve the sub-attachment points of the weapon.
    /// </summary>
    private List<ModularWeaponPartsAttachmentPoint> GetActiveSubPoints()
    {
        if (m_modularFireArm != null)
        {
            return m_modularFireArm.SubAttachmentPoints;
        }
        else if (m_modularPhysicalObject != null)
        {
            return m_modularPhysicalObject.SubAttachmentPoints;
        }
        return null;
    }

    /// <summary>
    /// Checks all currently existing sub-attachment points and applies overrides where applicable.
    /// </summary>
    private void ReconcileExistingSubPoints()
    {
        List<ModularWeaponPartsAttachmentPoint> activeSubPoints = GetActiveSubPoints();
        if (activeSubPoints == null || activeSubPoints.Count == 0)
        {
            return;
        }

        // With RespectVaultSaves on, a weapon restored from a vault save keeps its saved
        // selections. The check is made once per pass, not once per sub-point.
        if (RespectVaultSaves && IsWeaponUnvaulted())
        {
            return;
        }

        // Scan all sub-attachment points currently populated on the weapon
        for (int i = 0; i < activeSubPoints.Count; i++)
        {
            ModularWeaponPartsAttachmentPoint subPoint = activeSubPoints[i];
            if (subPoint == null || string.IsNullOrEmpty(subPoint.ModularPartsGroupID))
            {
                continue;
            }

            // No parent part context here, so match on group ID only.
            SubPartOverrideRule rule = FindMatchingRule(subPoint.ModularPartsGroupID, string.Empty);
            // Because the parent name passed here is empty, any rule with OnlyWhenParentPartIs set
            // is skipped in this pass. Only unconditional rules apply to sub-points that already
            // exist.
            if (rule != null && !string.IsNullOrEmpty(rule.DesiredPartName))
            {
                // The comparison ignores case, so a point already showing "barrel_a" under a rule
                // naming "Barrel_A" is left alone and not reconfigured.
                if (!string.Equals(subPoint.SelectedModularWeaponPart, rule.DesiredPartName, StringComparison.OrdinalIgnoreCase))
                {
                    ApplySubPartOverride(subPoint, rule.DesiredPartName);
                }
            }
        }
    }

    /// <summary>
    /// PartAdded event handler.
    /// </summary>
    private void OnPartAdded(ModularWeaponPartsAttachmentPoint attachmentPoint, ModularWeaponPart newPart)
    {
        // Events raised by this component's own ConfigureModularWeaponPart calls are dropped here,
        // as are events with no part.
        if (m_isApplyingOverride || newPart == null)
        {
            return;
        }

        if (RespectVaultSaves && IsWeaponUnvaulted())
        {
            return;
        }

        if (Overrides == null || Overrides.Length == 0)
        {
            return;
        }

        // If the newly added part has sub-attachment points, override them if they match our rules
        if (newPart.SubAttachmentPoints == null || newPart.SubAttachmentPoints.Length == 0)
        {
            return;
        }

        // Get parent part name if available
        string parentPartName = string.Empty;
        // GetComponent searches newPart's own GameObject, so the name comes from the first
        // ModularWeaponPart there. That is newPart itself unless another ModularWeaponPart comes
        // before it on that object.
        ModularWeaponPart parentModularPart = newPart.GetComponent<ModularWeaponPart>();
        if (parentModularPart != null)
        {
            parentPartName = parentModularPart.Name;
        }

        for (int i = 0; i < newPart.SubAttachmentPoints.Length; i++)
        {
            ModularWeaponPartsAttachmentPoint subPoint = newPart.SubAttachmentPoints[i];
            if (subPoint == null || string.IsNullOrEmpty(subPoint.ModularPartsGroupID))
            {
                continue;
            }

            // Find matching rule
            SubPartOverrideRule rule = FindMatchingRule(subPoint.ModularPartsGroupID, parentPartName);
            // An empty DesiredPartName makes a matching rule do nothing rather than clear the
            // point.
            if (rule != null && !string.IsNullOrEmpty(rule.DesiredPartName))
            {
                if (!string.Equals(subPoint.SelectedModularWeaponPart, rule.DesiredPartName, StringComparison.OrdinalIgnoreCase))
                {
                    ApplySubPartOverride(subPoint, rule.DesiredPartName);
                }
            }
        }
    }

    /// <summary>
    /// Looks through our Overrides array to find a matching rule for the given subGroupID and parentPartName.
    /// </summary>
    private SubPartOverrideRule FindMatchingRule(string subGroupID, string parentPartName)
    {
        // Example: with rules {GasBlocks_AR, parent "X"} then {GasBlocks_AR, no parent}, a parent
        // of "Y" skips the first and returns the second, while a parent of "X" returns the first.
        // Earlier rules therefore shadow later ones for the same group.
        for (int i = 0; i < Overrides.Length; i++)
        {
            SubPartOverrideRule rule = Overrides[i];
            if (rule == null || string.IsNullOrEmpty(rule.TargetSubGroupID))
            {
                continue;
            }

            if (string.Equals(rule.TargetSubGroupID, subGroupID, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(rule.OnlyWhenParentPartIs))
                {
                    return rule;
                }
                else if (!string.IsNullOrEmpty(parentPartName) && string.Equals(rule.OnlyWhenParentPartIs, parentPartName, StringComparison.OrdinalIgnoreCase))
                {
                    return rule;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Applies the chosen part to the sub-attachment point.
    /// Does NOT manually instantiate the prefab. Delegates this entirely to ConfigureModularWeaponPart.
    /// </summary>
    private void ApplySubPartOverride(ModularWeaponPartsAttachmentPoint subPoint, string targetPartName)
    {
        // The flag is set before any work and cleared in finally, so an exception cannot leave
        // OnPartAdded blocked.
        m_isApplyingOverride = true;
        try
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[ModularSubPartOverride] Overriding sub-point '" + subPoint.ModularPartsGroupID + "' (was '" + subPoint.SelectedModularWeaponPart + "') with: " + targetPartName);
            }

            // Set the name on the point
            subPoint.SelectedModularWeaponPart = targetPartName;

            // Configure through the firearm/physical object
            if (m_modularFireArm != null)
            {
                m_modularFireArm.ConfigureModularWeaponPart(subPoint, targetPartName, false, null, null);
            }
            else if (m_modularPhysicalObject != null)
            {
                m_modularPhysicalObject.ConfigureModularWeaponPart(subPoint, targetPartName, false, null, null);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[ModularSubPartOverride] Successfully overridden sub-point '" + subPoint.ModularPartsGroupID + "'.");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and the exception is swallowed, so the caller's
            // loop goes on to the remaining sub-points.
            Debug.LogError("[ModularSubPartOverride] Error overriding sub-point '" + subPoint.ModularPartsGroupID + "': " + ex.Message);
        }
        finally
        {
            m_isApplyingOverride = false;
        }
    }
}
