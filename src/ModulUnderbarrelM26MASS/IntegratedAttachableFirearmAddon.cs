/*
 * Connects a nested under-barrel sub-gun to the main firearm that equips this modular part, and
 * disconnects it again when the part is removed. Awake finds the sub-gun's three components,
 * cross-links them, and fills any unset pose, muzzle or recoil transform from a suitably named
 * child. The FireArm setter is the only entry point afterwards: a non-null weapon registers the
 * sub-gun on it and schedules one layer pass, which Update runs on the next frame; null undoes
 * those links and destroys the sub-gun's physical object.
 */
using UnityEngine;
using FistVR;
using ModularWorkshop;

/// <summary>
/// RequireComponent guarantees that whenever the workshop snaps this MonoBehaviour onto the prefab, 
/// the ModularWeaponPart component is already on this GameObject and available to us.
/// </summary>
[DefaultExecutionOrder(-200)]
[RequireComponent(typeof(ModularWeaponPart))]
public class IntegratedAttachableFirearmAddon : MonoBehaviour, IPartFireArmRequirement
{
    /// <summary>
    /// Holds the weapon handed in through the FireArm setter; Update needs it non-null to run the
    /// layer pass, and removal uses it to clear the weapon's integrated link before nulling it.
    /// </summary>
    private FVRFireArm _mainFireArm;
    /// <summary>
    /// Found once in Awake, inactive children included; any of these three may stay null, so every
    /// later use checks first.
    /// </summary>
    private AttachableFirearm _underbarrelFirearm;
    /// <summary>
    /// The only one of the three nulled again: removal destroys its GameObject and drops the
    /// reference, so a later equip skips it in the layer pass.
    /// </summary>
    private AttachableFirearmPhysicalObject _underbarrelPhysical;
    private AttachableFirearmInterface _underbarrelInterface;

    [Header("Debug Settings")]
    [Tooltip("Enable detailed console logs to track component auto-detection and linking.")]
    public bool EnableDebugLogging = true;

    /// <summary>
    /// One-shot request raised on equip and consumed by the next Update, so the recursive layer
    /// walk runs once per equip, not every frame.
    /// </summary>
    private bool _needsLayerForce = false;

    /// <summary>
    /// Runs before the workshop can assign FireArm, so the links made here already exist when the
    /// setter passes the sub-gun to the weapon.
    /// </summary>
    private void Awake()
    {
        // Auto-detect child components on the instantiated child GameObjects
        _underbarrelFirearm = GetComponentInChildren<AttachableFirearm>(true);
        _underbarrelPhysical = GetComponentInChildren<AttachableFirearmPhysicalObject>(true);
        _underbarrelInterface = GetComponentInChildren<AttachableFirearmInterface>(true);

        if (EnableDebugLogging)
        {
            Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - Underbarrel Firearm: {_underbarrelFirearm != null}, Physical: {_underbarrelPhysical != null}, Interface: {_underbarrelInterface != null}");
        }

        // Internal cross-linking within the sub-gun
        if (_underbarrelFirearm != null)
        {
            // Each component's links are set only when that component exists; an assigned target
            // may still be null if its own lookup failed.
            _underbarrelFirearm.Attachment = _underbarrelPhysical;
            _underbarrelFirearm.Interface = _underbarrelInterface;
        }

        if (_underbarrelPhysical != null)
        {
            _underbarrelPhysical.AttachmentInterface = _underbarrelInterface;
        }

        if (_underbarrelInterface != null)
        {
            _underbarrelInterface.FA = _underbarrelFirearm;
            _underbarrelInterface.Attachment = _underbarrelPhysical;
        }

        if (EnableDebugLogging)
        {
            Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - Unconditionally forced all component cross-references in memory.");
        }

        // ==========================================================
        // DYNAMIC MANDATORY CHILD DISCOVERY
        // Scans the sub-gun's child hierarchy for missing mandatory references to bind safely!
        // ==========================================================
        if (_underbarrelPhysical != null)
        {
            // An existing PoseOverride is left as is; only an unset one is filled.
            if (_underbarrelPhysical.PoseOverride == null)
            {
                // A plain name makes Find check direct children only, and the fallback loop also
                // walks only direct children, taking the first whose lowercased name contains
                // "pose", so a child named "GripPose" matches when "_Pose" is absent.
                Transform poseChild = _underbarrelPhysical.transform.Find("_Pose");
                if (poseChild == null)
                {
                    foreach (Transform child in _underbarrelPhysical.transform)
                    {
                        if (child.name.ToLower().Contains("pose"))
                        {
                            poseChild = child;
                            break;
                        }
                    }
                }
                // If neither lookup matches, PoseOverride stays null and nothing is logged.
                if (poseChild != null)
                {
                    _underbarrelPhysical.PoseOverride = poseChild;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - PoseOverride was NULL. Auto-repaired by linking to child: {poseChild.name}");
                    }
                }
            }
        }

        if (_underbarrelFirearm != null)
        {
            // Same two-step lookup as the pose: exact "_Muzzle" first, then the first direct child
            // containing "muzzle" in any case, e.g. "MuzzlePoint".
            if (_underbarrelFirearm.MuzzlePos == null)
            {
                Transform muzzleChild = _underbarrelFirearm.transform.Find("_Muzzle");
                if (muzzleChild == null)
                {
                    foreach (Transform child in _underbarrelFirearm.transform)
                    {
                        if (child.name.ToLower().Contains("muzzle"))
                        {
                            muzzleChild = child;
                            break;
                        }
                    }
                }
                if (muzzleChild != null)
                {
                    _underbarrelFirearm.MuzzlePos = muzzleChild;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - MuzzlePos was NULL. Auto-repaired by linking to child: {muzzleChild.name}");
                    }
                }
            }

            // Same pattern for the recoil holder; a child named "RecoilRoot" would be picked when
            // "_RecoilHolder" does not exist.
            if (_underbarrelFirearm.RecoilingPoseHolder == null)
            {
                Transform recoilChild = _underbarrelFirearm.transform.Find("_RecoilHolder");
                if (recoilChild == null)
                {
                    foreach (Transform child in _underbarrelFirearm.transform)
                    {
                        if (child.name.ToLower().Contains("recoil"))
                        {
                            recoilChild = child;
                            break;
                        }
                    }
                }
                if (recoilChild != null)
                {
                    _underbarrelFirearm.RecoilingPoseHolder = recoilChild;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - RecoilingPoseHolder was NULL. Auto-repaired by linking to child: {recoilChild.name}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Implementation of IPartFireArmRequirement. 
    /// The workshop sets this when the part is equipped and clears it when the part is removed.
    /// </summary>
    public FVRFireArm FireArm
    {
        get { return _mainFireArm; }
        set
        {
            // A non-null value means equip; null means removal, and both paths log through the
            // same flag.
            if (value != null)
            {
                // Weapon is mounting this part right now
                _mainFireArm = value;
                if (EnableDebugLogging)
                {
                    Debug.Log($"[IntegratedAttachableFirearmAddon] Equipping - Main Firearm assigned: {value.name}");
                }

                if (_underbarrelFirearm != null)
                {
                    // OverrideFA points the sub-gun back at the host, then the host registers the
                    // sub-gun; when the sub-gun was not found neither call is made.
                    _underbarrelFirearm.OverrideFA = value;
                    value.SetIntegratedAttachableFirearm(_underbarrelFirearm);
                }

                // Enable component update to force layers at runtime
                this.enabled = true;
                // Defers the layer change to Update, which also requires _mainFireArm set just
                // above.
                _needsLayerForce = true;
            }
            else
            {
                // Part is being removed from the weapon
                if (EnableDebugLogging)
                {
                    Debug.Log($"[IntegratedAttachableFirearmAddon] Swapping away - Part unequipped. Starting cleanup.");
                }

                // Cleared first so a pass still pending from a recent equip cannot run after
                // removal.
                _needsLayerForce = false;

                // 1. Clean up the sub-gun's runtime link back to the main gun
                if (_underbarrelFirearm != null)
                {
                    _underbarrelFirearm.OverrideFA = null;
                }

                // 2. Clean up the foregrip's runtime link
                if (_underbarrelInterface != null)
                {
                    _underbarrelInterface.OverrideFirearm = null;
                }

                // 3. Clean up the integrated attachable firearm link on the main weapon
                if (_mainFireArm != null)
                {
                    // Must come before _mainFireArm is nulled below, since this call goes through
                    // that reference.
                    _mainFireArm.SetIntegratedAttachableFirearm(null);
                }

                // 4. Destroy the physical sub-gun GameObject
                if (_underbarrelPhysical != null)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Swapping away - Destroying unparented physical launcher GameObject: {_underbarrelPhysical.gameObject.name}");
                    }
                    // Unity's Destroy takes effect at the end of the frame, so the field is nulled
                    // at once to keep this code from using the dying object.
                    Destroy(_underbarrelPhysical.gameObject);
                    _underbarrelPhysical = null;
                }

                _mainFireArm = null;
            }
        }
    }

    /// <summary>
    /// Does nothing unless an equip set the flag; the flag is cleared before the work, so a missing
    /// layer is reported once rather than every frame.
    /// </summary>
    private void Update()
    {
        if (_needsLayerForce && _mainFireArm != null)
        {
            _needsLayerForce = false;
            
            int interactableLayer = LayerMask.NameToLayer("Interactable");
            // NameToLayer returns -1 when no layer has that name, so that result skips both walks
            // and logs an error instead.
            if (interactableLayer != -1)
            {
                if (_underbarrelPhysical != null)
                {
                    SetLayerRecursive(_underbarrelPhysical.gameObject, interactableLayer);
                }

                if (_underbarrelInterface != null)
                {
                    SetLayerRecursive(_underbarrelInterface.gameObject, interactableLayer);
                }

                if (EnableDebugLogging)
                {
                    Debug.Log($"[IntegratedAttachableFirearmAddon] Update - Unconditionally forced 'Interactable' layer recursively down the hierarchies.");
                }
            }
            else
            {
                if (EnableDebugLogging)
                {
                    Debug.LogError($"[IntegratedAttachableFirearmAddon] Update - Could not find 'Interactable' layer in Unity.");
                }
            }
        }
    }

    /// <summary>
    /// Depth-first walk giving obj and every descendant the layer; enumerating a Transform yields
    /// direct children, inactive ones included, and each child recurses.
    /// </summary>
    private void SetLayerRecursive(GameObject obj, int layer)
    {
        if (obj == null) return;
        obj.layer = layer;

        foreach (Transform child in obj.transform)
        {
            if (child != null)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }
    }
}
