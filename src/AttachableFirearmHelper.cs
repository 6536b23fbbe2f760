/*
 * Patches an underbarrel AttachableFirearm at runtime by polling its state each frame rather than
 * hooking its methods. Awake resolves and caches the attachable, its closed-bolt view and its
 * physical attachment object. Each Update then finds the host firearm at the root of the
 * attachment's mount chain and passes it, in order, to the alt-grip bridge, the muzzle-device
 * scan, the bolt catch and magazine release checks, and shot monitoring. A detected shot fans out
 * to haptics, recoil and AI notification, each gated by its own inspector toggle. Everything
 * except the alt-grip bridge and muzzle-device scan needs the attachable to be an
 * AttachableClosedBoltWeapon.
 */
using UnityEngine;
using System.Reflection;
using FistVR;

/// <summary>
/// A portable helper component that fixes vanilla H3VR AttachableFirearm bugs for underbarrel attachments.
/// Add this script to the root GameObject containing the AttachableFirearm component.
/// </summary>
public class AttachableFirearmHelper : MonoBehaviour
{
    /// <summary>
    /// Optional inspector override that Awake reads once, so assigning it later has no effect.
    /// </summary>
    [Header("Component References")]
    [Tooltip("Reference to the AttachableFirearm. Automatically found if null.")]
    public AttachableFirearm Attachable;

    /// <summary>
    /// Resolved in Awake from Attachable, this GameObject or a parent; while it is null, Update
    /// does nothing.
    /// </summary>
    private AttachableFirearm m_attachable;
    /// <summary>
    /// Null when the attachable is not a closed-bolt weapon, which disables bolt catch, magazine
    /// release and shot detection.
    /// </summary>
    private AttachableClosedBoltWeapon m_closedBoltWeapon;
    /// <summary>
    /// Taken from the attachable's Attachment, else from this GameObject; it supplies the holding
    /// hand, the alt grip, the current mount and the child mounts scanned for muzzle devices.
    /// </summary>
    private AttachableFirearmPhysicalObject m_physicalObject;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Fix 1: Muzzle Device & Suppressor Registration")]
    [Tooltip("Automatically detects and registers attached suppressors to this weapon and prevents host rifle hijacking.")]
    public bool FixMuzzleDevices = true;

    [Header("Fix 2: Standalone Downward Recoil")]
    [Tooltip("Fixes the native H3VR bug where shooting unattached kicks the muzzle downward into the floor.")]
    public bool FixStandaloneDownwardRecoil = true;

    /// <summary>
    /// Read only in the standalone recoil branch, where it scales the per-shot vertical rotation; a
    /// negative value flips its sign.
    /// </summary>
    [Tooltip("Multiplier for standalone vertical recoil. If the gun kicks DOWN, change this to -1.")]
    public float StandaloneRecoilDirection = 1.0f;

    [Header("Fix 3: Haptics")]
    [Tooltip("Injects vibration into both hands (including AltGrip) and host rifle hands upon firing.")]
    public bool FixHaptics = true;

    [Header("Fix 4: Recoil Redirection")]
    [Tooltip("Forces physical recoil onto the host rifle when the underbarrel is fired directly by off-hand.")]
    public bool FixOffHandRecoil = true;

    [Header("Fix 5: Magazine Release")]
    [Tooltip("Enables controller magazine drop via Thumbstick Click (Streamlined) and Touchpad South (Classic).")]
    public bool FixMagReleaseInput = true;

    [Header("Fix 6: Streamlined Bolt Catch")]
    [Tooltip("Allows holding the bolt catch open in Streamlined mode by pressing Thumbstick Up while racking.")]
    public bool FixStreamlinedBoltCatch = true;

    [Header("Fix 7: AI Perception")]
    [Tooltip("Ensures Sosigs and AI listeners register the gunshot when fired directly by off-hand.")]
    public bool FixAIPerception = true;

    [Header("Fix 8: Alt Grip Bridge")]
    [Tooltip("Allows the underbarrel alt grip to be held when mounted, routing stabilization to the host rifle.")]
    public bool BridgeAltGripToHost = true;

    // Track shot discharge state
    private float m_lastTimeSinceFired = 1.0f;
    /// <summary>
    /// Set on the frame a shot is detected and cleared on the next frame without a rising edge, so
    /// one discharge triggers OnShotDischarged at most once.
    /// </summary>
    private bool m_hasFiredThisCycle = false;

    private void Awake()
    {
        // Priority is the inspector reference, then a component on this GameObject, then one on a
        // parent.
        if (Attachable != null)
        {
            m_attachable = Attachable;
        }
        else
        {
            m_attachable = GetComponent<AttachableFirearm>();
        }

        if (m_attachable == null)
        {
            m_attachable = GetComponentInParent<AttachableFirearm>();
        }

        if (m_attachable == null)
        {
            Debug.LogError("[AttachableFirearmHelper] Missing AttachableFirearm on GameObject or parents!");
            // Returning here leaves every cached reference null, so Update exits immediately on
            // every frame.
            return;
        }

        // Cache type-cast behaviors
        m_closedBoltWeapon = m_attachable as AttachableClosedBoltWeapon;
        m_physicalObject = m_attachable.Attachment;

        if (m_physicalObject == null)
        {
            m_physicalObject = GetComponent<AttachableFirearmPhysicalObject>();
        }
    }

    private void Update()
    {
        if (m_attachable == null) return;

        // Looked up once per frame and shared by every step below, so all of them agree on whether
        // the attachment is mounted.
        FVRFireArm hostFA = GetHostFirearm();

        if (BridgeAltGripToHost)
        {
            UpdateAltGripBridge(hostFA);
        }

        if (FixMuzzleDevices)
        {
            UpdateMuzzleDevices(hostFA);
        }

        // These run whether or not the attachment is mounted; without a closed-bolt weapon the
        // magazine release returns early and the shot monitor never detects a shot.
        ProcessBoltCatchInput();
        ProcessMagReleaseInput();
        MonitorShotDischarge(hostFA);
    }

    /// <summary>
    /// Scans physical object's attachment mounts for muzzle devices/suppressors and registers them.
    /// </summary>
    private MuzzleDevice m_activeMuzzleDevice;

    /// <summary>
    /// Runs every frame while FixMuzzleDevices is set; registration calls happen only when the
    /// first muzzle device found differs from the cached one, so an unchanged setup costs a scan
    /// but no re-registration.
    /// </summary>
    private void UpdateMuzzleDevices(FVRFireArm hostFA)
    {
        if (m_physicalObject == null || m_attachable == null) return;

        MuzzleDevice foundDevice = null;
        // The true argument includes inactive children, so mounts on disabled child objects are
        // scanned too.
        FVRFireArmAttachmentMount[] mounts = m_physicalObject.GetComponentsInChildren<FVRFireArmAttachmentMount>(true);

        foreach (FVRFireArmAttachmentMount mount in mounts)
        {
            if (mount == null) continue;

            // Prune ghost attachments (children with null references or parented to a different mount)
            for (int i = mount.AttachmentsList.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift indexes still to be visited; each
                // entry is dropped from both the hash and the list so the two stay in step.
                if (mount.AttachmentsList[i] == null || mount.AttachmentsList[i].curMount != mount)
                {
                    mount.AttachmentsHash.Remove(mount.AttachmentsList[i]);
                    mount.AttachmentsList.RemoveAt(i);
                }
            }
            // Called after pruning so the mount's status reflects the cleaned list.
            mount.CheckStatus();

            for (int i = 0; i < mount.AttachmentsList.Count; i++)
            {
                MuzzleDevice device = mount.AttachmentsList[i] as MuzzleDevice;
                if (device != null)
                {
                    // Only the first muzzle device across all mounts is tracked; this break and
                    // the one after the loop end the search once one is found.
                    foundDevice = device;
                    break;
                }
            }
            if (foundDevice != null) break;
        }

        // If the mounted device changes, update registration
        if (foundDevice != m_activeMuzzleDevice)
        {
            // 1. Deregister previous device if any
            if (m_activeMuzzleDevice != null)
            {
                // The outgoing device's suppressor or brake slot is also cleared by registering
                // null, so no stale bonus remains on the attachable.
                m_attachable.DeRegisterMuzzleDevice(m_activeMuzzleDevice);

                Suppressor prevSup = m_activeMuzzleDevice as Suppressor;
                if (prevSup != null)
                {
                    m_attachable.RegisterSuppressor(null);
                }

                MuzzleBrake prevBrake = m_activeMuzzleDevice as MuzzleBrake;
                if (prevBrake != null)
                {
                    m_attachable.RegisterMuzzleBrake(null);
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[AttachableFirearmHelper] Deregistered muzzle device from attachable.");
                }
            }

            m_activeMuzzleDevice = foundDevice;

            // 2. Register new device if found
            if (m_activeMuzzleDevice != null)
            {
                // Registered as a generic muzzle device first, then also in whichever suppressor
                // or brake slot matches its concrete type.
                m_attachable.RegisterMuzzleDevice(m_activeMuzzleDevice);

                Suppressor currentSup = m_activeMuzzleDevice as Suppressor;
                if (currentSup != null)
                {
                    m_attachable.RegisterSuppressor(currentSup);
                }

                MuzzleBrake currentBrake = m_activeMuzzleDevice as MuzzleBrake;
                if (currentBrake != null)
                {
                    m_attachable.RegisterMuzzleBrake(currentBrake);
                }

                // Prevent host parent rifle from capturing this muzzle device and its suppressor bonuses
                if (hostFA != null)
                {
                    // Each host slot is cleared only if it holds this very device, so a device
                    // fitted to the host's own muzzle is left alone.
                    if (hostFA.MuzzleDevices.Contains(m_activeMuzzleDevice))
                    {
                        hostFA.DeRegisterMuzzleDevice(m_activeMuzzleDevice);
                    }

                    if (currentSup != null && hostFA.CurrentSuppressor == currentSup)
                    {
                        hostFA.RegisterSuppressor(null);
                    }

                    if (currentBrake != null && hostFA.CurrentMuzzleBrake == currentBrake)
                    {
                        hostFA.RegisterMuzzleBrake(null);
                    }
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[AttachableFirearmHelper] Successfully registered muzzle device to attachable: " + m_activeMuzzleDevice.gameObject.name);
                }
            }
        }
    }

    /// <summary>
    /// Reroutes the alt grip to the host rifle if mounted, or to itself if firing standalone.
    /// </summary>
    private void UpdateAltGripBridge(FVRFireArm hostFA)
    {
        if (m_physicalObject != null && m_physicalObject.AltGrip != null)
        {
            // When mounted on a rifle, PrimaryObject becomes the host, so the alt grip stabilizes
            // the rifle; once detached, hostFA is null and it points back at the attachment. It is
            // assigned only on a change, so the log fires once per switch.
            FVRPhysicalObject targetPrimary = (hostFA != null) ? (FVRPhysicalObject)hostFA : m_physicalObject;
            if (m_physicalObject.AltGrip.PrimaryObject != targetPrimary)
            {
                m_physicalObject.AltGrip.PrimaryObject = targetPrimary;
                if (EnableDebugLogging)
                {
                    Debug.Log("[AttachableFirearmHelper] Updated AltGrip.PrimaryObject to " + targetPrimary.gameObject.name);
                }
            }
        }
    }

    /// <summary>
    /// Monitors thumbstick input to toggle the bolt catch hold state while racking is held.
    /// </summary>
    private void ProcessBoltCatchInput()
    {
        // Requires a bolt catch button, a held attachment and a holding hand; in classic mode this
        // method does nothing.
        if (!FixStreamlinedBoltCatch || m_closedBoltWeapon == null || !m_closedBoltWeapon.HasBoltCatchButton) return;
        if (m_physicalObject == null || !m_physicalObject.IsHeld || m_physicalObject.m_hand == null) return;

        FVRViveHand hand = m_physicalObject.m_hand;

        if (hand.IsInStreamlinedMode)
        {
            // Thumbstick/Touchpad Up
            if (hand.Input.TouchpadPressed && hand.Input.TouchpadAxes.y > 0.4f)
            {
                // Only ever sets the flag to true; nothing in this component sets it back to
                // false.
                m_closedBoltWeapon.IsBoltCatchButtonHeld = true;
            }
        }
    }

    /// <summary>
    /// Drops the magazine if south/click is pressed on the controller.
    /// </summary>
    private void ProcessMagReleaseInput()
    {
        if (!FixMagReleaseInput || m_closedBoltWeapon == null) return;
        if (m_physicalObject == null || !m_physicalObject.IsHeld || m_physicalObject.m_hand == null) return;

        FVRViveHand hand = m_physicalObject.m_hand;
        bool magReleaseTriggered = false;

        if (hand.IsInStreamlinedMode)
        {
            // Thumbstick Click/South press
            if (hand.Input.TouchpadDown && hand.Input.TouchpadAxes.y <= 0.2f)
            {
                // TouchpadDown with y at or below 0.2 covers a centred click (y near 0) as well as
                // a south press; a north click at y 0.8 does not count.
                magReleaseTriggered = true;
            }
        }
        else
        {
            // Classic Touchpad South
            if (hand.Input.TouchpadDown && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) < 45.0f)
            {
                // The angle test accepts the lower 90-degree wedge: axes (0.3, -0.8) are about
                // 20.6 degrees from down and release the magazine, while (0.8, -0.3) are about
                // 69.4 degrees away and do not.
                magReleaseTriggered = true;
            }
        }

        if (magReleaseTriggered)
        {
            // ReleaseMag is called only while a magazine is loaded, so a press with no magazine is
            // ignored.
            if (m_closedBoltWeapon.Magazine != null)
            {
                m_closedBoltWeapon.ReleaseMag();
                if (EnableDebugLogging)
                {
                    Debug.Log("[AttachableFirearmHelper] Magazine released via controller.");
                }
            }
        }
    }

    /// <summary>
    /// Detects rising edge of shot discharge to trigger firing events.
    /// </summary>
    private void MonitorShotDischarge(FVRFireArm hostFA)
    {
        bool justFired = false;

        if (m_closedBoltWeapon != null)
        {
            // State variable m_timeSinceFiredShot is reset to 0.0f on firing
            if (m_closedBoltWeapon.m_timeSinceFiredShot < 0.05f && m_lastTimeSinceFired >= 0.05f)
            {
                // Rising edge: with last frame's timer at 0.3 and this frame's at 0.01, a shot is
                // counted; the next frame compares against 0.01 and does not count it again.
                // Because m_lastTimeSinceFired starts at 1.0, a timer already below 0.05 on the
                // first checked frame also counts as a shot.
                justFired = true;
            }
            // Stored every frame so the comparison always uses the previous frame's value.
            m_lastTimeSinceFired = m_closedBoltWeapon.m_timeSinceFiredShot;
        }

        if (justFired && !m_hasFiredThisCycle)
        {
            m_hasFiredThisCycle = true;
            OnShotDischarged(hostFA);
        }
        else if (!justFired)
        {
            m_hasFiredThisCycle = false;
        }
    }

    /// <summary>
    /// Applies patched recoil, haptics, and AI shot notification on shot discharge.
    /// </summary>
    private void OnShotDischarged(FVRFireArm hostFA)
    {
        if (FixHaptics)
        {
            // Haptics run whether or not the attachment is mounted; the recoil branches below
            // split on hostFA.
            TriggerHaptics(hostFA);
        }

        if (FixOffHandRecoil && hostFA != null)
        {
            // Recoil fires officially from host firearm when picked up directly with off-hand
            if (m_physicalObject != null && m_physicalObject.IsHeld)
            {
                // Runs only while the attachment itself is held, passing the host's current
                // stabilization states and the attachable's recoil profile at full strength, so
                // the kick is applied through the host's Recoil. A mounted attachment that is not
                // held gets no injected recoil.
                hostFA.Recoil(
                    hostFA.IsTwoHandStabilized(),
                    hostFA.IsForegripStabilized(),
                    hostFA.IsShoulderStabilized(),
                    m_attachable.GetRecoilProfile(),
                    1.0f
                );

                if (EnableDebugLogging)
                {
                    Debug.Log("[AttachableFirearmHelper] Injected recoil to host firearm from direct grip.");
                }
            }
        }
        else if (hostFA == null && FixStandaloneDownwardRecoil && m_attachable != null)
        {
            // Replicates attachable recoil with custom directional multiplier
            FVRFireArmRecoilProfile recoilProfile = m_attachable.GetRecoilProfile();
            // Reached only when there is no host and the fix is enabled; the attachable's own
            // recoil accumulators are written directly.
            if (recoilProfile != null)
            {
                // With VerticalRotPerShot 2 and StandaloneRecoilDirection -1, each shot adds
                // between -2 and -1.8, and the running total is clamped to plus or minus
                // MaxVerticalRot.
                float verticalRot = recoilProfile.VerticalRotPerShot * Random.Range(0.9f, 1.0f) * StandaloneRecoilDirection;
                m_attachable.m_recoilX = Mathf.Clamp(m_attachable.m_recoilX + verticalRot, -recoilProfile.MaxVerticalRot, recoilProfile.MaxVerticalRot);

                // Horizontal kick is random in either direction with no direction multiplier
                // applied.
                float horizontalRot = Random.Range(-recoilProfile.HorizontalRotPerShot, recoilProfile.HorizontalRotPerShot);
                m_attachable.m_recoilY = Mathf.Clamp(m_attachable.m_recoilY + horizontalRot, -recoilProfile.MaxHorizontalRot, recoilProfile.MaxHorizontalRot);

                float linearPunch = recoilProfile.ZLinearPerShot * Random.Range(0.9f, 1.0f);
                // The linear push-back stays between the recoil holder's starting local z and that
                // z plus ZLinearMax.
                m_attachable.m_recoilLinearZ = Mathf.Clamp(m_attachable.m_recoilLinearZ + linearPunch, m_attachable.m_recoilPoseHolderLocalPosStart.z, m_attachable.m_recoilPoseHolderLocalPosStart.z + recoilProfile.ZLinearMax);
            }
        }

        // Reports the host rather than the attachable, so it is skipped entirely when standalone.
        if (FixAIPerception && hostFA != null)
        {
            // Reports shot directly to AI scene settings
            GM.CurrentSceneSettings.OnShotFired(hostFA);

            if (EnableDebugLogging)
            {
                Debug.Log("[AttachableFirearmHelper] Dispatched OnShotFired to AI scene settings.");
            }
        }
    }

    /// <summary>
    /// Injects buzz vibrations into controllers directly holding the underbarrel attachments.
    /// </summary>
    private void TriggerHaptics(FVRFireArm hostFA)
    {
        if (m_physicalObject != null)
        {
            if (m_physicalObject.m_hand != null)
            {
                // Up to four hands buzz: the attachment's holder and alt-grip hand, then the
                // host's holder and alt-grip hand, each checked for null separately.
                m_physicalObject.m_hand.Buzz(m_physicalObject.m_hand.Buzzer.Buzz_GunShot);
            }
            if (m_physicalObject.AltGrip != null && m_physicalObject.AltGrip.m_hand != null)
            {
                m_physicalObject.AltGrip.m_hand.Buzz(m_physicalObject.AltGrip.m_hand.Buzzer.Buzz_GunShot);
            }
        }

        if (hostFA != null)
        {
            if (hostFA.m_hand != null)
            {
                hostFA.m_hand.Buzz(hostFA.m_hand.Buzzer.Buzz_GunShot);
            }
            if (hostFA.AltGrip != null && hostFA.AltGrip.m_hand != null)
            {
                hostFA.AltGrip.m_hand.Buzz(hostFA.AltGrip.m_hand.Buzzer.Buzz_GunShot);
            }
        }
    }

    /// <summary>
    /// Helper to retrieve the root host firearm parent.
    /// </summary>
    private FVRFireArm GetHostFirearm()
    {
        // Returns null when the attachment is not on any mount, which every caller treats as
        // standalone.
        if (m_physicalObject == null || m_physicalObject.curMount == null)
        {
            return null;
        }

        // The host is the object that owns the mount returned by GetRootMount, not the object
        // owning the immediate mount.
        FVRFireArmAttachmentMount rootMount = m_physicalObject.curMount.GetRootMount();
        if (rootMount != null && rootMount.MyObject != null)
        {
            // If that root object is not an FVRFireArm, the cast yields null and the attachment is
            // treated as standalone.
            return rootMount.MyObject as FVRFireArm;
        }
        return null;
    }
}
