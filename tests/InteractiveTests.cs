/*
 * Exercises four interactive firearm pieces: a fire-selector safety toggle, an advancing fore
 * handle on a closed-bolt weapon, a bolt-action dust cover and a forward assist. Each test builds
 * its rig out of GameObjects, drives it through SimpleInteraction, Poke or simulated hand input,
 * and steps frames between assertions. Toggle and ForeHandle set every field while the component
 * is inactive and only then activate it, so its Unity start-up already sees a complete setup.
 * HandAt and Press change the hand's input and then step. The two AudioEvent fields let the
 * fore-handle tests compare the weapon's played handling audio against the exact objects handed to
 * the handle.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

public class InteractiveTests : EngineTest
{
    /// <summary>
    /// Every mode gets the same 0.1 engagement delay. SelectorPosition is the switch angle the
    /// toggle reads: the second mode at 15 is why the switch starts at 15° in the first test.
    /// </summary>
    private static ClosedBoltWeapon.FireSelectorMode Mode(ClosedBoltWeapon.FireSelectorModeType type, float position, int burst)
    {
        return new ClosedBoltWeapon.FireSelectorMode { ModeType = type, SelectorPosition = position, BurstAmount = burst, EngagementDelay = 0.1f };
    }

    /// <summary>
    /// The weapon holds three modes in FireSelector_Modes (Safe at 0°, `second` at 15° with burst
    /// 3, FullAuto at 30°) and two in FireSelector_Modes2, so both arrays and their unequal lengths
    /// are covered. The switch rotates about X, which is why the tests read localEulerAngles.x.
    /// </summary>
    private static SafetyToggle Toggle(ClosedBoltWeapon.FireSelectorModeType second)
    {
        ClosedBoltWeapon weapon = new GameObject("Rifle").AddComponent<ClosedBoltWeapon>();
        weapon.FireSelector_Modes = new[] { Mode(ClosedBoltWeapon.FireSelectorModeType.Safe, 0f, 0), Mode(second, 15f, 3), Mode(ClosedBoltWeapon.FireSelectorModeType.FullAuto, 30f, 0) };
        weapon.FireSelector_Modes2 = new[] { Mode(ClosedBoltWeapon.FireSelectorModeType.Safe, 0f, 0), Mode(second, 15f, 3) };
        SafetyToggle toggle = Inactive<SafetyToggle>("SafetyToggle");
        toggle.Weapon = weapon;
        toggle.SelctorSwitch = Child(toggle, "Switch");
        toggle.InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
        toggle.Axis = FVRPhysicalObject.Axis.X;
        toggle.gameObject.SetActive(true);
        return toggle;
    }

    /// <summary>
    /// Flattens each mode into (type, burst, position) so that two arrays compare by value. A
    /// snapshot taken before toggling stays valid even after the weapon's mode objects are
    /// overwritten.
    /// </summary>
    private static object[] State(ClosedBoltWeapon.FireSelectorMode[] modes)
    {
        return modes.SelectMany(m => new object[] { m.ModeType, m.BurstAmount, m.SelectorPosition }).ToArray();
    }

    [Fact]
    public void SafetyToggle_puts_every_mode_on_safe_and_gives_the_originals_back()
    {
        SafetyToggle toggle = Toggle(ClosedBoltWeapon.FireSelectorModeType.Burst);
        ClosedBoltWeapon weapon = toggle.Weapon;
        // Snapshots are taken before any interaction so the restore at the end can be checked
        // against the factory values.
        object[] modes = State(weapon.FireSelector_Modes), modes2 = State(weapon.FireSelector_Modes2);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Burst, toggle.Modes[1].ModeType);
        // The toggle keeps its own mode object rather than the weapon's, which is what lets the
        // later edit of toggle.Modes[1] be tested in isolation.
        Assert.NotSame(weapon.FireSelector_Modes[1], toggle.Modes[1]);
        Assert.Equal(15f, toggle.SelctorSwitch.localEulerAngles.x, 3);

        // First interaction: every entry in both arrays becomes Safe with burst 0, the switch
        // turns to 0°, and the weapon records one cam burst reset and one FireSelector audio
        // event.
        toggle.SimpleInteraction(Hand());
        Assert.All(weapon.FireSelector_Modes.Concat(weapon.FireSelector_Modes2), m => Assert.Equal(new object[] { ClosedBoltWeapon.FireSelectorModeType.Safe, 0 }, new object[] { m.ModeType, m.BurstAmount }));
        Assert.Equal(0f, toggle.SelctorSwitch.localEulerAngles.x, 3);
        Assert.Equal(1, weapon.CamBurstResets);
        Assert.Equal(new[] { FirearmAudioEventType.FireSelector }, weapon.PlayedAudioEvents);

        // Editing the toggle's copy does not reach the restore. The weapon gets back the Burst
        // values snapshotted earlier, and the toggle's copy reads Burst again afterwards.
        toggle.Modes[1].ModeType = ClosedBoltWeapon.FireSelectorModeType.Single;
        toggle.SimpleInteraction(Hand());
        Assert.Equal(modes, State(weapon.FireSelector_Modes));
        Assert.Equal(modes2, State(weapon.FireSelector_Modes2));
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Burst, toggle.Modes[1].ModeType);
        Assert.Equal(15f, toggle.SelctorSwitch.localEulerAngles.x, 3);
        Assert.Equal(2, weapon.CamBurstResets);
        Assert.Equal(2, weapon.PlayedAudioEvents.Count);
    }

    [Fact]
    public void SafetyToggle_starting_on_safe_puts_its_own_mode_into_the_weapon()
    {
        SafetyToggle toggle = Toggle(ClosedBoltWeapon.FireSelectorModeType.Safe);
        // The rig is Safe, Safe, FullAuto, yet the toggle reports Single for its second mode, so a
        // Safe second mode is stored as Single.
        Assert.Equal(new[] { ClosedBoltWeapon.FireSelectorModeType.Safe, ClosedBoltWeapon.FireSelectorModeType.Single }, toggle.Modes.Select(m => m.ModeType));

        toggle.SimpleInteraction(Hand());

        // The restored entry is Single with burst 1 at position 0, not the 15 and 3 that the
        // weapon held. The FullAuto entry at index 2 is left untouched.
        Assert.Equal(new object[] { ClosedBoltWeapon.FireSelectorModeType.Single, 1, 0f }, State(new[] { toggle.Weapon.FireSelector_Modes[1] }));
        Assert.Equal(new object[] { ClosedBoltWeapon.FireSelectorModeType.Single, 1, 0f }, State(new[] { toggle.Weapon.FireSelector_Modes2[1] }));
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.FullAuto, toggle.Weapon.FireSelector_Modes[2].ModeType);
    }

    /// <summary>
    /// These are kept per test instance so assertions can check reference equality against
    /// PlayedHandlingAudio.
    /// </summary>
    private readonly AudioEvent modeSwitch = new AudioEvent(), unlock = new AudioEvent();

    /// <summary>
    /// Sets up three handle stops along local z: Locked at 0.32, Forward at 0.3 and Rear at 0.2.
    /// The handle is parented to the weapon without keeping its world position, so its
    /// localPosition.z compares directly with these stop values.
    /// </summary>
    private AdvanceClosedBoltForeHandle ForeHandle()
    {
        ClosedBoltWeapon weapon = new GameObject("Shotgun").AddComponent<ClosedBoltWeapon>();
        weapon.Bolt = Child(weapon, "Bolt").gameObject.AddComponent<ClosedBolt>();
        AdvanceClosedBoltForeHandle handle = Inactive<AdvanceClosedBoltForeHandle>("ForeHandle");
        handle.transform.SetParent(weapon.transform, false);
        handle.ForeHandlePoint_Locked = Child(weapon, "Locked", new Vector3(0f, 0f, 0.32f));
        handle.ForeHandlePoint_Forward = Child(weapon, "Forward", new Vector3(0f, 0f, 0.3f));
        handle.ForeHandlePoint_Rear = Child(weapon, "Rear", new Vector3(0f, 0f, 0.2f));
        handle.AudEvent_ModeSwitch = modeSwitch;
        handle.AudEvent_UnlockBattery = unlock;
        handle.gameObject.SetActive(true);
        return handle;
    }

    /// <summary>
    /// Only z varies. The 0.05 y offset is kept fixed, and the hand is held there for `frames`
    /// frames.
    /// </summary>
    private static void HandAt(FVRViveHand hand, float z, int frames = 1)
    {
        hand.Input.Pos = new Vector3(0f, 0.05f, z);
        Step(frames);
    }

    /// <summary>
    /// The button reads down for exactly one frame. It is cleared afterwards so the next Step does
    /// not count as a second press.
    /// </summary>
    private static void Press(FVRViveHand hand)
    {
        hand.Input.BYButtonDown = true;
        Step();
        hand.Input.BYButtonDown = false;
    }

    [Fact]
    public void AdvanceClosedBoltForeHandle_switches_between_locked_and_pump_and_racks_the_bolt()
    {
        // The handle starts at the Locked stop (0.32), with the bolt not held.
        AdvanceClosedBoltForeHandle handle = ForeHandle();
        ClosedBoltWeapon weapon = handle.Weapon;
        Assert.Equal(0.32f, handle.transform.localPosition.z, 4);
        Assert.False(weapon.Bolt.IsHandleHeld);
        FVRViveHand hand = Hand();
        hand.IsInStreamlinedMode = true;
        hand.Input.Pos = new Vector3(0f, 0f, 0.31f);
        handle.BeginInteraction(hand);

        // A BY press in streamlined mode switches to Racking. The handle moves to Forward (0.3),
        // plays modeSwitch once and buzzes the hand once.
        Press(hand);
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Racking, handle.Mode);
        Assert.Equal(0.3f, handle.transform.localPosition.z, 4);
        Assert.Equal(new[] { modeSwitch }, weapon.PlayedHandlingAudio);
        Assert.Single(hand.Buzzes);

        HandAt(hand, 0.3f, 2);
        weapon.PlayedAudioEvents.Clear();
        HandAt(hand, 0.29f);
        Assert.Equal(0.3f, handle.transform.localPosition.z, 4); // within BatteryLockDistance
        // At hand z 0.26 the handle is at 0.275, in the Mid position, and the last handling sound
        // is the battery unlock.
        HandAt(hand, 0.26f);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.Mid, handle.Pos);
        Assert.Equal(0.275f, handle.transform.localPosition.z, 4);
        Assert.Equal(unlock, weapon.PlayedHandlingAudio.Last());
        handle.EndInteraction(hand);
        handle.BeginInteraction(hand);
        HandAt(hand, 0.26f);
        Assert.Equal(0.275f, handle.transform.localPosition.z, 4); // grabbed again partway back: no jump
        // Pulling past the Rear stop clamps the handle at 0.2 and drives the bolt's HandleLerp to
        // 1.
        HandAt(hand, 0.1f);
        Assert.Equal(0.2f, handle.transform.localPosition.z, 4);
        Assert.Equal(1f, weapon.Bolt.HandleLerp);
        Press(hand);
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Racking, handle.Mode); // only near the front
        // Pushing beyond Forward completes the rack. The audio recorded since the clear is exactly
        // HandleBack followed by HandleForward.
        HandAt(hand, 0.33f);
        Assert.Equal(new[] { FirearmAudioEventType.HandleBack, FirearmAudioEventType.HandleForward }, weapon.PlayedAudioEvents);

        // Outside streamlined mode, the switch back is a touchpad press with a strongly upward
        // axis (y 0.9). It returns the handle to 0.32 and releases the bolt.
        hand.IsInStreamlinedMode = false;
        hand.Input.TouchpadDown = true;
        hand.Input.TouchpadAxes = new Vector2(0.2f, 0.9f);
        Step();
        hand.Input.TouchpadDown = false;
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Locked, handle.Mode);
        Assert.Equal(0.32f, handle.transform.localPosition.z, 4);
        Assert.False(weapon.Bolt.IsHandleHeld);
    }

    [Fact]
    public void AdvanceClosedBoltForeHandle_holds_in_battery_while_cocked_until_released_and_springs_back()
    {
        AdvanceClosedBoltForeHandle handle = ForeHandle();
        ClosedBoltWeapon weapon = handle.Weapon;
        // The handle starts in Racking at Forward with a return spring. The hammer is cocked after
        // grabbing, and the audio list is cleared so only the drag's sounds are counted.
        handle.HasReturnSpring = true;
        handle.Mode = ClosedBoltForeHandle.ForeHandleMode.Racking;
        handle.Pos = ClosedBoltForeHandle.ForeHandlePos.Forward;
        FVRViveHand hand = Hand();
        HandAt(hand, 0.3f, 3);
        handle.BeginInteraction(hand);
        weapon.IsHammerCocked = true;
        weapon.PlayedAudioEvents.Clear();

        // With the hammer cocked, three frames of pulling back to 0.2 leave the handle at 0.3 and
        // record only a HandleUp event.
        HandAt(hand, 0.2f, 3);
        Assert.Equal(0.3f, handle.transform.localPosition.z, 4);
        Assert.Equal(new[] { FirearmAudioEventType.HandleUp }, weapon.PlayedAudioEvents);

        // Holding the touchpad down (axis y -1) releases the hold, and the handle follows the hand
        // to 0.2.
        hand.Input.TouchpadPressed = true;
        hand.Input.TouchpadAxes = new Vector2(0f, -1f);
        HandAt(hand, 0.2f);
        Assert.Equal(0.2f, handle.transform.localPosition.z, 4);

        // After release the spring moves the handle from 0.2 to 0.24 in one frame at speed 2. Two
        // more frames bring it to the Forward position.
        handle.ReturnSpringSpeed = 2f;
        handle.EndInteraction(hand);
        Step();
        Assert.Equal(0.24f, handle.transform.localPosition.z, 4);
        Step(2);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.Forward, handle.Pos);
    }

    [Fact]
    public void BoltActionDustCover_opens_and_closes_with_the_bolt_handle()
    {
        FVRFireArm rifle = new GameObject("Rifle").AddComponent<FVRFireArm>();
        BoltActionRifle_Handle boltHandle = Child(rifle, "BoltHandle").gameObject.AddComponent<BoltActionRifle_Handle>();
        BoltActionDustCover cover = Inactive<BoltActionDustCover>("DustCover");
        cover.BoltActionRifle = rifle;
        cover.BoltActionRifle_Handle = boltHandle;
        cover.DustCoverGeo = Child(cover, "Geo");
        cover.OpenRot = 90f;
        cover.AudEvent_CoverOpen = new AudioEvent();
        cover.AudEvent_CoverClose = new AudioEvent();
        cover.gameObject.SetActive(true);

        // Opening is animated: the cover reads 38° after one frame and reaches OpenRot (90°) after
        // three. Closing from 90° needs six frames to reach 0°.
        cover.SimpleInteraction(Hand());
        Step();
        Assert.Equal(38f, cover.DustCoverGeo.localEulerAngles.z, 3);
        Step(2);
        Assert.Equal(90f, cover.DustCoverGeo.localEulerAngles.z, 3);
        cover.SimpleInteraction(Hand());
        Step(6);
        Assert.Equal(0f, cover.DustCoverGeo.localEulerAngles.z, 3);
        Assert.Equal(new[] { cover.AudEvent_CoverOpen, cover.AudEvent_CoverClose }, rifle.PlayedHandlingAudio);

        // With the bolt handle up, the next interaction plays nothing. The cover is nonetheless at
        // 90° three frames later, and one more interaction brings the audio list to open, close,
        // open, close.
        boltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Up;
        cover.SimpleInteraction(Hand());
        Assert.Equal(2, rifle.PlayedHandlingAudio.Count); // a closed cover stays closed
        Step(3);
        Assert.Equal(90f, cover.DustCoverGeo.localEulerAngles.z, 3);
        cover.SimpleInteraction(Hand());
        Assert.Equal(new[] { cover.AudEvent_CoverOpen, cover.AudEvent_CoverClose, cover.AudEvent_CoverOpen, cover.AudEvent_CoverClose }, rifle.PlayedHandlingAudio);
    }

    [Fact]
    public void ForwardAssist_plays_its_sound_and_pushes_the_plunger_in_and_back_out()
    {
        ForwardAssist assist = Inactive<ForwardAssist>("ForwardAssist");
        // The assist is placed away from the origin so the sound position can be told apart from
        // the plunger's local coordinates.
        assist.transform.position = new Vector3(1f, 0f, 0f);
        assist.TargetTransform = Child(assist, "Plunger", new Vector3(0f, 0f, 0.05f));
        assist.EndPosition = new Vector3(0f, 0f, 0.03f);
        assist.EndRotation = new Vector3(0f, 0f, 30f);
        assist.PokeAudioEvent = new AudioEvent();
        assist.gameObject.SetActive(true);

        // Poking plays the poke sound once through SM, at the assist's world position (1, 0, 0).
        assist.Poke(Hand());
        Assert.Equal(new[] { assist.PokeAudioEvent }, SM.PlayedCoreSounds);
        Assert.Equal(new Vector3(1f, 0f, 0f), SM.PlayedCoreSoundPositions.Single());
        // The plunger travels from local z 0.05 toward EndPosition z 0.03. After three frames it
        // is at 0.038, 60% of the 0.02 travel. Five more frames reach the end pose with 30° about
        // z. After another 25 frames both position and rotation are back at rest.
        Step(3);
        Assert.Equal(new Vector3(0f, 0f, 0.038f), assist.TargetTransform.localPosition);
        Step(5);
        Assert.Equal(new Vector3(0f, 0f, 0.03f), assist.TargetTransform.localPosition);
        Assert.Equal(30f, assist.TargetTransform.localEulerAngles.z, 3);
        Step(25);
        Assert.Equal(new Vector3(0f, 0f, 0.05f), assist.TargetTransform.localPosition);
        Assert.Equal(0f, assist.TargetTransform.localEulerAngles.z, 3);
    }
}
