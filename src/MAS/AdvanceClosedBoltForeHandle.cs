/*
 * Moves a fore handle along the weapon's local Z axis in one of two modes: held locked at a fixed
 * point, or pumped between forward and rear points. FVRUpdate sends each frame to the locked or
 * the racking update. The racking update projects the hand onto the forward–rear segment and turns
 * it into weapon-local Z. It applies the grab offset recorded in BeginInteraction and the travel
 * sensitivity, then clamps to the track. It reports travel from 0 (forward) to 1 (rear) to the
 * bolt. m_curWeaponZ holds the shared position, and m_lastPos holds the previous discrete state so
 * that sounds fire only on changes.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Dual-mode pump and locking handle for closed bolt weapons.
/// 
/// Features:
/// 1. Dual Mode: 
///    - 'Locked': Handle stays locked forward at ForeHandlePoint_Locked.
///    - 'Racking' (Pump): Handle slides along the track between the forward and rear points.
///       Switching back to Locked is only possible while the handle is near the front.
/// 2. Locked Resistance & Rattle:
///    - In racking mode, while the hammer is cocked and the handle is forward, the handle stays in battery.
///      Pulling it back beyond BatteryLockDistance plays a single rattle sound.
/// 3. Unlock Mechanism (configurable):
///    - Pressing the touchpad/thumbstick down releases the lock.
///    - Holding the trigger releases the lock (disabled by default).
/// 4. Delta-based racking with adjustable travel sensitivity and optional return spring.
/// 5. Plays an unlock sound when breaking out of the front battery position.
/// </summary>
public class AdvanceClosedBoltForeHandle : ClosedBoltForeHandle
{
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Physical Movement")]
    [Tooltip("Speed when following physical VR hand movement.")]
    public float Speed_Held = 30f;

    /// <summary>
    /// Scales the hand's Z movement away from the grab point. At 1.25, a 0.1 m pull gives a target
    /// 0.125 m from the grab point, before clamping to the track.
    /// </summary>
    [Tooltip("Multiplies hand pull delta. Values above 1.0 allow full racking travel when arms are bent close to the chest.")]
    public float TravelSensitivity = 1.25f;

    /// <summary>
    /// Does two jobs. While the slide is cocked and locked, it is the pull that triggers the
    /// rattle. Otherwise it is a dead zone that pins the handle at the forward point.
    /// </summary>
    [Tooltip("Distance in meters required to break out of front battery lock. Prevents accidental unlocks.")]
    public float BatteryLockDistance = 0.02f;

    [Tooltip("If true, the pump automatically springs forward into battery when let go.")]
    public bool HasReturnSpring = false;

    [Tooltip("Speed at which the return spring pushes the handle forward into battery.")]
    public float ReturnSpringSpeed = 16.0f;

    [Tooltip("Speed of transition animation when switching between Locked and Racking modes.")]
    public float ModeSwitchSpeed = 10f;

    [Header("Action Bar Lock & Release Options")]
    [Tooltip("If true, the slide is mechanically locked forward in battery while the hammer is cocked.")]
    public bool LockSlideWhenCocked = true;

    [Tooltip("Allows clicking/holding the front thumbstick down to unlock the slide while the hammer is cocked.")]
    public bool EnableThumbstickRelease = true;

    [Tooltip("Allows holding the front trigger to unlock the slide while the hammer is cocked.")]
    public bool EnableTriggerRelease = false;

    [Header("Additional Audio")]
    [Tooltip("Sound played when the pump breaks out of front battery.")]
    public AudioEvent AudEvent_UnlockBattery;
    [Tooltip("Sound played when the player tries to pump while the hammer is cocked without holding action release.")]
    public AudioEvent AudEvent_SlideLockedRattle;

    /// <summary>
    /// Handle Z in the weapon's local space. Every update moves this value and then writes it to
    /// the transform through SetHandlePositionZ.
    /// </summary>
    private float m_curWeaponZ;
    /// <summary>
    /// Gap between the hand's projected Z and the handle's Z at grab time, subtracted later so the
    /// handle does not jump to the hand.
    /// </summary>
    private float m_grabOffsetZ = 0f;
    /// <summary>
    /// Handle Z at the moment of grab, the base that the scaled hand movement is added to.
    /// </summary>
    private float m_grabHandleZ = 0f;
    /// <summary>
    /// Latch so the rattle plays once per pull beyond BatteryLockDistance. It resets when the pull
    /// returns inside that distance, the lock is released, or the handle is let go.
    /// </summary>
    private bool m_hasRattledLocked = false;

    /// <summary>
    /// Discrete state from the previous racking frame, compared with the new state to fire the
    /// arrival and break-out sounds.
    /// </summary>
    private ClosedBoltForeHandle.ForeHandlePos m_lastPos = ClosedBoltForeHandle.ForeHandlePos.Forward;

    public override void Awake()
    {
        base.Awake();

        if (Weapon == null)
        {
            // Falls back to a ClosedBoltWeapon in the parents when none is assigned.
            Weapon = GetComponentInParent<ClosedBoltWeapon>();
        }

        if (Weapon != null)
        {
            if (Mode == ForeHandleMode.Locked && ForeHandlePoint_Locked != null)
            {
                m_curWeaponZ = GetWeaponPointZ(ForeHandlePoint_Locked);
                Pos = ClosedBoltForeHandle.ForeHandlePos.Locked;
                SetHandlePositionZ(m_curWeaponZ);
                // In locked mode the bolt is told the handle is not driving it. In racking mode it
                // is told the handle is held at travel 0.
                if (Weapon.Bolt != null) Weapon.Bolt.UpdateHandleHeldState(false, 0f);
            }
            else if (ForeHandlePoint_Forward != null)
            {
                m_curWeaponZ = GetWeaponPointZ(ForeHandlePoint_Forward);
                Pos = ClosedBoltForeHandle.ForeHandlePos.Forward;
                SetHandlePositionZ(m_curWeaponZ);
                if (Weapon.Bolt != null) Weapon.Bolt.UpdateHandleHeldState(true, 0f);
            }
        }

        // Seeding m_lastPos with the starting state keeps the first racking frame from playing an
        // arrival sound for a position the handle already had.
        m_lastPos = Pos;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        if (Weapon != null)
        {
            // A missing track point falls back to the handle's own position. With both missing,
            // the segment has no length and the projection returns that point.
            Vector3 forePointPos = (ForeHandlePoint_Forward != null) ? ForeHandlePoint_Forward.position : transform.position;
            Vector3 rearPointPos = (ForeHandlePoint_Rear != null) ? ForeHandlePoint_Rear.position : transform.position;

            // Find the closest point on the racking track (segment) to the player's hand
            Vector3 closestOnSegment = GetClosestPointOnSegment(forePointPos, rearPointPos, hand.Input.Pos);
            float handProjectionZ = Weapon.transform.InverseTransformPoint(closestOnSegment).z;
            float handlePosZ = GetHandlePositionZ();

            // Offset records the distance between initial grip point and handle center
            m_grabOffsetZ = handProjectionZ - handlePosZ;
            m_grabHandleZ = handlePosZ;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Clears the offset and rattle latch so the next grab starts fresh. m_grabHandleZ is left
        // as is until the next grab or mode switch.
        m_grabOffsetZ = 0f;
        m_hasRattledLocked = false;
        base.EndInteraction(hand);
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        // Mode toggling is ignored while the weapon is held by its alternate grip.
        if (Weapon != null && !Weapon.IsAltHeld)
        {
            bool togglePressed = false;

            // In streamlined mode the BY button toggles. Otherwise a touchpad click within 45° of
            // straight up, at more than 0.2 from center, toggles.
            if (hand.IsInStreamlinedMode)
            {
                if (hand.Input.BYButtonDown)
                {
                    togglePressed = true;
                }
            }
            else
            {
                if (hand.Input.TouchpadDown && Vector2.Angle(Vector2.up, hand.Input.TouchpadAxes) < 45f && hand.Input.TouchpadAxes.magnitude > 0.2f)
                {
                    togglePressed = true;
                }
            }

            if (togglePressed && CanSwap)
            {
                ToggleHandleMode();
            }
        }
    }

    public void ToggleHandleMode()
    {
        if (Weapon == null) return;

        float zForward = GetWeaponPointZ(ForeHandlePoint_Forward);
        float zRear = GetWeaponPointZ(ForeHandlePoint_Rear);
        float currentZ = GetHandlePositionZ();
        // 0 at the forward point and 1 at the rear. This ratio decides whether a switch back to
        // locked is allowed.
        float normalizedZ = Mathf.InverseLerp(zForward, zRear, currentZ);

        if (Mode == ForeHandleMode.Locked)
        {
            // Switch to RACKING mode (Pump behavior)
            Mode = ForeHandleMode.Racking;
            Pos = ClosedBoltForeHandle.ForeHandlePos.Forward;

            // Place the slide at the Forward position, leaving the bolt in the chambered position
            m_curWeaponZ = zForward;
            // Rebasing the grab Z on the forward point makes the racking target start from battery
            // rather than from where the handle was first grabbed.
            m_grabHandleZ = zForward;
            SetHandlePositionZ(zForward);

            if (Weapon.Bolt != null)
            {
                Weapon.Bolt.UpdateHandleHeldState(true, 0f);
            }

            if (AudEvent_ModeSwitch != null)
            {
                Weapon.PlayAudioAsHandling(AudEvent_ModeSwitch, transform.position);
            }

            if (EnableDebugLogging) Debug.Log("[AdvanceClosedBoltForeHandle] Switched to RACKING (Pump) Mode.");
        }
        else if (Mode == ForeHandleMode.Racking && normalizedZ < 0.2f)
        {
            // Switch to LOCKED mode (Semi auto behavior)
            Mode = ForeHandleMode.Locked;
            Pos = ClosedBoltForeHandle.ForeHandlePos.Locked;

            // Snap to Locked forward point immediately
            float zLocked = GetWeaponPointZ(ForeHandlePoint_Locked);
            m_curWeaponZ = zLocked;
            SetHandlePositionZ(zLocked);

            if (Weapon.Bolt != null)
            {
                Weapon.Bolt.UpdateHandleHeldState(false, 0f);
            }

            if (AudEvent_ModeSwitch != null)
            {
                Weapon.PlayAudioAsHandling(AudEvent_ModeSwitch, transform.position);
            }

            if (EnableDebugLogging) Debug.Log("[AdvanceClosedBoltForeHandle] Switched to LOCKED (Semi-Auto) Mode.");
        }

        // Tactile feedback buzz
        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    public override void FVRUpdate()
    {
        if (Weapon == null) return;

        if (Mode == ForeHandleMode.Locked)
        {
            UpdateLockedMode();
        }
        else
        {
            UpdateRackingMode();
        }
    }

    private void UpdateLockedMode()
    {
        Pos = ClosedBoltForeHandle.ForeHandlePos.Locked;

        if (ForeHandlePoint_Locked != null)
        {
            float zLocked = GetWeaponPointZ(ForeHandlePoint_Locked);
            // Eases toward the locked point at ModeSwitchSpeed meters per second. At 10 and a
            // 0.011 s frame, that is about 0.11 m per frame.
            m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, zLocked, ModeSwitchSpeed * Time.deltaTime);
            SetHandlePositionZ(m_curWeaponZ);
        }

        if (Weapon.Bolt != null)
        {
            // Reasserted every frame so the bolt never treats the handle as driving it while
            // locked.
            Weapon.Bolt.UpdateHandleHeldState(false, 0f);
        }
    }

    private void UpdateRackingMode()
    {
        float zForward = GetWeaponPointZ(ForeHandlePoint_Forward);
        float zRear = GetWeaponPointZ(ForeHandlePoint_Rear);

        // Min and max are taken because the forward point may sit at a higher or a lower Z than
        // the rear point.
        float minZ = Mathf.Min(zForward, zRear);
        float maxZ = Mathf.Max(zForward, zRear);

        // -------------------------
        // Hammer Lock & Holding-at-Forward Checks
        // -------------------------
        bool isSlideLocked = LockSlideWhenCocked && Weapon.IsHammerCocked && (Pos == ClosedBoltForeHandle.ForeHandlePos.Forward);
        bool releaseHeld = false;

        if (IsHeld && m_hand != null)
        {
            if (isSlideLocked)
            {
                if (EnableThumbstickRelease)
                {
                    // In streamlined mode any touchpad press releases. Otherwise only a press
                    // within 45° of straight down releases. The trigger is checked only if the
                    // thumbstick did not already release.
                    if (m_hand.IsInStreamlinedMode)
                    {
                        if (m_hand.Input.TouchpadPressed)
                        {
                            releaseHeld = true;
                        }
                    }
                    else
                    {
                        if (m_hand.Input.TouchpadPressed && Vector2.Angle(Vector2.down, m_hand.Input.TouchpadAxes) < 45f)
                        {
                            releaseHeld = true;
                        }
                    }
                }

                if (!releaseHeld && EnableTriggerRelease)
                {
                    if (m_hand.Input.TriggerPressed)
                    {
                        releaseHeld = true;
                    }
                }
            }
        }

        // Calculate physical input drag along the segment
        if (IsHeld && m_hand != null)
        {
            Vector3 forePointPos = (ForeHandlePoint_Forward != null) ? ForeHandlePoint_Forward.position : transform.position;
            Vector3 rearPointPos = (ForeHandlePoint_Rear != null) ? ForeHandlePoint_Rear.position : transform.position;

            Vector3 closestOnSegment = GetClosestPointOnSegment(forePointPos, rearPointPos, m_hand.Input.Pos);
            float handProjectionZ = Weapon.transform.InverseTransformPoint(closestOnSegment).z;

            // Calculate delta relative to where the player initially grabbed it
            float deltaZ = (handProjectionZ - m_grabHandleZ - m_grabOffsetZ) * TravelSensitivity;
            float targetZ = m_grabHandleZ + deltaZ;

            if (isSlideLocked && !releaseHeld)
            {
                // Hammer is cocked and locked - dragging backwards does not move the handle
                float pullDelta = Mathf.Abs(targetZ - zForward);
                if (pullDelta > BatteryLockDistance)
                {
                    // Player is physically pulling backwards against the battery lock
                    if (!m_hasRattledLocked)
                    {
                        m_hasRattledLocked = true;
                        if (AudEvent_SlideLockedRattle != null)
                        {
                            Weapon.PlayAudioAsHandling(AudEvent_SlideLockedRattle, transform.position);
                        }
                        else
                        {
                            // Without a dedicated rattle clip, the weapon's HandleUp sound is used
                            // instead.
                            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp, 1f);
                        }
                        m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
                    }
                }
                else
                {
                    m_hasRattledLocked = false;
                }

                // Enforce locked forward position at ALL times while cocked
                m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, zForward, Speed_Held * Time.deltaTime);
            }
            else
            {
                m_hasRattledLocked = false;

                // Stay in battery until pulled past the lock distance, otherwise follow the hand
                if (Pos == ClosedBoltForeHandle.ForeHandlePos.Forward && Mathf.Abs(targetZ - zForward) < BatteryLockDistance)
                {
                    m_curWeaponZ = zForward;
                }
                else
                {
                    // Movement per frame is capped at Speed_Held × deltaTime. At 30 and 0.011 s,
                    // that is 0.33 m, so the handle usually reaches the target in one frame.
                    m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, targetZ, Speed_Held * Time.deltaTime);
                }
            }
        }
        else
        {
            m_hasRattledLocked = false;
            // Not held
            if (HasReturnSpring)
            {
                // Without a return spring, a released handle stays wherever it was let go.
                m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, zForward, ReturnSpringSpeed * Time.deltaTime);
            }
        }

        // Clamp within the track limits (so it never slides past Rear or past Forward)
        m_curWeaponZ = Mathf.Clamp(m_curWeaponZ, minZ, maxZ);
        SetHandlePositionZ(m_curWeaponZ);

        // Calculate linear position from 0.0 (Forward) to 1.0 (Rear)
        float normalizedZ = Mathf.InverseLerp(zForward, zRear, m_curWeaponZ);

        // Update bolt drive state in real-time
        if (Weapon.Bolt != null)
        {
            // Sent every frame, so the bolt follows the handle's travel continuously rather than
            // only at the ends.
            Weapon.Bolt.UpdateHandleHeldState(true, normalizedZ);
        }

        // -------------------------
        // Dynamic state discretization (custom travel logic)
        // -------------------------
        ClosedBoltForeHandle.ForeHandlePos curDynamicState;
        // A 5% band at each end counts as arrived. On a 0.1 m track, forward means within 0.005 m
        // and rear means beyond 0.095 m.
        if (normalizedZ < 0.05f)
        {
            curDynamicState = ClosedBoltForeHandle.ForeHandlePos.Forward;
        }
        else if (normalizedZ > 0.95f)
        {
            curDynamicState = ClosedBoltForeHandle.ForeHandlePos.Rear;
        }
        else
        {
            curDynamicState = ClosedBoltForeHandle.ForeHandlePos.Mid;
        }

        // Play audio signatures based on the actual calculated dynamic state
        if (curDynamicState == ClosedBoltForeHandle.ForeHandlePos.Rear && m_lastPos != ClosedBoltForeHandle.ForeHandlePos.Rear)
        {
            // Arrived at physical rear
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleBack, 1f);
            if (IsHeld && m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            if (EnableDebugLogging) Debug.Log("[AdvanceClosedBoltForeHandle] Arrived at Rear.");
        }
        else if (curDynamicState == ClosedBoltForeHandle.ForeHandlePos.Forward && m_lastPos != ClosedBoltForeHandle.ForeHandlePos.Forward)
        {
            // Arrived at physical front
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward, 1f);
            if (IsHeld && m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            if (EnableDebugLogging) Debug.Log("[AdvanceClosedBoltForeHandle] Arrived at Front Battery.");
        }
        else if (m_lastPos == ClosedBoltForeHandle.ForeHandlePos.Forward && curDynamicState == ClosedBoltForeHandle.ForeHandlePos.Mid)
        {
            // Broke out of front battery
            if (AudEvent_UnlockBattery != null)
            {
                Weapon.PlayAudioAsHandling(AudEvent_UnlockBattery, transform.position);
            }
            if (IsHeld && m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
            if (EnableDebugLogging) Debug.Log("[AdvanceClosedBoltForeHandle] Unlocked from Front Battery.");
        }

        // Pos written here feeds the next frame's cocked-lock and dead-zone checks.
        Pos = curDynamicState;
        m_lastPos = curDynamicState;
    }

    // ==========================================
    // Coordinate & Math Helpers
    // ==========================================

    private float GetWeaponPointZ(Transform pt)
    {
        // A null point or weapon yields Z 0 rather than an error.
        if (pt == null || Weapon == null) return 0f;
        return Weapon.transform.InverseTransformPoint(pt.position).z;
    }

    private float GetHandlePositionZ()
    {
        // With no weapon, Z is read and written in the handle's own parent space instead of weapon
        // space.
        if (Weapon == null) return transform.localPosition.z;
        return Weapon.transform.InverseTransformPoint(transform.position).z;
    }

    private void SetHandlePositionZ(float weaponZ)
    {
        if (Weapon == null)
        {
            Vector3 lp = transform.localPosition;
            lp.z = weaponZ;
            transform.localPosition = lp;
        }
        else
        {
            // Only the weapon-space Z is replaced, and X and Y keep their current values. The
            // result goes back through world space into the parent's local space.
            Vector3 localInWeapon = Weapon.transform.InverseTransformPoint(transform.position);
            localInWeapon.z = weaponZ;
            Vector3 newWorld = Weapon.transform.TransformPoint(localInWeapon);

            if (transform.parent != null)
            {
                transform.localPosition = transform.parent.InverseTransformPoint(newWorld);
            }
            else
            {
                transform.position = newWorld;
            }
        }
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to 0–1. For a = (0,0,0), b = (0,0,0.1)
    /// and point (0.05,0.02,0.2), t = 0.02 / 0.01 = 2, which is clamped to 1, giving b.
    /// </summary>
    private Vector3 GetClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 point)
    {
        Vector3 ab = b - a;
        float sqrLen = ab.sqrMagnitude;
        // Segments under about 1 mm long count as a single point, which also avoids dividing by
        // zero.
        if (sqrLen < 0.000001f)
        {
            return a;
        }
        float t = Vector3.Dot(point - a, ab) / sqrLen;
        t = Mathf.Clamp01(t);
        return a + ab * t;
    }
}
