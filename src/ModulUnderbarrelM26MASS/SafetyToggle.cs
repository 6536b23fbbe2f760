/*
 * Adds a second, clickable selector that switches a closed-bolt weapon between a forced global
 * safe and the mode held in one slot of its fire-selector list. Modes holds this toggle's own
 * positions: index 0 is safe and every other index is applied to the slot at ModeIndexToSub. Awake
 * syncs CurModeIndex and Modes[1] with that slot. Each interaction advances CurModeIndex: landing
 * on 0 backs up both of the weapon's selector lists and turns every entry to Safe; leaving safe
 * writes the backups back. The _isGloballySafe flag decides whether the backups or Modes are used.
 */
using FistVR;
using UnityEngine;

public class SafetyToggle : FVRInteractiveObject
{
    /// <summary>
    /// Every method returns early or is skipped while this is null, so the toggle is inert without
    /// a weapon.
    /// </summary>
    public ClosedBoltWeapon Weapon;
    public Transform SelctorSwitch;
    public FVRPhysicalObject.Axis Axis;
    public FVRPhysicalObject.InterpStyle InterpStyle;

    /// <summary>
    /// Index 0 is always treated as the global safe; indices 1 and up are written into the weapon
    /// slot at ModeIndexToSub.
    /// </summary>
    public ClosedBoltWeapon.FireSelectorMode[] Modes;

    /// <summary>
    /// Starts at 0 and only Awake or CycleMode change it; it wraps from the last index of Modes
    /// back to 0.
    /// </summary>
    private int CurModeIndex = 0;

    /// <summary>
    /// Awake and CycleMode check it against the weapon's list length and do nothing when it is out
    /// of range.
    /// </summary>
    [Tooltip("Index in Weapon.FireSelector_Modes that this secondary toggle will override (e.g. 1)")]
    public int ModeIndexToSub = 1;

    /// <summary>
    /// Snapshots taken when safe is engaged, one per selector list; the second stays null when the
    /// weapon has no second list.
    /// </summary>
    private ClosedBoltWeapon.FireSelectorMode[] _backupModes;
    private ClosedBoltWeapon.FireSelectorMode[] _backupModes2;
    /// <summary>
    /// True only between EnableGlobalSafe and the next DisableGlobalSafeAndRestore; starting in a
    /// Safe slot in Awake leaves it false.
    /// </summary>
    private bool _isGloballySafe = false;

    [Tooltip("Enable to show debug logs in console.")]
    public bool DebugLogging = false;

    public override void Awake()
    {
        base.Awake();
        // Fewer than two Inspector entries are replaced by a default pair, Safe then Single with
        // one shot, both at selector position 0.
        if (Modes == null || Modes.Length < 2)
        {
            Modes = new ClosedBoltWeapon.FireSelectorMode[2];

            // Mode 0: Safe (Global lock)
            Modes[0] = new ClosedBoltWeapon.FireSelectorMode()
            {
                SelectorPosition = 0f,
                ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe,
                BurstAmount = 0,
                ARStyleBurst = false,
                EngagementDelay = 0f
            };

            // Mode 1: Single shot
            Modes[1] = new ClosedBoltWeapon.FireSelectorMode()
            {
                SelectorPosition = 0f,
                ModeType = ClosedBoltWeapon.FireSelectorModeType.Single,
                BurstAmount = 1,
                ARStyleBurst = false,
                EngagementDelay = 0f
            };
        }

        // Initialize selector state, position, and mode based on weapon's current setup
        if (Weapon != null && Weapon.FireSelector_Modes != null && ModeIndexToSub >= 0 && ModeIndexToSub < Weapon.FireSelector_Modes.Length)
        {
            // Example: slot 1 holds Auto, so CurModeIndex becomes 1 and Modes[1] takes Auto's
            // values; had the slot been Safe, CurModeIndex would be 0 with no backup taken, so the
            // first click applies Modes[1], Single by default, to that slot.
            ClosedBoltWeapon.FireSelectorMode currentMode = Weapon.FireSelector_Modes[ModeIndexToSub];
            if (currentMode.ModeType == ClosedBoltWeapon.FireSelectorModeType.Safe)
            {
                CurModeIndex = 0;
            }
            else
            {
                CurModeIndex = 1;
                // A new entry is built from the slot's fields rather than storing the slot itself,
                // so Modes[1] does not change when the weapon's entry is edited later.
                Modes[1] = new ClosedBoltWeapon.FireSelectorMode
                {
                    SelectorPosition = currentMode.SelectorPosition,
                    ModeType = currentMode.ModeType,
                    BurstAmount = currentMode.BurstAmount,
                    ARStyleBurst = currentMode.ARStyleBurst,
                    EngagementDelay = currentMode.EngagementDelay
                };
            }

            if (SelctorSwitch != null)
            {
                // Moves the selector model to match the starting index.
                Weapon.SetAnimatedComponent(SelctorSwitch, Modes[CurModeIndex].SelectorPosition, InterpStyle, Axis);
            }
        }
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        CycleMode();
    }

    /// <summary>
    /// Any missing precondition ends the call before the index moves or a sound plays.
    /// </summary>
    private void CycleMode()
    {
        if (Weapon == null) return;
        if (Weapon.FireSelector_Modes == null) return;
        if (ModeIndexToSub < 0 || ModeIndexToSub >= Weapon.FireSelector_Modes.Length) return;
        if (Modes == null || Modes.Length < 2) return;

        // With two modes the index alternates 0, 1, 0; with three it runs 1, 2, 0, where 2 goes
        // through ApplyModeToWeapon because safe is not active there.
        CurModeIndex++;
        if (CurModeIndex >= Modes.Length)
        {
            CurModeIndex = 0;
        }

        if (CurModeIndex == 0)
        {
            EnableGlobalSafe();
        }
        else
        {
            DisableGlobalSafeAndRestore();
        }

        // The selector sound plays on every successful cycle, safe or not.
        Weapon.PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
    }

    /// <summary>
    /// Reached only when CurModeIndex wraps to 0; it replaces any earlier backups with the current
    /// state.
    /// </summary>
    private void EnableGlobalSafe()
    {
        var originalModes = Weapon.FireSelector_Modes;
        // Backup entries are newly built objects, so the Safe writes below leave them untouched.
        _backupModes = new ClosedBoltWeapon.FireSelectorMode[originalModes.Length];
        for (int i = 0; i < originalModes.Length; i++)
        {
            _backupModes[i] = new ClosedBoltWeapon.FireSelectorMode
            {
                SelectorPosition = originalModes[i].SelectorPosition,
                ModeType = originalModes[i].ModeType,
                BurstAmount = originalModes[i].BurstAmount,
                ARStyleBurst = originalModes[i].ARStyleBurst,
                EngagementDelay = originalModes[i].EngagementDelay
            };
        }

        if (Weapon.FireSelector_Modes2 != null)
        {
            var originalModes2 = Weapon.FireSelector_Modes2;
            _backupModes2 = new ClosedBoltWeapon.FireSelectorMode[originalModes2.Length];
            for (int i = 0; i < originalModes2.Length; i++)
            {
                _backupModes2[i] = new ClosedBoltWeapon.FireSelectorMode
                {
                    SelectorPosition = originalModes2[i].SelectorPosition,
                    ModeType = originalModes2[i].ModeType,
                    BurstAmount = originalModes2[i].BurstAmount,
                    ARStyleBurst = originalModes2[i].ARStyleBurst,
                    EngagementDelay = originalModes2[i].EngagementDelay
                };
            }
        }
        else
        {
            _backupModes2 = null;
        }

        // Apply Safe globally to all modes in the arrays
        for (int i = 0; i < Weapon.FireSelector_Modes.Length; i++)
        {
            // Only ModeType and BurstAmount change; position, AR-style burst and delay stay, and
            // the restore puts back all five fields.
            Weapon.FireSelector_Modes[i].ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe;
            Weapon.FireSelector_Modes[i].BurstAmount = 0;
        }

        if (Weapon.FireSelector_Modes2 != null)
        {
            for (int i = 0; i < Weapon.FireSelector_Modes2.Length; i++)
            {
                Weapon.FireSelector_Modes2[i].ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe;
                Weapon.FireSelector_Modes2[i].BurstAmount = 0;
            }
        }

        if (SelctorSwitch != null)
        {
            Weapon.SetAnimatedComponent(SelctorSwitch, Modes[0].SelectorPosition, InterpStyle, Axis);
        }

        // Called after each change to the selector lists in this class.
        Weapon.ResetCamBurst();

        _isGloballySafe = true;

        if (DebugLogging) Debug.Log("SafetyToggle: Global safe enabled.");
    }

    /// <summary>
    /// When safe is not active there are no backups to apply, so the current Modes entry is written
    /// into the slot instead.
    /// </summary>
    private void DisableGlobalSafeAndRestore()
    {
        if (!_isGloballySafe)
        {
            ApplyModeToWeapon(CurModeIndex);
        }
        else
        {
            // Restore original arrays of the weapon
            if (_backupModes != null)
            {
                // Only the shared length is restored; a backup of 3 entries against a list now
                // holding 2 restores 2.
                int count1 = System.Math.Min(_backupModes.Length, Weapon.FireSelector_Modes.Length);
                for (int i = 0; i < count1; i++)
                {
                    Weapon.FireSelector_Modes[i].ModeType = _backupModes[i].ModeType;
                    Weapon.FireSelector_Modes[i].BurstAmount = _backupModes[i].BurstAmount;
                    Weapon.FireSelector_Modes[i].ARStyleBurst = _backupModes[i].ARStyleBurst;
                    Weapon.FireSelector_Modes[i].EngagementDelay = _backupModes[i].EngagementDelay;
                    Weapon.FireSelector_Modes[i].SelectorPosition = _backupModes[i].SelectorPosition;
                }
            }

            if (_backupModes2 != null && Weapon.FireSelector_Modes2 != null)
            {
                int count2 = System.Math.Min(_backupModes2.Length, Weapon.FireSelector_Modes2.Length);
                for (int i = 0; i < count2; i++)
                {
                    Weapon.FireSelector_Modes2[i].ModeType = _backupModes2[i].ModeType;
                    Weapon.FireSelector_Modes2[i].BurstAmount = _backupModes2[i].BurstAmount;
                    Weapon.FireSelector_Modes2[i].ARStyleBurst = _backupModes2[i].ARStyleBurst;
                    Weapon.FireSelector_Modes2[i].EngagementDelay = _backupModes2[i].EngagementDelay;
                    Weapon.FireSelector_Modes2[i].SelectorPosition = _backupModes2[i].SelectorPosition;
                }
            }

            // Also update Modes[1] so it reflects the restored mode
            if (_backupModes != null && ModeIndexToSub >= 0 && ModeIndexToSub < _backupModes.Length)
            {
                // Copies the restored slot into Modes[1], so the switch animates to the original
                // position and a later ApplyModeToWeapon(1) reapplies the original mode.
                Modes[1].SelectorPosition = _backupModes[ModeIndexToSub].SelectorPosition;
                Modes[1].ModeType = _backupModes[ModeIndexToSub].ModeType;
                Modes[1].BurstAmount = _backupModes[ModeIndexToSub].BurstAmount;
                Modes[1].ARStyleBurst = _backupModes[ModeIndexToSub].ARStyleBurst;
                Modes[1].EngagementDelay = _backupModes[ModeIndexToSub].EngagementDelay;
            }

            if (SelctorSwitch != null)
            {
                Weapon.SetAnimatedComponent(SelctorSwitch, Modes[1].SelectorPosition, InterpStyle, Axis);
            }

            Weapon.ResetCamBurst();

            _isGloballySafe = false;

            if (DebugLogging) Debug.Log("SafetyToggle: Global safe disabled, original modes restored.");
        }
    }

    /// <summary>
    /// Needs a valid ModeIndexToSub and modeIndex; only CycleMode calls it, after checking both.
    /// </summary>
    private void ApplyModeToWeapon(int modeIndex)
    {
        var m = Modes[modeIndex];

        if (SelctorSwitch != null)
        {
            Weapon.SetAnimatedComponent(SelctorSwitch, m.SelectorPosition, InterpStyle, Axis);
        }

        // All five fields of the chosen Modes entry are assigned to the entry read from the
        // weapon's first list at the substituted slot.
        var targetMode = Weapon.FireSelector_Modes[ModeIndexToSub];
        targetMode.ModeType = m.ModeType;
        targetMode.BurstAmount = m.BurstAmount;
        targetMode.ARStyleBurst = m.ARStyleBurst;
        targetMode.EngagementDelay = m.EngagementDelay;
        targetMode.SelectorPosition = m.SelectorPosition;

        // The second list is touched only when it exists and is long enough; its entry gets the
        // same values as the first.
        if (Weapon.FireSelector_Modes2 != null && ModeIndexToSub >= 0 && ModeIndexToSub < Weapon.FireSelector_Modes2.Length)
        {
            var targetMode2 = Weapon.FireSelector_Modes2[ModeIndexToSub];
            targetMode2.ModeType = targetMode.ModeType;
            targetMode2.BurstAmount = targetMode.BurstAmount;
            targetMode2.ARStyleBurst = targetMode.ARStyleBurst;
            targetMode2.EngagementDelay = targetMode.EngagementDelay;
            targetMode2.SelectorPosition = targetMode.SelectorPosition;
        }

        // Runs after both lists have been updated.
        Weapon.ResetCamBurst();
    }
}
