/*
 * Fits an attachable tube-fed shotgun into a modular weapon system: it finds its collaborators and
 * records their factory values in Awake, then rebuilds the gun's live state from those values plus
 * whatever modular parts are active. A rebuild runs in Start, whenever the modular object raises
 * PartAdded, and whenever a trigger, safety or stock reference it relies on has been destroyed.
 * Update also tracks whether the shotgun is mounted, hiding the modular object's attachment
 * points, sub-points, skin proxy and skin path while mounted and putting them back on unmount. It
 * also orients the gun on a workbench slot, reads the fire-mode toggle input, and kicks the bolt
 * for spent shells in Automatic mode.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using FistVR;
using HarmonyLib;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;

/// <summary>
/// Execution order 100 makes Unity run this script's event methods after those of scripts at the
/// default order 0.
/// </summary>
[DefaultExecutionOrder(100)]
public class ModularAttachableTubeFed : MonoBehaviour
{
    [Tooltip("The primary AttachableTubeFed component managing firing and cycling logic.")]
    public AttachableTubeFed TubeFed;

    [Tooltip("The ModularFVRPhysicalObject managing modular points on this weapon.")]
    public ModularFVRPhysicalObject ModularPhysicalObject;

    [Tooltip("The sliding bolt component on the shotgun.")]
    public AttachableTubeFedBolt Bolt;

    [Tooltip("The persistent sliding carriage handle component on the shotgun.")]
    public AttachableTubeFedFore Handle;

    [Tooltip("The foregrip GameObject containing FVRAlternateGrip to be resized/repositioned by modular handguards. If null, searches children.")]
    public GameObject Foregrip;

    [Tooltip("Fallback trigger transform if no modular trigger is installed.")]
    public Transform DefaultTrigger;

    [Tooltip("Fallback safety selector transform if no modular selector is installed.")]
    public Transform DefaultSafety;

    [Tooltip("Fallback muzzle position transform if no modular barrel is installed.")]
    public Transform DefaultMuzzle;

    [Tooltip("Fallback stock position transform if no modular stock is installed.")]
    public Transform DefaultStock;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Applied once in Awake; turning it off later has no effect on a gun that has already woken.
    /// </summary>
    [Tooltip("If enabled, forces UsesAnimatedCarrier to false and UsesMagazines to true on Awake for box magazine feeding.")]
    public bool EnforceBoxMagazineFeed = true;

    [Tooltip("Enables dual-mode pump-action and semi-automatic switching on this shotgun.")]
    public bool EnableModeSwitching = true;

    /// <summary>
    /// Read each frame by UpdateSemiAutoImpulse; it only matters while the shotgun's Mode is
    /// Automatic.
    /// </summary>
    [Tooltip("If enabled, forces the bolt to cycle automatically on all shell types in Automatic mode, even if low pressure.")]
    public bool AutoCycleAllRounds = true;

    [Header("Workbench Orientation")]
    [Tooltip("Rotational offset applied to the workbench alignment direction. Set Z to 180 to flip upright.")]
    public Vector3 WorkbenchQBRotationOffset = new Vector3(0f, 0f, 180f);

    [Tooltip("Positional offset applied to the workbench slot anchor.")]
    public Vector3 WorkbenchQBPositionOffset = Vector3.zero;

    /// <summary>
    /// Factory values recorded in Awake. RebuildWeaponState starts from these on every call, so
    /// removing a part returns the gun to its defaults.
    /// </summary>
    private bool m_originalHasTrigger;
    private bool m_originalHasSafety;
    private bool m_originalHasActiveShoulderStock;
    private float m_originalTriggerBreakThreshold;
    private float m_originalTriggerResetThreshold;
    private FireArmRoundType m_originalRoundType;
    private FireArmMagazineType m_originalMagazineType;
    private FVRFireArmRecoilProfile m_originalRecoilProfile;
    private FVRFireArmRecoilProfile m_originalRecoilProfileStocked;
    private FVRFirearmAudioSet m_originalAudioClipSet;
    private float m_originalBoltSpeedForward;
    /// <summary>
    /// Stored as a negative number; Awake converts whatever sign the bolt had.
    /// </summary>
    private float m_originalBoltSpeedRearward;
    private float m_originalBoltSpringStiffness;

    /// <summary>
    /// Guards the PartAdded subscription so Start and OnDestroy add and remove the handler exactly
    /// once.
    /// </summary>
    private bool m_hasSubscribed = false;
    /// <summary>
    /// Mount state from the previous check; ForceCheckMountState compares against it to detect
    /// mount and unmount transitions.
    /// </summary>
    private bool m_wasMounted = false;
    /// <summary>
    /// Holds the receiver skin proxy taken off the modular object while mounted, so it can be
    /// handed back on unmount.
    /// </summary>
    private TransformProxy m_cachedSkinProxy = null;
    private ModularWorkshopPlatform m_cachedPlatform = null;
    private FVRQuickBeltSlot m_lastQbSlot = null;
    /// <summary>
    /// Local position of the platform's pose anchor before any offset was applied; restored when
    /// the gun leaves the slot or is destroyed.
    /// </summary>
    private Vector3 m_originalPlatformPosePos;
    private bool m_isSlottedOnWorkbench = false;
    /// <summary>
    /// Reference to the attachment point array from Awake; while mounted the live array is swapped
    /// for an empty one and this reference is put back on unmount.
    /// </summary>
    private ModularWeaponPartsAttachmentPoint[] m_originalAttachmentPoints;
    /// <summary>
    /// Copy of the sub-attachment points taken when they are cleared on mount; emptied again once
    /// they have been restored.
    /// </summary>
    private System.Collections.Generic.List<ModularWeaponPartsAttachmentPoint> m_cachedSubAttachmentPoints = null;
    /// <summary>
    /// Base skin path; the mounted path is always built from this value, so the suffix is never
    /// appended twice.
    /// </summary>
    private string m_originalSkinPath;
    /// <summary>
    /// Foregrip parent, local pose and active flag from Awake, used by ResetHandguardForegrip when
    /// no handguard is fitted.
    /// </summary>
    private Transform m_originalForegripParent;
    private Vector3 m_originalForegripLocalPos;
    private Quaternion m_originalForegripLocalRot;
    private bool m_originalForegripActive;

    /// <summary>
    /// Detects a change of quickbelt slot, restores the previous workbench anchor, and looks up the
    /// new workbench platform. It then keeps the platform's pose anchor turned and offset for this
    /// gun every frame while it sits there.
    /// </summary>
    private void UpdateWorkbenchOrientation()
    {
        if (TubeFed == null || TubeFed.Attachment == null) return;

        FVRQuickBeltSlot currentSlot = TubeFed.Attachment.QuickbeltSlot;

        // Track slotting changes to cache and restore original workbench anchor position
        if (currentSlot != m_lastQbSlot)
        {
            // Runs only on the frame the slot changes. The old platform's anchor is put back
            // before the cache is cleared, or it would keep this gun's offset.
            m_lastQbSlot = currentSlot;
            if (m_isSlottedOnWorkbench && m_cachedPlatform != null)
            {
                // Removed from platform, restore original pose
                if (m_cachedPlatform.QuickBeltSlot != null && m_cachedPlatform.QuickBeltSlot.PoseOverride != null)
                {
                    m_cachedPlatform.QuickBeltSlot.PoseOverride.localPosition = m_originalPlatformPosePos;
                }
                m_isSlottedOnWorkbench = false;
                if (EnableDebugLogging) Debug.Log("[ModularAttachableTubeFed] Object unslotted from workbench.");
            }
            m_cachedPlatform = null;

            if (currentSlot != null)
            {
                // Platform lookup order: a parent of the slot, the slot's own GameObject, and
                // finally the modular object's WorkshopPlatform, which is accepted only if its
                // slot is the one just entered.
                m_cachedPlatform = currentSlot.GetComponentInParent<ModularWorkshopPlatform>();
                if (m_cachedPlatform == null)
                {
                    m_cachedPlatform = currentSlot.GetComponent<ModularWorkshopPlatform>();
                }
                if (m_cachedPlatform == null && ModularPhysicalObject != null && ModularPhysicalObject.WorkshopPlatform != null)
                {
                    if (ModularPhysicalObject.WorkshopPlatform.QuickBeltSlot == currentSlot)
                    {
                        m_cachedPlatform = ModularPhysicalObject.WorkshopPlatform;
                    }
                }
            }
        }

        if (m_cachedPlatform != null && m_cachedPlatform.AlignmentDirection != null && m_cachedPlatform.QuickBeltSlot != null)
        {
            if (m_cachedPlatform.QuickBeltSlot.PoseOverride != null)
            {
                // The anchor's position is captured only on the first slotted frame; later frames
                // reuse it so the position offset does not accumulate.
                if (!m_isSlottedOnWorkbench)
                {
                    m_isSlottedOnWorkbench = true;
                    m_originalPlatformPosePos = m_cachedPlatform.QuickBeltSlot.PoseOverride.localPosition;
                }

                // Align with quickbelt direction and user-configurable offsets
                Quaternion localPoseRot = Quaternion.identity;
                if (TubeFed.Attachment.QBPoseOverride != null)
                {
                    localPoseRot = TubeFed.Attachment.QBPoseOverride.localRotation;
                }

                // Example: with alignment facing world forward, offset (0,0,180) and no QB pose
                // override, the anchor takes the alignment rotation turned 180 degrees about its
                // own forward axis, which flips the gun upside-down relative to it.
                Quaternion targetRot = m_cachedPlatform.AlignmentDirection.rotation * Quaternion.Euler(WorkbenchQBRotationOffset) * localPoseRot;
                // The rotation is written only when it differs, which spares a transform change on
                // every frame once aligned.
                if (m_cachedPlatform.QuickBeltSlot.PoseOverride.rotation != targetRot)
                {
                    m_cachedPlatform.QuickBeltSlot.PoseOverride.rotation = targetRot;
                }

                // Adjust anchor position if configured
                if (WorkbenchQBPositionOffset != Vector3.zero)
                {
                    m_cachedPlatform.QuickBeltSlot.PoseOverride.localPosition = m_originalPlatformPosePos + WorkbenchQBPositionOffset;
                }
            }
        }
    }

    /// <summary>
    /// Resolves the shotgun, modular object, bolt, handle and foregrip, taking assigned fields
    /// first and searching the hierarchy second. It then records every factory value that
    /// RebuildWeaponState treats as its baseline. Missing TubeFed or ModularPhysicalObject ends
    /// Awake early, leaving the snapshots at their default values.
    /// </summary>
    public void Awake()
    {
        if (TubeFed == null)
        {
            // The shotgun may be on this GameObject or a parent.
            TubeFed = GetComponent<AttachableTubeFed>();
            if (TubeFed == null)
            {
                TubeFed = GetComponentInParent<AttachableTubeFed>();
            }
        }

        if (TubeFed == null)
        {
            Debug.LogError("[ModularAttachableTubeFed] Fatal: AttachableTubeFed component not found on GameObject or parents!");
            return;
        }

        if (ModularPhysicalObject == null)
        {
            // Children are searched first, inactive ones included, then this GameObject.
            ModularPhysicalObject = GetComponentInChildren<ModularFVRPhysicalObject>(true);
            if (ModularPhysicalObject == null)
            {
                ModularPhysicalObject = GetComponent<ModularFVRPhysicalObject>();
            }
        }

        if (ModularPhysicalObject == null)
        {
            Debug.LogError("[ModularAttachableTubeFed] Fatal: ModularFVRPhysicalObject component not found on GameObject or children!");
            return;
        }

        if (ModularPhysicalObject != null)
        {
            m_originalAttachmentPoints = ModularPhysicalObject.ModularWeaponPartsAttachmentPoints;
            m_originalSkinPath = ModularPhysicalObject.SkinPath;
        }

        if (Bolt == null)
        {
            // The shotgun's own bolt reference wins; a child search is the fallback.
            Bolt = TubeFed.Bolt;
            if (Bolt == null)
            {
                Bolt = GetComponentInChildren<AttachableTubeFedBolt>();
            }
        }
        if (Handle == null)
        {
            Handle = TubeFed.Handle;
            if (Handle == null)
            {
                Handle = GetComponentInChildren<AttachableTubeFedFore>();
            }
        }
        if (Foregrip == null)
        {
            // Inactive children are included, so a foregrip that starts hidden is still found.
            FVRAlternateGrip defGrip = GetComponentInChildren<FVRAlternateGrip>(true);
            if (defGrip != null)
            {
                Foregrip = defGrip.gameObject;
            }
        }

        if (Foregrip != null)
        {
            // Recorded before any handguard repositions the foregrip, so ResetHandguardForegrip
            // can return it to this exact pose.
            m_originalForegripParent = Foregrip.transform.parent;
            m_originalForegripLocalPos = Foregrip.transform.localPosition;
            m_originalForegripLocalRot = Foregrip.transform.localRotation;
            m_originalForegripActive = Foregrip.activeSelf;
        }

        // Fallbacks come from whatever the shotgun was built with; RebuildWeaponState returns to
        // these when no part supplies a replacement.
        if (DefaultTrigger == null) DefaultTrigger = TubeFed.Trigger;
        if (DefaultSafety == null) DefaultSafety = TubeFed.Safety;
        if (DefaultMuzzle == null) DefaultMuzzle = TubeFed.MuzzlePos;
        if (DefaultStock == null) DefaultStock = TubeFed.StockPos;

        m_originalHasTrigger = TubeFed.HasTrigger;
        m_originalHasSafety = TubeFed.HasSafety;
        m_originalHasActiveShoulderStock = TubeFed.HasActiveShoulderStock;
        m_originalTriggerBreakThreshold = TubeFed.TriggerBreakThreshold;
        m_originalTriggerResetThreshold = TubeFed.TriggerResetThreshold;
        m_originalRoundType = TubeFed.RoundType;
        m_originalMagazineType = TubeFed.MagazineType;
        m_originalRecoilProfile = TubeFed.RecoilProfile;
        m_originalRecoilProfileStocked = TubeFed.RecoilProfileStocked;
        m_originalAudioClipSet = TubeFed.AudioClipSet;

        // Disable the stocked recoil profile if none is assigned
        if (TubeFed.RecoilProfileStocked == null)
        {
            TubeFed.UsesStockedRecoilProfile = false;
        }

        if (Bolt != null)
        {
            m_originalBoltSpeedForward = Bolt.Speed_Forward;
            // Rearward speed is forced negative and written back. Example: 5 or -5 both become -5.
            m_originalBoltSpeedRearward = -Mathf.Abs(Bolt.Speed_Rearward);
            Bolt.Speed_Rearward = m_originalBoltSpeedRearward;
            m_originalBoltSpringStiffness = Bolt.SpringStiffness;
        }

        if (EnforceBoxMagazineFeed)
        {
            TubeFed.UsesAnimatedCarrier = false;
            TubeFed.UsesMagazines = true;
        }

        // Only switches mode switching on; a false flag leaves the shotgun's own setting alone.
        if (EnableModeSwitching)
        {
            TubeFed.CanModeSwitch = true;
        }

        // Applies the mount-state handling right away, before the first Update.
        ForceCheckMountState();
    }

    /// <summary>
    /// Subscribes to part additions once, then builds the weapon state from the parts present at
    /// start and checks mounting again.
    /// </summary>
    public void Start()
    {
        if (ModularPhysicalObject != null && !m_hasSubscribed)
        {
            ModularPhysicalObject.PartAdded += OnModularPartAdded;
            m_hasSubscribed = true;
        }

        RebuildWeaponState();
        ForceCheckMountState();
    }

    /// <summary>
    /// Enabling or re-parenting may change whether the attachment sits on a mount, so the state is
    /// rechecked immediately instead of waiting for Update.
    /// </summary>
    public void OnEnable()
    {
        ForceCheckMountState();
    }

    public void OnTransformParentChanged()
    {
        ForceCheckMountState();
    }

    /// <summary>
    /// Mount state is settled first, so workbench handling, input and the destroyed-reference check
    /// see the modular object in its current mounted or unmounted form.
    /// </summary>
    public void Update()
    {
        ForceCheckMountState();
        UpdateWorkbenchOrientation();
        UpdateModeSwitchInput();
        UpdateSemiAutoImpulse();
        CheckForDestroyedReferences();
    }

    /// <summary>
    /// Removes the PartAdded handler so the modular object stops calling into a destroyed
    /// component. Only the workbench anchor's position is put back here; its rotation is left as
    /// last set.
    /// </summary>
    public void OnDestroy()
    {
        if (m_hasSubscribed && ModularPhysicalObject != null)
        {
            ModularPhysicalObject.PartAdded -= OnModularPartAdded;
            m_hasSubscribed = false;
        }

        // Restore platform pose on destruction if slotted
        if (m_isSlottedOnWorkbench && m_cachedPlatform != null)
        {
            if (m_cachedPlatform.QuickBeltSlot != null && m_cachedPlatform.QuickBeltSlot.PoseOverride != null)
            {
                m_cachedPlatform.QuickBeltSlot.PoseOverride.localPosition = m_originalPlatformPosePos;
            }
            m_isSlottedOnWorkbench = false;
        }
    }

    /// <summary>
    /// Finds the hand for fire-mode input in priority order: pump handle, shotgun interface, the
    /// foregrip's alternate grip, then the attachment itself. The first non-null hand wins.
    /// </summary>
    private FVRViveHand GetHoldingHand()
    {
        if (TubeFed == null) return null;

        if (TubeFed.Handle != null && TubeFed.Handle.m_hand != null)
        {
            return TubeFed.Handle.m_hand;
        }

        if (TubeFed.Interface != null && TubeFed.Interface.m_hand != null)
        {
            return TubeFed.Interface.m_hand;
        }

        if (Foregrip != null)
        {
            FVRAlternateGrip grip = Foregrip.GetComponent<FVRAlternateGrip>();
            if (grip != null && grip.m_hand != null)
            {
                return grip.m_hand;
            }
        }

        if (TubeFed.Attachment != null && TubeFed.Attachment.m_hand != null)
        {
            return TubeFed.Attachment.m_hand;
        }

        return null;
    }

    /// <summary>
    /// Turns one press into one ToggleFireMode call, since both inputs read here are the
    /// down-on-this-frame flags. Streamlined controls use the A/X button. Classic controls need a
    /// touchpad click pushed at least 0.2 from centre and within 45 degrees of straight down.
    /// </summary>
    private void UpdateModeSwitchInput()
    {
        if (!EnableModeSwitching || TubeFed == null) return;

        FVRViveHand hand = GetHoldingHand();
        if (hand == null)
        {
            return;
        }

        bool pressDown = false;
        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.AXButtonDown)
            {
                pressDown = true;
            }
        }
        else
        {
            Vector2 axes = hand.Input.TouchpadAxes;
            if (hand.Input.TouchpadDown && axes.magnitude > 0.2f)
            {
                // Example: axes (0.3, -0.6) have length 0.67 and sit about 27 degrees from down,
                // so they toggle. Axes (0.6, -0.3) sit about 63 degrees away and do not.
                if (Vector2.Angle(axes, Vector2.down) <= 45f)
                {
                    pressDown = true;
                }
            }
        }

        if (pressDown)
        {
            ToggleFireMode();
        }
    }

    /// <summary>
    /// Switches the shotgun's fire mode, but only with both bolt and handle fully forward; any
    /// other position makes the call return without change.
    /// </summary>
    public void ToggleFireMode()
    {
        if (TubeFed == null) return;

        // Block mode toggle if bolt is open/cycling
        if (TubeFed.Bolt != null)
        {
            if (TubeFed.Bolt.CurPos != AttachableTubeFedBolt.BoltPos.Forward)
            {
                return;
            }
        }

        if (TubeFed.HasHandle && TubeFed.Handle != null)
        {
            if (TubeFed.Handle.CurPos != AttachableTubeFedFore.BoltPos.Forward)
            {
                return;
            }
        }

        // Prevent physical hammer drop emission and animation by bypassing IsHammerCocked check temporarily
        bool oldCockState = TubeFed.m_isHammerCocked;
        // The cocked flag is cleared only for the ToggleMode call and then put back exactly as it
        // was, so the hammer state the player sees does not change.
        TubeFed.m_isHammerCocked = false;

        TubeFed.ToggleMode();

        // Restore the previous hammer state
        TubeFed.m_isHammerCocked = oldCockState;

        if (EnableDebugLogging) Debug.Log("[ModularAttachableTubeFed] Toggled shotgun mode to: " + TubeFed.Mode.ToString());
    }

    /// <summary>
    /// Spent state from the previous frame; it lets the impulse below fire only on the frame a
    /// shell becomes spent.
    /// </summary>
    private bool m_wasChamberSpentLastFrame = false;
    /// <summary>
    /// Watches the chamber for the moment its shell turns spent. In Automatic mode with
    /// AutoCycleAllRounds set, it pushes a resting, forward bolt with a firing impulse. A bolt that
    /// is already moving, or sits anywhere but forward, is left alone, so a shell that cycled the
    /// bolt by itself is not pushed twice.
    /// </summary>
    private void UpdateSemiAutoImpulse()
    {
        if (TubeFed == null || Bolt == null || TubeFed.Chamber == null) return;

        // Track when chamber becomes spent to catch weak shells
        bool isSpent = TubeFed.Chamber.IsFull && TubeFed.Chamber.IsSpent;

        if (isSpent && !m_wasChamberSpentLastFrame)
        {
            // Shell just transitioned to spent
            if (TubeFed.Mode == AttachableTubeFed.ShotgunMode.Automatic && AutoCycleAllRounds)
            {
                // Cycle bolt manually if it is forward and not moving
                if (Bolt.CurPos == AttachableTubeFedBolt.BoltPos.Forward && Bolt.m_curBoltSpeed == 0f)
                {
                    Bolt.ImpartFiringImpulse();

                    if (EnableDebugLogging) Debug.Log("[ModularAttachableTubeFed] Imparted firing impulse for low-pressure shell in Automatic mode.");
                }
            }
        }

        m_wasChamberSpentLastFrame = isSpent;
    }
    /// <summary>
    /// Mounted means the attachment currently has a mount. A change in that state triggers one full
    /// switch. While mounting continues and the modular object is active, the mounted clean-up is
    /// reapplied every frame.
    /// </summary>
    private void ForceCheckMountState()
    {
        if (TubeFed == null || TubeFed.Attachment == null || ModularPhysicalObject == null) return;
        bool isMounted = TubeFed.Attachment.curMount != null;

        // Backup and nullify SkinUIPointProxy from host to prevent GameObject.SetActive from enabling unslotted skin subpoints
        if (isMounted && ModularPhysicalObject.ReceiverSkinUIPointProxy != null)
        {
            // Taken here as well as in SetModularPointsMountedState; because the field is then
            // null, the later check there does not overwrite the cached proxy.
            m_cachedSkinProxy = ModularPhysicalObject.ReceiverSkinUIPointProxy;
            ModularPhysicalObject.ReceiverSkinUIPointProxy = null;
        }

        if (isMounted != m_wasMounted)
        {
            m_wasMounted = isMounted;
            SetModularPointsMountedState(isMounted);
        }
        else
        {
            // Continued cleanup every frame while mounted to guard against dynamic callers setting proxy or state
            if (isMounted && ModularPhysicalObject.gameObject.activeSelf)
            {
                SetModularPointsMountedState(true);
            }
        }
    }

    /// <summary>
    /// Switches the modular object between its host state and its mounted state. Mounting disables
    /// the component, destroys workshop UI panels under this object, moves the sub-points and skin
    /// proxy into caches, empties the attachment point array and suffixes the skin path. Unmounting
    /// reverses each step from those caches. The mounted branch can run every frame, so each step
    /// only acts when there is something left to move.
    /// </summary>
    private void SetModularPointsMountedState(bool isMounted)
    {
        if (ModularPhysicalObject == null) return;

        // Disable core update and component behaviours to prevent cosmetics from activating
        ModularPhysicalObject.enabled = !isMounted;

        if (isMounted)
        {
            // Destroy any weapon UI panels on the host model
            ModularWorkshopUI[] wuis = GetComponentsInChildren<ModularWorkshopUI>(true);
            if (wuis != null)
            {
                for (int i = 0; i < wuis.Length; i++)
                {
                    if (wuis[i] != null && wuis[i].gameObject != null)
                    {
                        // Destroy is deferred to the end of the frame, so these panels still exist
                        // for the rest of this call.
                        UnityEngine.Object.Destroy(wuis[i].gameObject);
                    }
                }
            }

            // Temporarily clear SubAttachmentPoints (and the SkinUIPointProxy) while mounted
            if (ModularPhysicalObject.SubAttachmentPoints != null && ModularPhysicalObject.SubAttachmentPoints.Count > 0)
            {
                m_cachedSubAttachmentPoints = new System.Collections.Generic.List<ModularWeaponPartsAttachmentPoint>(ModularPhysicalObject.SubAttachmentPoints);
                ModularPhysicalObject.SubAttachmentPoints.Clear();
            }
            if (ModularPhysicalObject.ReceiverSkinUIPointProxy != null)
            {
                m_cachedSkinProxy = ModularPhysicalObject.ReceiverSkinUIPointProxy;
                ModularPhysicalObject.ReceiverSkinUIPointProxy = null;
            }

            // Clear modular attachment points so the user cannot bolt new parts onto this mounted upper
            ModularPhysicalObject.ModularWeaponPartsAttachmentPoints = new ModularWeaponPartsAttachmentPoint[0];

            if (!string.IsNullOrEmpty(m_originalSkinPath))
            {
                // Built from the stored base each time. Example: "Skins/Gun" becomes
                // "Skins/Gun_MOUNTED" however often this runs.
                ModularPhysicalObject.SkinPath = m_originalSkinPath + "_MOUNTED";
            }
        }
        else
        {
            // Restore attachment points
            if (m_originalAttachmentPoints != null)
            {
                ModularPhysicalObject.ModularWeaponPartsAttachmentPoints = m_originalAttachmentPoints;
            }
            if (m_cachedSubAttachmentPoints != null && m_cachedSubAttachmentPoints.Count > 0)
            {
                // A fresh copy is handed back and the cache is emptied, so a second unmount pass
                // does not restore the points again.
                ModularPhysicalObject.SubAttachmentPoints = new System.Collections.Generic.List<ModularWeaponPartsAttachmentPoint>(m_cachedSubAttachmentPoints);
                m_cachedSubAttachmentPoints.Clear();
            }
            if (m_cachedSkinProxy != null)
            {
                ModularPhysicalObject.ReceiverSkinUIPointProxy = m_cachedSkinProxy;
                m_cachedSkinProxy = null;
            }

            // Restore original skin path
            if (!string.IsNullOrEmpty(m_originalSkinPath))
            {
                ModularPhysicalObject.SkinPath = m_originalSkinPath;
            }

            // The mount jump has likely changed the receiver's localPosition/localRotation. Update proxies before restore.
            ModularPhysicalObject.ConvertTransformsToProxies();

            if (EnableDebugLogging) Debug.Log("[ModularAttachableTubeFed] Restored ModularWeaponPartsAttachmentPoints (" + ModularPhysicalObject.ModularWeaponPartsAttachmentPoints.Length + " points) and sub-points after unmounting.");
        }
    }

    /// <summary>
    /// Unity reports a destroyed object as equal to null, so a trigger, safety or stock transform
    /// that vanished with a removed part shows up here and forces a rebuild. The rebuild only keeps
    /// a flag set when its fallback transform exists, so a destroyed fallback does not cause a
    /// rebuild every frame.
    /// </summary>
    private void CheckForDestroyedReferences()
    {
        if (TubeFed == null) return;

        bool requiresRebuild = false;
        if (TubeFed.HasActiveShoulderStock && TubeFed.StockPos == null) requiresRebuild = true;
        if (TubeFed.HasTrigger && TubeFed.Trigger == null) requiresRebuild = true;
        if (TubeFed.HasSafety && TubeFed.Safety == null) requiresRebuild = true;

        if (requiresRebuild)
        {
            if (EnableDebugLogging) Debug.Log("[ModularAttachableTubeFed] Detected destroyed transform reference (part removed). Triggering state rebuild.");
            RebuildWeaponState();
        }
    }

    /// <summary>
    /// Only additions raise this event; removals are caught later by CheckForDestroyedReferences.
    /// </summary>
    public void OnModularPartAdded(ModularWeaponPartsAttachmentPoint attachmentPoint, ModularWeaponPart newPart)
    {
        if (newPart == null || TubeFed == null) return;

        RebuildWeaponState();
    }

    /// <summary>
    /// Collects modular parts on this object and its children, skipping inactive ones and
    /// duplicates. The list follows hierarchy order, which decides which part wins in
    /// RebuildWeaponState.
    /// </summary>
    private List<ModularWeaponPart> GetActiveWeaponParts()
    {
        List<ModularWeaponPart> parts = new List<ModularWeaponPart>();

        // Fetch from children
        ModularWeaponPart[] childParts = GetComponentsInChildren<ModularWeaponPart>(false);
        if (childParts != null)
        {
            for (int i = 0; i < childParts.Length; i++)
            {
                if (childParts[i] != null && childParts[i].gameObject.activeInHierarchy && !parts.Contains(childParts[i]))
                {
                    parts.Add(childParts[i]);
                }
            }
        }

        return parts;
    }

    /// <summary>
    /// Recomputes the gun's live configuration from scratch. Every value starts at its Awake
    /// snapshot, active parts override it, and the result is written to the shotgun, chamber and
    /// bolt in one pass. Because nothing carries over from the previous rebuild, a part that is
    /// gone simply stops contributing.
    /// </summary>
    private void RebuildWeaponState()
    {
        if (TubeFed == null) return;

        Transform activeMuzzle = null;
        string activeMuzzleName = string.Empty;
        Transform activeMagMount = null;
        Transform activeMagEject = null;
        Transform activeStock = DefaultStock;
        // The virtual stock starts on only if the factory gun had one and its stock transform
        // still exists.
        bool activeStockIsVirtual = m_originalHasActiveShoulderStock && DefaultStock != null;
        string activeStockName = "Factory Default";
        Transform activeTrigger = DefaultTrigger;
        bool stateHasTrigger = m_originalHasTrigger && DefaultTrigger != null;
        Transform activeSafety = DefaultSafety;
        bool stateHasSafety = m_originalHasSafety && DefaultSafety != null;
        FireArmRoundType stateRoundType = m_originalRoundType;
        FireArmMagazineType stateMagazineType = m_originalMagazineType;
        FVRFireArmRecoilProfile stateRecoilProfile = m_originalRecoilProfile;
        FVRFireArmRecoilProfile stateRecoilProfileStocked = m_originalRecoilProfileStocked;
        FVRFirearmAudioSet stateAudioClipSet = m_originalAudioClipSet;
        float stateTriggerBreakThreshold = m_originalTriggerBreakThreshold;
        float stateTriggerResetThreshold = m_originalTriggerResetThreshold;
        float stateBoltSpeedForward = m_originalBoltSpeedForward;
        float stateBoltSpeedRearward = m_originalBoltSpeedRearward;
        float stateBoltSpringStiffness = m_originalBoltSpringStiffness;

        ModularHandguard activeHandguard = null;
        ModularBarrel activeBarrel = null;
        ModularBarrelExtension activeBarrelExtension = null;

        List<ModularWeaponPart> activeParts = GetActiveWeaponParts();
        // Parts are visited in hierarchy order and later ones overwrite earlier ones. Example:
        // with two barrels active, the second one found becomes activeBarrel.
        for (int i = 0; i < activeParts.Count; i++)
        {
            ModularWeaponPart part = activeParts[i];
            if (part == null || part.gameObject == null || !part.gameObject.activeInHierarchy)
            {
                continue;
            }

            ModularBarrel barrel = part.GetComponent<ModularBarrel>();
            if (barrel == null) barrel = part.GetComponentInChildren<ModularBarrel>();
            if (barrel != null)
            {
                activeBarrel = barrel;
            }

            ModularBarrelExtension barrelExtension = part.GetComponent<ModularBarrelExtension>();
            if (barrelExtension == null) barrelExtension = part.GetComponentInChildren<ModularBarrelExtension>();
            if (barrelExtension != null)
            {
                activeBarrelExtension = barrelExtension;
            }

            ModularHandguard handguard = part.GetComponent<ModularHandguard>();
            if (handguard == null) handguard = part.GetComponentInChildren<ModularHandguard>();
            if (handguard != null)
            {
                activeHandguard = handguard;
            }

            FirearmModificationAddon addonMod = part.GetComponent<FirearmModificationAddon>();
            if (addonMod == null) addonMod = part.GetComponentInChildren<FirearmModificationAddon>();
            if (addonMod != null)
            {
                if (addonMod.Trigger != null)
                {
                    activeTrigger = addonMod.Trigger;
                    stateHasTrigger = true;
                }
                if (addonMod.ChangesTriggerThresholds)
                {
                    stateTriggerBreakThreshold = addonMod.TriggerThreshold;
                    stateTriggerResetThreshold = addonMod.TriggerReset;
                }
                if (addonMod.FireSelector != null)
                {
                    activeSafety = addonMod.FireSelector;
                    stateHasSafety = true;
                }
                if (addonMod.AdjustsFireRate)
                {
                    // Only positive values override, so a zero in the addon keeps the current
                    // speed or stiffness.
                    if (addonMod.BoltSpeed_Forward > 0f) stateBoltSpeedForward = addonMod.BoltSpeed_Forward;
                    if (addonMod.BoltSpeed_Rearward > 0f) stateBoltSpeedRearward = addonMod.BoltSpeed_Rearward;
                    if (addonMod.BoltSpringStiffness > 0f) stateBoltSpringStiffness = addonMod.BoltSpringStiffness;
                }
            }

            ModularStock modularStock = part.GetComponent<ModularStock>();
            if (modularStock == null) modularStock = part.GetComponentInChildren<ModularStock>();
            if (modularStock != null)
            {
                Transform stockPoint = modularStock.StockPoint;
                // When the stock leaves StockPoint empty, the part is searched by name, in this
                // order and without regard to case.
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "Point_Stock");
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "StockPoint");
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "Stock");

                if (stockPoint != null)
                {
                    activeStock = stockPoint;
                    activeStockIsVirtual = modularStock.ActsLikeStock;
                    activeStockName = part.gameObject.name;
                }
            }

            // A stock extension on the same part is checked after the stock, so its point and
            // ActsLikeStock flag take precedence.
            ModularStockExtension stockExtension = part.GetComponent<ModularStockExtension>();
            if (stockExtension == null) stockExtension = part.GetComponentInChildren<ModularStockExtension>();
            if (stockExtension != null)
            {
                Transform stockPoint = stockExtension.StockPoint;
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "Point_Stock");
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "StockPoint");
                if (stockPoint == null) stockPoint = FindChildTransformRecursive(part.transform, "Stock");

                if (stockPoint != null)
                {
                    activeStock = stockPoint;
                    activeStockIsVirtual = stockExtension.ActsLikeStock;
                    activeStockName = part.gameObject.name;
                }
            }

            FVRAlternateGrip alternateGrip = part.GetComponent<FVRAlternateGrip>();
            if (alternateGrip == null) alternateGrip = part.GetComponentInChildren<FVRAlternateGrip>();
            // Grips on parts are pointed at the host attachment, so grabbing them counts as
            // holding the shotgun.
            if (alternateGrip != null && TubeFed.Attachment != null) alternateGrip.PrimaryObject = TubeFed.Attachment;
        }

        // Barrel settings are applied before the barrel extension's, so any field the extension
        // also changes ends up with the extension's value. Example: barrel sets round type A and
        // extension sets B, the result is B.
        if (activeBarrel != null)
        {
            if (activeBarrel.MuzzlePosition != null)
            {
                activeMuzzle = activeBarrel.MuzzlePosition;
                activeMuzzleName = activeBarrel.gameObject.name;
            }

            if (activeBarrel.ChangesFireArmRoundType) stateRoundType = activeBarrel.CustomRoundType;
            if (activeBarrel.ChangesMagazineType) stateMagazineType = activeBarrel.CustomMagazineType;
            if (activeBarrel.ChangesMagazineMountPoint)
            {
                if (activeBarrel.CustomMagMountPoint != null) activeMagMount = activeBarrel.CustomMagMountPoint;
                if (activeBarrel.CustomMagEjectPoint != null) activeMagEject = activeBarrel.CustomMagEjectPoint;
            }
            if (activeBarrel.ChangesRecoilProfile && activeBarrel.CustomRecoilProfile != null)
            {
                stateRecoilProfile = activeBarrel.CustomRecoilProfile;
                // The stocked recoil profile is replaced only alongside a replaced main profile
                // and only when the part provides one.
                if (activeBarrel.CustomRecoilProfileStocked != null) stateRecoilProfileStocked = activeBarrel.CustomRecoilProfileStocked;
            }
            if (activeBarrel.ChangesAudioSet && activeBarrel.CustomAudioSet != null)
            {
                stateAudioClipSet = activeBarrel.CustomAudioSet;
            }
        }

        if (activeBarrelExtension != null)
        {
            if (activeBarrelExtension.ChangesMuzzlePosition && activeBarrelExtension.MuzzlePosition != null)
            {
                activeMuzzle = activeBarrelExtension.MuzzlePosition;
                activeMuzzleName = activeBarrelExtension.gameObject.name;
            }

            if (activeBarrelExtension.ChangesFireArmRoundType) stateRoundType = activeBarrelExtension.CustomRoundType;
            if (activeBarrelExtension.ChangesMagazineType) stateMagazineType = activeBarrelExtension.CustomMagazineType;
            if (activeBarrelExtension.ChangesMagazineMountPoint)
            {
                if (activeBarrelExtension.CustomMagMountPoint != null) activeMagMount = activeBarrelExtension.CustomMagMountPoint;
                if (activeBarrelExtension.CustomMagEjectPoint != null) activeMagEject = activeBarrelExtension.CustomMagEjectPoint;
            }
            if (activeBarrelExtension.ChangesRecoilProfile && activeBarrelExtension.CustomRecoilProfile != null)
            {
                stateRecoilProfile = activeBarrelExtension.CustomRecoilProfile;
                if (activeBarrelExtension.CustomRecoilProfileStocked != null) stateRecoilProfileStocked = activeBarrelExtension.CustomRecoilProfileStocked;
            }
            if (activeBarrelExtension.ChangesAudioSet && activeBarrelExtension.CustomAudioSet != null)
            {
                stateAudioClipSet = activeBarrelExtension.CustomAudioSet;
            }
        }

        if (activeHandguard != null)
        {
            UpdateHandguardForegrip(activeHandguard);
        }
        else
        {
            ResetHandguardForegrip();
        }

        // The muzzle is moved by copying a world pose onto the shotgun's own MuzzlePos transform,
        // not by swapping the reference. When no part supplies a muzzle, MuzzlePos keeps its
        // current pose.
        if (TubeFed.MuzzlePos != null && activeMuzzle != null)
        {
            TubeFed.MuzzlePos.position = activeMuzzle.position;
            TubeFed.MuzzlePos.rotation = activeMuzzle.rotation;
        }

        if (TubeFed.MuzzleEffects != null)
        {
            for (int m = 0; m < TubeFed.MuzzleEffects.Length; m++)
            {
                if (TubeFed.MuzzleEffects[m] != null)
                {
                    TubeFed.MuzzleEffects[m].OverridePoint = null;
                }
            }
        }

        if (TubeFed.MagazineMountPos != null && activeMagMount != null)
        {
            TubeFed.MagazineMountPos.position = activeMagMount.position;
            TubeFed.MagazineMountPos.rotation = activeMagMount.rotation;
        }
        if (TubeFed.MagazineEjectPos != null && activeMagEject != null)
        {
            TubeFed.MagazineEjectPos.position = activeMagEject.position;
            TubeFed.MagazineEjectPos.rotation = activeMagEject.rotation;
        }

        // Stock, trigger and safety are assigned by reference to the part's transforms, which is
        // why their destruction is detectable in CheckForDestroyedReferences.
        TubeFed.StockPos = activeStock;
        TubeFed.HasActiveShoulderStock = activeStockIsVirtual;

        TubeFed.Trigger = activeTrigger;
        TubeFed.HasTrigger = stateHasTrigger;
        TubeFed.TriggerBreakThreshold = stateTriggerBreakThreshold;
        TubeFed.TriggerResetThreshold = stateTriggerResetThreshold;
        TubeFed.Safety = activeSafety;
        TubeFed.HasSafety = stateHasSafety;

        TubeFed.RoundType = stateRoundType;
        // The chamber's round type is kept in step with the gun's, so the new type applies to the
        // chamber too.
        if (TubeFed.Chamber != null) TubeFed.Chamber.RoundType = stateRoundType;
        TubeFed.MagazineType = stateMagazineType;
        TubeFed.RecoilProfile = stateRecoilProfile;
        TubeFed.RecoilProfileStocked = stateRecoilProfileStocked;
        // The stocked profile is used only when a stock transform exists, it acts as a stock, and
        // a stocked profile is assigned.
        if (TubeFed.StockPos != null && TubeFed.HasActiveShoulderStock && TubeFed.RecoilProfileStocked != null)
        {
            TubeFed.UsesStockedRecoilProfile = true;
        }
        else
        {
            TubeFed.UsesStockedRecoilProfile = false;
        }

        if (Bolt != null)
        {
            Bolt.Speed_Forward = stateBoltSpeedForward;
            // Rearward speed is made negative whatever sign a part used. Example: an addon value
            // of 8 becomes -8.
            Bolt.Speed_Rearward = -Mathf.Abs(stateBoltSpeedRearward);
            Bolt.SpringStiffness = stateBoltSpringStiffness;
        }

        TubeFed.AudioClipSet = stateAudioClipSet;
        // Runs after MuzzlePos has been moved, so the shotgun's current muzzle reflects the new
        // position.
        TubeFed.UpdateCurrentMuzzle();

        if (EnableDebugLogging)
        {
            string muzzlePosStr = TubeFed.MuzzlePos != null ? TubeFed.MuzzlePos.position.ToString() : "Null";
            string muzzleNameStr = !string.IsNullOrEmpty(activeMuzzleName) ? activeMuzzleName : "Unchanged";
            Debug.Log("[ModularAttachableTubeFed] State rebuilt. Muzzle: '" + muzzleNameStr + "' at world pos: " + muzzlePosStr + " | Stock: '" + activeStockName + "' | HasVirtualStock: " + activeStockIsVirtual);
        }
    }

    /// <summary>
    /// Depth-first search that tests the given transform itself before its children and compares
    /// names without regard to case. It returns the first match, or null when none exists.
    /// </summary>
    private Transform FindChildTransformRecursive(Transform parent, string targetName)
    {
        if (parent == null) return null;

        if (string.Equals(parent.name, targetName, StringComparison.OrdinalIgnoreCase))
        {
            return parent;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindChildTransformRecursive(parent.GetChild(i), targetName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
    /// <summary>
    /// Shows or hides the foregrip to match the handguard. When shown, it moves the foregrip to the
    /// handguard's proxy pose and makes its collider the handguard's type and size. The grip's
    /// collider cache and owner are then refreshed.
    /// </summary>
    private void UpdateHandguardForegrip(ModularHandguard handguard)
    {
        if (Foregrip == null) return;

        // Ensure the foregrip GameObject matches hand guard availability
        Foregrip.SetActive(handguard.ActsLikeForeGrip);

        if (!handguard.ActsLikeForeGrip)
        {
            return;
        }

        // Apply position from attached handguard proxy
        if (handguard.ForeGripTransformProxy != null)
        {
            Foregrip.transform.GoToTransformProxy(handguard.ForeGripTransformProxy);
        }

        // Check collider type match
        Collider col = Foregrip.GetComponent<Collider>();
        if (col != null)
        {
            bool typeMismatch = false;
            // A collider of the wrong shape is removed. A ColliderType other than these three
            // leaves the existing collider in place.
            if (handguard.ColliderType == ModularHandguard.EColliderType.Sphere && !(col is SphereCollider)) typeMismatch = true;
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Capsule && !(col is CapsuleCollider)) typeMismatch = true;
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Box && !(col is BoxCollider)) typeMismatch = true;

            if (typeMismatch)
            {
                // DestroyImmediate removes the collider now, so the replacement added below and
                // the collider list refreshed later in this call do not include the old one.
                UnityEngine.Object.DestroyImmediate(col);
                col = null;
            }
        }

        if (col == null)
        {
            if (handguard.ColliderType == ModularHandguard.EColliderType.Sphere)
            {
                col = Foregrip.AddComponent<SphereCollider>();
            }
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Capsule)
            {
                col = Foregrip.AddComponent<CapsuleCollider>();
            }
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Box)
            {
                col = Foregrip.AddComponent<BoxCollider>();
            }
        }

        if (col != null)
        {
            // Ensure the collider is a trigger so it doesn't block physical firearm parts
            col.isTrigger = true;

            // Set collider sizes from the handguard's trigger bounds
            if (handguard.ColliderType == ModularHandguard.EColliderType.Sphere)
            {
                SphereCollider sphere = col as SphereCollider;
                if (sphere != null)
                {
                    sphere.center = handguard.TriggerCenter;
                    // Only the X component of TriggerSize is used as the sphere's radius.
                    sphere.radius = handguard.TriggerSize.x;
                }
            }
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Capsule)
            {
                CapsuleCollider capsule = col as CapsuleCollider;
                if (capsule != null)
                {
                    capsule.center = handguard.TriggerCenter;
                    // Example: TriggerSize (0.03, 0.2, 0) on the Z axis gives radius 0.03, height
                    // 0.2 and direction 2.
                    capsule.radius = handguard.TriggerSize.x;
                    capsule.height = handguard.TriggerSize.y;

                    // Convert Axis enum to direction index (0=X, 1=Y, 2=Z)
                    int dir = 0;
                    if (handguard.ColliderAxis == OpenScripts2_BasePlugin.Axis.Y) dir = 1;
                    else if (handguard.ColliderAxis == OpenScripts2_BasePlugin.Axis.Z) dir = 2;
                    capsule.direction = dir;
                }
            }
            else if (handguard.ColliderType == ModularHandguard.EColliderType.Box)
            {
                BoxCollider box = col as BoxCollider;
                if (box != null)
                {
                    box.center = handguard.TriggerCenter;
                    box.size = handguard.TriggerSize;
                }
            }
        }

        // Refresh collider cache in FVRAlternateGrip
        FVRAlternateGrip grip = Foregrip.GetComponent<FVRAlternateGrip>();
        if (grip != null)
        {
            // The grip's collider list is rebuilt after colliders were removed or added, inactive
            // children included, so it does not keep a destroyed one.
            grip.m_colliders = Foregrip.GetComponentsInChildren<Collider>(true);

            // Re-link PrimaryObject to host model's FVRFireArmAttachment
            if (TubeFed != null && TubeFed.Attachment != null)
            {
                grip.PrimaryObject = TubeFed.Attachment;
            }
        }
    }

    /// <summary>
    /// Returns the foregrip to the parent, local pose and active state recorded in Awake; used when
    /// no active part has a handguard.
    /// </summary>
    private void ResetHandguardForegrip()
    {
        if (Foregrip == null) return;

        // Restore foregrip original parent and transforms
        if (m_originalForegripParent != null)
        {
            Foregrip.transform.SetParent(m_originalForegripParent);
        }
        // Local position and rotation are set after re-parenting, so the foregrip ends in the
        // recorded pose whatever happened to it during the parent change.
        Foregrip.transform.localPosition = m_originalForegripLocalPos;
        Foregrip.transform.localRotation = m_originalForegripLocalRot;
        Foregrip.SetActive(m_originalForegripActive);
    }
}
