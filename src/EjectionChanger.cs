/*
 * Swaps a closed-bolt weapon's ejection speed and spin for the configured values while that weapon
 * is assigned through FireArm. It puts the saved originals back when FireArm is reassigned. A new
 * assignment first reverts any weapon already held, then applies the new values only if the new
 * value is a ClosedBoltWeapon. Any other firearm, or null, just clears the reference.
 */
using FistVR;
using ModularWorkshop;
using UnityEngine;

public class EjectionChanger : MonoBehaviour, IPartFireArmRequirement
{
    [Header("Ejection Config")]
    public Vector3 NewEjectionSpeed;
    public Vector3 NewEjectionSpin;

    private Vector3 _origEjectionSpeed;
    private Vector3 _origEjectionSpin;
    private ClosedBoltWeapon _ejectionFirearm;

    public FVRFireArm FireArm
    {
        get { return _ejectionFirearm; }
        set
        {
            // If firearm already exists, revert old one first
            if (_ejectionFirearm != null)
            {
                RemoveEjection();
            }

            // Set new firearm
            ClosedBoltWeapon cbw = value as ClosedBoltWeapon;
            if (cbw != null)
            {
                ApplyEjection(cbw);
            }
            else
            {
                _ejectionFirearm = null;
            }
        }
    }

    private void ApplyEjection(ClosedBoltWeapon firearm)
    {
        _ejectionFirearm = firearm;
        if (_ejectionFirearm == null) return;

        // The originals are captured before they are overwritten so RemoveEjection can restore
        // them. Only one weapon's originals are held at a time.
        _origEjectionSpeed = _ejectionFirearm.EjectionSpeed;
        _origEjectionSpin = _ejectionFirearm.EjectionSpin;

        _ejectionFirearm.EjectionSpeed = NewEjectionSpeed;
        _ejectionFirearm.EjectionSpin = NewEjectionSpin;

        Debug.Log("EjectionChanger: Applying new ejection values.");
    }

    private void RemoveEjection()
    {
        Debug.Log("EjectionChanger: Reverting ejection values.");
        if (_ejectionFirearm == null) return;

        _ejectionFirearm.EjectionSpeed = _origEjectionSpeed;
        _ejectionFirearm.EjectionSpin = _origEjectionSpin;

        _ejectionFirearm = null;
    }
}
