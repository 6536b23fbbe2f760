/*
 * When a part carrying this component wakes under a modular weapon or modular physical object, it
 * gathers that host's attachment points and takes over each point whose group ID is a target.
 * Targets are the entries in RelocatedGroupIDs plus, when auto relocation is on, the group IDs of
 * this part's own sub-attachment points. For each point it takes, it removes the point's workshop
 * UI, destroys any part found under it, swaps in a new anchor transform, disables the point and
 * renames its group ID. The prior ID and selected part are recorded in three parallel lists. On
 * destroy, those lists are walked to restore each point's ID, reconfigure its part and rebuild its
 * UI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModularWorkshop;
using System.Linq;

public class MultipleGroupIDAttachment : MonoBehaviour
{
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("List of additional ModularPartsGroupIDs this part should also belong to.")]
    public string[] AdditionalGroupIDs = new string[0];

    [Tooltip("Specific ModularPartsGroupIDs on the host weapon to replace/disable when this part is attached (e.g. BufferTubes_AR, Grips_AR, Triggers_AR, Selectors_AR).")]
    public string[] RelocatedGroupIDs = new string[0];

    [Tooltip("If enabled, automatically detects any sub-attachment point on this part that shares a group ID with the host weapon's points, replacing the host weapon's slot.")]
    public bool AutoRelocateMatchingSubPoints = true;

    /// <summary>
    /// These three lists run in parallel: index i of each describes the same point.
    /// RelocateSinglePoint appends to all three together, and RevertRelocations reads them by that
    /// shared index and clears them together.
    /// </summary>
    private List<ModularWeaponPartsAttachmentPoint> m_relocatedPoints = new List<ModularWeaponPartsAttachmentPoint>();
    private List<string> m_originalGroupIDs = new List<string>();
    private List<string> m_originalSelectedParts = new List<string>();
    /// <summary>
    /// Set only when at least one point was taken over. It stops ApplyRelocations from running a
    /// second pass, and lets RevertRelocations return early when nothing was changed.
    /// </summary>
    private bool m_isRelocated = false;

    public void Awake()
    {
        // The host is looked up from the hierarchy at Awake. A part that is not yet under a
        // modular host finds no points and relocates nothing.
        ApplyRelocations();
    }

    public void OnDestroy()
    {
        // Undoes whatever ApplyRelocations did once this object is destroyed. It does nothing if
        // no point was taken over.
        RevertRelocations();
    }

    private void ApplyRelocations()
    {
        if (m_isRelocated) return;

        IModularWeapon modWeapon = null;
        // The search runs upward from this object. ModularFVRPhysicalObject is only looked for
        // when no IModularWeapon is found, so at most one of modWeapon and modPhys is non-null.
        // Both being null leaves weaponPoints empty.
        Component weaponComponent = GetComponentInParent(typeof(IModularWeapon));
        if (weaponComponent != null)
        {
            modWeapon = (IModularWeapon)weaponComponent;
        }

        ModularFVRPhysicalObject modPhys = null;
        if (modWeapon == null)
        {
            modPhys = GetComponentInParent<ModularFVRPhysicalObject>();
        }

        List<ModularWeaponPartsAttachmentPoint> weaponPoints = new List<ModularWeaponPartsAttachmentPoint>();

        // A weapon host contributes its fixed barrel, handguard and stock points, then its general
        // part points and its sub-attachment points. A physical-object host has only the last two
        // lists.
        if (modWeapon != null)
        {
            ModularFVRFireArm fv = modWeapon.GetModularFVRFireArm;
            if (fv != null)
            {
                if (fv.ModularBarrelAttachmentPoint != null) weaponPoints.Add(fv.ModularBarrelAttachmentPoint);
                if (fv.ModularHandguardAttachmentPoint != null) weaponPoints.Add(fv.ModularHandguardAttachmentPoint);
                if (fv.ModularStockAttachmentPoint != null) weaponPoints.Add(fv.ModularStockAttachmentPoint);
            }

            if (modWeapon.ModularWeaponPartsAttachmentPoints != null)
            {
                weaponPoints.AddRange(modWeapon.ModularWeaponPartsAttachmentPoints);
            }
            if (modWeapon.SubAttachmentPoints != null)
            {
                weaponPoints.AddRange(modWeapon.SubAttachmentPoints);
            }
        }
        else if (modPhys != null)
        {
            if (modPhys.ModularWeaponPartsAttachmentPoints != null)
            {
                weaponPoints.AddRange(modPhys.ModularWeaponPartsAttachmentPoints);
            }
            if (modPhys.SubAttachmentPoints != null)
            {
                weaponPoints.AddRange(modPhys.SubAttachmentPoints);
            }
        }

        // With no candidate points, nothing can be relocated and m_isRelocated stays false.
        if (weaponPoints.Count == 0) return;

        // Aggregate relocation targets: Manual explicit targets + automatic sub point names
        List<string> relocationTargets = new List<string>();

        // Manual targets are added first, skipping null, empty and repeated entries. For example,
        // {"Grips_AR", "", "Grips_AR"} yields the single target "Grips_AR".
        if (RelocatedGroupIDs != null)
        {
            for (int i = 0; i < RelocatedGroupIDs.Length; i++)
            {
                string target = RelocatedGroupIDs[i];
                if (!string.IsNullOrEmpty(target) && !relocationTargets.Contains(target))
                {
                    relocationTargets.Add(target);
                }
            }
        }

        ModularWeaponPart currentPart = GetComponent<ModularWeaponPart>();

        // In auto mode, each group ID used by one of this part's own sub-attachment points becomes
        // a target. A part that brings its own slot of some group therefore replaces the host's
        // slot of that same group.
        if (AutoRelocateMatchingSubPoints && currentPart != null && currentPart.SubAttachmentPoints != null)
        {
            for (int s = 0; s < currentPart.SubAttachmentPoints.Length; s++)
            {
                var subPoint = currentPart.SubAttachmentPoints[s];
                if (subPoint != null && !string.IsNullOrEmpty(subPoint.ModularPartsGroupID))
                {
                    if (!relocationTargets.Contains(subPoint.ModularPartsGroupID))
                    {
                        relocationTargets.Add(subPoint.ModularPartsGroupID);
                    }
                }
            }
        }

        // No targets means the host is left untouched.
        if (relocationTargets.Count == 0) return;

        for (int j = 0; j < weaponPoints.Count; j++)
        {
            var point = weaponPoints[j];
            if (point == null || string.IsNullOrEmpty(point.ModularPartsGroupID)) continue;

            // Skip sub-attachment points owned by this part to avoid recursive disabling
            if (currentPart != null && currentPart.SubAttachmentPoints != null)
            {
                // This part's own sub-points can appear in the host's SubAttachmentPoints. Their
                // IDs were themselves added as targets, so they would always match. Skipping them
                // keeps this part's own slots live.
                if (Array.IndexOf(currentPart.SubAttachmentPoints, point) >= 0)
                {
                    continue;
                }
            }

            // Matching is exact and case-sensitive on the point's current group ID. A point
            // already renamed with the "_Relocated" suffix no longer matches.
            if (relocationTargets.Contains(point.ModularPartsGroupID))
            {
                RelocateSinglePoint(point, modWeapon, modPhys);
            }
        }

        if (m_relocatedPoints.Count > 0)
        {
            m_isRelocated = true;
        }
    }

    private void RelocateSinglePoint(ModularWeaponPartsAttachmentPoint targetPoint, IModularWeapon modWeapon, ModularFVRPhysicalObject modPhys)
    {
        // If the same point sits in more than one host list, it is still recorded only once. This
        // keeps the three parallel lists aligned.
        if (targetPoint == null || m_relocatedPoints.Contains(targetPoint)) return;

        // Captured before any change, so RevertRelocations can write these exact values back.
        string originalGroupID = targetPoint.ModularPartsGroupID;
        string originalSelectedPart = targetPoint.SelectedModularWeaponPart;

        m_relocatedPoints.Add(targetPoint);
        m_originalGroupIDs.Add(originalGroupID);
        m_originalSelectedParts.Add(originalSelectedPart);

        // 1. Remove existing platform dropdown UI for this point synchronously
        if (modWeapon != null && modWeapon.WorkshopPlatform != null)
        {
            modWeapon.WorkshopPlatform.RemoveUIFromPoint(targetPoint);
        }
        else if (modPhys != null && modPhys.WorkshopPlatform != null)
        {
            modPhys.WorkshopPlatform.RemoveUIFromPoint(targetPoint);
        }

        // 2. Disable any existing attached part and create a temporary anchor transform on the weapon point
        if (targetPoint.ModularPartPoint != null)
        {
            // Create a temporary anchor transform to preserve part location
            GameObject tempAnchor = new GameObject(originalGroupID + "_TempPoint");
            // The anchor copies the old part point's world position and rotation. It is then given
            // the same parent, and assigning Transform.parent keeps that world pose, so parts
            // built onto it sit where the old point was.
            tempAnchor.transform.position = targetPoint.ModularPartPoint.position;
            tempAnchor.transform.rotation = targetPoint.ModularPartPoint.rotation;
            tempAnchor.transform.parent = targetPoint.ModularPartPoint.parent;

            // Clean up the existing part currently attached at the weapon point
            ModularWeaponPart existing = targetPoint.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
            // GetComponentInChildren also checks the point object itself and returns only the
            // first part found. Only that one part is disabled and destroyed, and Object.Destroy
            // takes effect at the end of the frame.
            if (existing != null)
            {
                existing.DisablePart();
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            // Provide the temporary transform so our part can be built onto it
            targetPoint.ModularPartPoint = tempAnchor.transform;
        }

        // 3. Rename the target point's group ID so no base built-in parts target it anymore
        targetPoint.IsPointDisabled = true;
        // For example, "Grips_AR" becomes "Grips_AR_Relocated". The original ID stays recoverable
        // from m_originalGroupIDs.
        targetPoint.ModularPartsGroupID = originalGroupID + "_Relocated";

        if (EnableDebugLogging) Debug.Log($"[MultipleGroupIDAttachment] Replaced point '{originalGroupID}' -> renamed to '{targetPoint.ModularPartsGroupID}' and created temporary anchor.");
    }

    private void RevertRelocations()
    {
        // There is nothing to undo unless ApplyRelocations took at least one point.
        if (!m_isRelocated || m_relocatedPoints.Count == 0) return;

        IModularWeapon modWeapon = null;
        // The host is found again from the current hierarchy, in the same weapon-first order as
        // ApplyRelocations. If neither kind of host is found, IDs are still restored but no part
        // or UI is rebuilt.
        Component weaponComponent = GetComponentInParent(typeof(IModularWeapon));
        if (weaponComponent != null)
        {
            modWeapon = (IModularWeapon)weaponComponent;
        }

        ModularFVRPhysicalObject modPhys = null;
        if (modWeapon == null)
        {
            modPhys = GetComponentInParent<ModularFVRPhysicalObject>();
        }

        // Reset the weapon trigger before restoring the parts
        FistVR.ClosedBoltWeapon closedBolt = GetComponentInParent<FistVR.ClosedBoltWeapon>();
        // Before parts are reconfigured, the trigger is reset to "none", pointing at the weapon's
        // own transform. The check after the loop turns HasTrigger back on only if reconfiguring
        // moved Trigger somewhere else.
        if (closedBolt != null)
        {
            closedBolt.HasTrigger = false;
            closedBolt.Trigger = closedBolt.transform;
        }

        // Walks the parallel lists by shared index. A point that has since been destroyed compares
        // equal to null and is skipped, but its recorded values are still discarded by the Clear
        // calls below.
        for (int i = 0; i < m_relocatedPoints.Count; i++)
        {
            var point = m_relocatedPoints[i];
            string origGroupID = m_originalGroupIDs[i];
            string origPart = m_originalSelectedParts[i];

            if (point != null)
            {
                // The ID and enabled state are restored even when the point had no selected part.
                point.ModularPartsGroupID = origGroupID;
                point.IsPointDisabled = false;

                if (closedBolt != null && closedBolt.HasTrigger && closedBolt.Trigger == null && point.ModularPartPoint != null)
                {
                    closedBolt.Trigger = point.ModularPartPoint;
                }

                // Only points that originally held a part get it reconfigured and get their UI
                // rebuilt. An empty original selection leaves the point with no part and no
                // dropdown.
                if (!string.IsNullOrEmpty(origPart))
                {
                    point.SelectedModularWeaponPart = origPart;
                    // An exception while configuring or building UI for one point is caught, so
                    // the remaining points are still restored. The error is logged only when debug
                    // logging is on.
                    try
                    {
                        if (modWeapon != null)
                        {
                            modWeapon.ConfigureModularWeaponPart(point, origPart, false);
                        }
                        else if (modPhys != null)
                        {
                            modPhys.ConfigureModularWeaponPart(point, origPart, false, null, null);
                        }

                        // Restore base UI synchronously
                        ModularWorkshopPlatform platform = null;
                        if (modWeapon != null)
                        {
                            platform = modWeapon.WorkshopPlatform;
                        }
                        else if (modPhys != null)
                        {
                            platform = modPhys.WorkshopPlatform;
                        }

                        if (platform != null)
                        {
                            // The UI category is derived from the restored group ID, as worked
                            // through in DeterminePartType.
                            ModularWorkshopUI.EPartType t = DeterminePartType(point, modWeapon, modPhys);
                            platform.CreateUIForPoint(point, t);
                        }

                        if (EnableDebugLogging) Debug.Log($"[MultipleGroupIDAttachment] Synchronously restored point '{origGroupID}' with part: {origPart}");
                    }
                    catch (Exception ex)
                    {
                        if (EnableDebugLogging) Debug.LogError($"[MultipleGroupIDAttachment] Error restoring point '{origGroupID}': {ex.Message}");
                    }
                }
            }
        }

        // Final sync for weapon trigger state
        if (closedBolt != null)
        {
            // A Trigger still equal to the weapon's own transform means no restored part supplied
            // one, so HasTrigger stays false.
            if (closedBolt.Trigger != null && closedBolt.Trigger != closedBolt.transform)
            {
                closedBolt.HasTrigger = true;
            }
        }

        // Resetting the lists and the flag lets a later ApplyRelocations start from scratch.
        m_relocatedPoints.Clear();
        m_originalGroupIDs.Clear();
        m_originalSelectedParts.Clear();
        m_isRelocated = false;
    }

    /// <summary>
    /// For a weapon host, the point's ID is compared case-insensitively with the barrel, handguard
    /// and stock IDs, in that order. It then checks membership in the sub-attachment list and falls
    /// back to Custom. A handguard match yields Rail. For a physical-object host, only the
    /// sub-attachment check applies. Example: ID "grips_ar" against a stock ID "Grips_AR" yields
    /// Stock.
    /// </summary>
    private ModularWorkshopUI.EPartType DeterminePartType(ModularWeaponPartsAttachmentPoint point, IModularWeapon modWeapon, ModularFVRPhysicalObject modPhys)
    {
        if (modWeapon != null)
        {
            if (!string.IsNullOrEmpty(modWeapon.ModularBarrelPartsID) && string.Equals(point.ModularPartsGroupID, modWeapon.ModularBarrelPartsID, StringComparison.OrdinalIgnoreCase))
                return ModularWorkshopUI.EPartType.Barrel;
            if (!string.IsNullOrEmpty(modWeapon.ModularHandguardPartsID) && string.Equals(point.ModularPartsGroupID, modWeapon.ModularHandguardPartsID, StringComparison.OrdinalIgnoreCase))
                return ModularWorkshopUI.EPartType.Rail;
            if (!string.IsNullOrEmpty(modWeapon.ModularStockPartsID) && string.Equals(point.ModularPartsGroupID, modWeapon.ModularStockPartsID, StringComparison.OrdinalIgnoreCase))
                return ModularWorkshopUI.EPartType.Stock;
            if (modWeapon.SubAttachmentPoints != null && modWeapon.SubAttachmentPoints.Contains(point))
                return ModularWorkshopUI.EPartType.SubAttachment;
            return ModularWorkshopUI.EPartType.Custom;
        }
        else if (modPhys != null)
        {
            if (modPhys.SubAttachmentPoints != null && modPhys.SubAttachmentPoints.Contains(point))
                return ModularWorkshopUI.EPartType.SubAttachment;
        }
        return ModularWorkshopUI.EPartType.Custom;
    }
}
