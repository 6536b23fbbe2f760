/*
 * Builds an attachable tube-fed shotgun with a ModularFVRPhysicalObject and four attachment points
 * (barrel, stock, handguard, addon), kept inactive until Build adds ModularAttachableTubeFed and
 * activates it. Each test registers the parts it needs before Build and attaches them afterwards.
 * It then checks that the firearm's round type, magazine, muzzle, recoil, audio, trigger, bolt
 * speeds, stock and foregrip follow the active parts and return to the factory values when the
 * parts go. Further tests cover locking the workshop while the shotgun is rail-mounted, aligning
 * it in a workbench slot, and switching fire mode from the hand.
 */
using System.Linq;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;
using Xunit;

public class ShotgunTests : EngineTest
{
    private readonly AttachableTubeFed tubeFed;
    private readonly ModularFVRPhysicalObject modular;
    private readonly FVRAlternateGrip foregrip;
    private readonly ModularWeaponPartsAttachmentPoint barrelPoint, stockPoint, handguardPoint, addonPoint;
    /// <summary>
    /// The factory profile and audio set are kept in fields so the tests can check they come back
    /// once the barrel's overrides are gone.
    /// </summary>
    private readonly FVRFireArmRecoilProfile factoryRecoil = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
    private readonly FVRFirearmAudioSet factoryAudio = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
    private ModularAttachableTubeFed shotgun;

    /// <summary>The M26 MASS as its prefab holds it, inactive until Build.</summary>
    public ShotgunTests()
    {
        tubeFed = Inactive<AttachableTubeFed>("M26MASS");
        modular = tubeFed.gameObject.AddComponent<ModularFVRPhysicalObject>();
        tubeFed.Bolt = Child(tubeFed, "Bolt").gameObject.AddComponent<AttachableTubeFedBolt>();
        // Set as a positive 5 here; after Build the first test reads -5.
        tubeFed.Bolt.Speed_Rearward = 5f;
        tubeFed.Handle = Child(tubeFed, "Handle").gameObject.AddComponent<AttachableTubeFedFore>();
        tubeFed.Chamber = Child(tubeFed, "Chamber").gameObject.AddComponent<FVRFireArmChamber>();
        tubeFed.Attachment = Child(tubeFed, "Attachment").gameObject.AddComponent<AttachableFirearmPhysicalObject>();
        tubeFed.Interface = Child(tubeFed, "Interface").gameObject.AddComponent<AttachableFirearmInterface>();
        tubeFed.MuzzlePos = Child(tubeFed, "Muzzle", new Vector3(0f, 0f, 0.3f));
        tubeFed.Trigger = Child(tubeFed, "Trigger");
        tubeFed.Safety = Child(tubeFed, "Safety");
        tubeFed.HasTrigger = tubeFed.HasSafety = true;
        tubeFed.MagazineMountPos = Child(tubeFed, "MagMount", new Vector3(0f, -0.05f, 0f));
        tubeFed.MagazineEjectPos = Child(tubeFed, "MagEject", new Vector3(0f, -0.1f, 0f));
        tubeFed.MuzzleEffects = new[] { new MuzzleEffect { OverridePoint = tubeFed.MuzzlePos } };
        tubeFed.RoundType = FireArmRoundType.a12g_Shotgun;
        tubeFed.MagazineType = FireArmMagazineType.m12GaugeBox;
        tubeFed.RecoilProfile = factoryRecoil;
        tubeFed.AudioClipSet = factoryAudio;
        // The factory foregrip starts inactive at local (0, -0.02, 0.15) with a capsule collider.
        // A handguard that acts as a foregrip activates and moves it, and these values are what
        // the component must restore.
        foregrip = Child(tubeFed, "Foregrip", new Vector3(0f, -0.02f, 0.15f)).gameObject.AddComponent<FVRAlternateGrip>();
        foregrip.gameObject.AddComponent<CapsuleCollider>();
        foregrip.gameObject.SetActive(false);
        // Every point's group ID carries the "M26_" prefix, and the parts are registered under the
        // same IDs.
        barrelPoint = Point("M26_Barrels", Child(tubeFed, "BarrelPoint", new Vector3(0f, 0f, 0.2f)));
        stockPoint = Point("M26_Stocks", Child(tubeFed, "StockPoint", new Vector3(0f, 0f, -0.2f)));
        handguardPoint = Point("M26_Handguards", Child(tubeFed, "HandguardPoint", new Vector3(0f, -0.03f, 0.1f)));
        addonPoint = Point("M26_Addons", Child(tubeFed, "AddonPoint"));
        modular.ModularWeaponPartsAttachmentPoints = new[] { barrelPoint, stockPoint, handguardPoint, addonPoint };
    }

    /// <summary>
    /// The component is added while the GameObject is inactive, so its Unity start-up runs on
    /// SetActive with every registered part and field already in place. One frame is stepped to let
    /// it settle.
    /// </summary>
    private void Build()
    {
        shotgun = tubeFed.gameObject.AddComponent<ModularAttachableTubeFed>();
        tubeFed.gameObject.SetActive(true);
        Step();
    }

    /// <summary>
    /// The part is configured by name on the point, and the wanted component is then looked up
    /// among the children of the returned object.
    /// </summary>
    private T Attach<T>(ModularWeaponPartsAttachmentPoint point, string partName) where T : Component
    {
        return modular.ConfigureModularWeaponPart(point, partName).GetComponentInChildren<T>();
    }

    [Fact]
    public void ModularAttachableTubeFed_sets_up_and_rebuilds_its_state_from_the_active_parts()
    {
        FVRFireArmRecoilProfile barrelRecoil = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        FVRFireArmRecoilProfile barrelRecoilStocked = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        FVRFirearmAudioSet barrelAudio = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        ModularBarrel barrel = Part<ModularBarrel>("M26_Barrels", "20ga Long");
        barrel.MuzzlePosition = Child(barrel, "BarrelMuzzle", new Vector3(0f, 0f, 0.4f));
        // The barrel overrides round type, magazine type, mag mount point, both recoil profiles
        // and the audio set.
        barrel.ChangesFireArmRoundType = barrel.ChangesMagazineType = barrel.ChangesMagazineMountPoint = barrel.ChangesRecoilProfile = barrel.ChangesAudioSet = true;
        barrel.CustomRoundType = FireArmRoundType.a20gauge;
        barrel.CustomMagazineType = FireArmMagazineType.m20GaugeBox;
        barrel.CustomMagMountPoint = Child(barrel, "Mount20", new Vector3(0f, -0.06f, -0.15f));
        barrel.CustomRecoilProfile = barrelRecoil;
        barrel.CustomRecoilProfileStocked = barrelRecoilStocked;
        barrel.CustomAudioSet = barrelAudio;
        barrel.SubAttachmentPoints = new[] { Point("M26_Muzzles", Child(barrel, "MuzzleDevicePoint", new Vector3(0f, 0f, 0.4f))) };
        ModularBarrelExtension brake = Part<ModularWeaponPart>("M26_Muzzles", "Brake").gameObject.AddComponent<ModularBarrelExtension>();
        brake.ChangesMuzzlePosition = true;
        brake.MuzzlePosition = Child(brake, "BrakeMuzzle", new Vector3(0f, 0f, 0.05f));
        FirearmModificationAddon addon = Part<ModularWeaponPart>("M26_Addons", "Match Trigger").gameObject.AddComponent<FirearmModificationAddon>();
        addon.Trigger = Child(addon, "MatchTrigger");
        addon.FireSelector = Child(addon, "Selector");
        addon.ChangesTriggerThresholds = addon.AdjustsFireRate = true;
        addon.TriggerThreshold = 0.3f;
        addon.TriggerReset = 0.2f;
        addon.BoltSpeed_Forward = 8f;
        addon.BoltSpeed_Rearward = 9f;
        addon.BoltSpringStiffness = 50f;
        ModularStock stock = Part<ModularStock>("M26_Stocks", "Collapsible");
        stock.StockPoint = Child(stock, "Butt", new Vector3(0f, 0f, -0.3f));
        stock.ActsLikeStock = true;
        ModularHandguard handguard = Part<ModularHandguard>("M26_Handguards", "Quad Rail");
        handguard.ActsLikeForeGrip = true;
        handguard.ForeGripTransformProxy = new TransformProxy { parent = Child(handguard, "GripSpot"), localPosition = new Vector3(0f, -0.01f, 0.02f) };
        handguard.ColliderType = ModularHandguard.EColliderType.Box;
        handguard.TriggerCenter = new Vector3(0f, 0f, 0.1f);
        handguard.TriggerSize = new Vector3(0.05f, 0.05f, 0.2f);
        Build();

        // State set up by the component itself: no animated carrier, magazines and mode switching
        // on, no stocked recoil without a stock, and rearward bolt speed stored negative.
        Assert.False(tubeFed.UsesAnimatedCarrier);
        Assert.True(tubeFed.UsesMagazines && tubeFed.CanModeSwitch);
        Assert.False(tubeFed.UsesStockedRecoilProfile);
        Assert.Equal(-5f, tubeFed.Bolt.Speed_Rearward);

        Attach<ModularBarrel>(barrelPoint, "20ga Long");
        Transform brakeMuzzle = Attach<ModularBarrelExtension>(PartAt(barrelPoint).SubAttachmentPoints[0], "Brake").MuzzlePosition;
        Transform matchTrigger = Attach<FirearmModificationAddon>(addonPoint, "Match Trigger").Trigger;
        Transform butt = Attach<ModularStock>(stockPoint, "Collapsible").StockPoint;
        Transform gripSpot = Attach<ModularHandguard>(handguardPoint, "Quad Rail").ForeGripTransformProxy.parent;

        // The muzzle follows the deepest device, the brake on the barrel's sub-point, and the
        // muzzle effect override is cleared.
        Assert.Equal(brakeMuzzle.position, tubeFed.MuzzlePos.position);
        Assert.Null(tubeFed.MuzzleEffects[0].OverridePoint);
        // The chamber's round type is changed together with the weapon's.
        Assert.Equal(new[] { FireArmRoundType.a20gauge, FireArmRoundType.a20gauge }, new[] { tubeFed.RoundType, tubeFed.Chamber.RoundType });
        Assert.Equal(FireArmMagazineType.m20GaugeBox, tubeFed.MagazineType);
        // Worked example: the barrel sits at z 0.2 and its mount is at local (0, -0.06, -0.15),
        // giving world (0, -0.06, 0.05). The eject point is not overridden and stays at the
        // factory (0, -0.1, 0).
        Assert.Equal(new Vector3(0f, -0.06f, 0.05f), tubeFed.MagazineMountPos.position);
        Assert.Equal(new Vector3(0f, -0.1f, 0f), tubeFed.MagazineEjectPos.position);
        Assert.Equal(new object[] { barrelRecoil, barrelRecoilStocked, barrelAudio }, new object[] { tubeFed.RecoilProfile, tubeFed.RecoilProfileStocked, tubeFed.AudioClipSet });
        // The addon's trigger transform replaces the factory trigger, with its break and reset
        // thresholds. Its FireSelector replaces Safety.
        Assert.Equal(new object[] { matchTrigger, true, 0.3f, 0.2f }, new object[] { tubeFed.Trigger, tubeFed.HasTrigger, tubeFed.TriggerBreakThreshold, tubeFed.TriggerResetThreshold });
        Assert.Equal("Selector", tubeFed.Safety.name);
        // The rearward speed of 9 is stored as -9, the same sign flip as the factory 5.
        Assert.Equal(new[] { 8f, -9f, 50f }, new[] { tubeFed.Bolt.Speed_Forward, tubeFed.Bolt.Speed_Rearward, tubeFed.Bolt.SpringStiffness });
        Assert.Same(butt, tubeFed.StockPos);
        Assert.True(tubeFed.HasActiveShoulderStock && tubeFed.UsesStockedRecoilProfile);
        // The foregrip is activated at the proxy point, given a trigger BoxCollider with the
        // handguard's center and size, registered in m_colliders, and tied to the Attachment as
        // its primary object.
        Assert.True(foregrip.gameObject.activeSelf);
        Assert.Equal(gripSpot.TransformPoint(new Vector3(0f, -0.01f, 0.02f)), foregrip.transform.position);
        BoxCollider box = foregrip.GetComponent<BoxCollider>();
        Assert.True(box.isTrigger);
        Assert.Equal(new[] { new Vector3(0f, 0f, 0.1f), new Vector3(0.05f, 0.05f, 0.2f) }, new[] { box.center, box.size });
        Assert.Contains(box, foregrip.m_colliders);
        Assert.Same(tubeFed.Attachment, foregrip.PrimaryObject);
    }

    private static ModularWeaponPart PartAt(ModularWeaponPartsAttachmentPoint point)
    {
        return point.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
    }

    [Fact]
    public void ModularAttachableTubeFed_gives_the_foregrip_its_handguards_collider_and_the_factory_state_back()
    {
        // The factory state includes a stock and a stocked recoil profile, so the final check
        // shows these survive a handguard and addon being removed.
        FVRFireArmRecoilProfile stocked = tubeFed.RecoilProfileStocked = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        tubeFed.StockPos = Child(tubeFed, "FactoryStock");
        tubeFed.HasActiveShoulderStock = true;
        ModularHandguard capsule = Part<ModularHandguard>("M26_Handguards", "Short");
        capsule.ActsLikeForeGrip = true;
        capsule.ColliderType = ModularHandguard.EColliderType.Capsule;
        capsule.ColliderAxis = OpenScripts2_BasePlugin.Axis.Z;
        capsule.TriggerSize = new Vector3(0.03f, 0.15f, 0f);
        capsule.ForeGripTransformProxy = new TransformProxy(Child(capsule, "GripSpot", new Vector3(0f, -0.01f, 0.05f)));
        ModularHandguard sphere = Part<ModularHandguard>("M26_Handguards", "Stub");
        sphere.ActsLikeForeGrip = true;
        sphere.ColliderType = ModularHandguard.EColliderType.Sphere;
        sphere.TriggerSize = new Vector3(0.04f, 0f, 0f);
        Part<ModularHandguard>("M26_Handguards", "Slick");
        FirearmModificationAddon addon = Part<ModularWeaponPart>("M26_Addons", "Match Trigger").gameObject.AddComponent<FirearmModificationAddon>();
        addon.Trigger = Child(addon, "MatchTrigger");
        Build();

        // Capsule worked example: TriggerSize.x 0.03 becomes the radius and y 0.15 the height.
        // Axis Z becomes Unity capsule direction 2.
        Attach<ModularHandguard>(handguardPoint, "Short");
        CapsuleCollider c = foregrip.GetComponent<CapsuleCollider>();
        Assert.Equal(new object[] { 0.03f, 0.15f, 2, true }, new object[] { c.radius, c.height, c.direction, c.isTrigger });
        // The Slick handguard does not act as a foregrip, so the foregrip is hidden.
        Attach<ModularHandguard>(handguardPoint, "Slick");
        Step();
        Assert.True(foregrip != null); // not destroyed with the handguard it stood in
        Assert.False(foregrip.gameObject.activeSelf);
        // Switching to a sphere handguard replaces the capsule collider instead of adding to it.
        // TriggerSize.x 0.04 becomes the radius, and m_colliders holds only the sphere.
        Attach<ModularHandguard>(handguardPoint, "Stub");
        Step();
        Assert.True(foregrip.gameObject.activeSelf);
        Assert.Null(foregrip.GetComponent<CapsuleCollider>());
        Assert.Equal(0.04f, foregrip.GetComponent<SphereCollider>().radius);
        Assert.Equal(new Collider[] { foregrip.GetComponent<SphereCollider>() }, foregrip.m_colliders);

        ModularWeaponPart trigger = Attach<ModularWeaponPart>(addonPoint, "Match Trigger");
        Assert.Equal("MatchTrigger", tubeFed.Trigger.name);
        // Destroying the parts directly, without configuring others, must still restore factory
        // state within two frames.
        Object.Destroy(PartAt(handguardPoint).gameObject);
        Object.Destroy(trigger.gameObject);
        Step(2);

        Assert.Equal("Trigger", tubeFed.Trigger.name);
        // The foregrip is re-parented to the receiver at its factory local position and hidden
        // again.
        Assert.Same(tubeFed.transform, foregrip.transform.parent);
        Assert.Equal(new Vector3(0f, -0.02f, 0.15f), foregrip.transform.localPosition);
        Assert.False(foregrip.gameObject.activeSelf);
        Assert.Equal(new object[] { FireArmRoundType.a12g_Shotgun, factoryRecoil, stocked, factoryAudio, "FactoryStock", true, true },
            new object[] { tubeFed.RoundType, tubeFed.RecoilProfile, tubeFed.RecoilProfileStocked, tubeFed.AudioClipSet, tubeFed.StockPos.name, tubeFed.HasActiveShoulderStock, tubeFed.UsesStockedRecoilProfile });
    }

    [Fact]
    public void ModularAttachableTubeFed_locks_the_workshop_while_mounted_and_aligns_on_the_workbench()
    {
        ModularWorkshopPlatform bench = new GameObject("Bench").AddComponent<ModularWorkshopPlatform>();
        bench.AlignmentDirection = Child(bench, "Align");
        // The alignment is turned 90° about Y so the expected slot rotation below is not the
        // identity.
        bench.AlignmentDirection.localRotation = Quaternion.Euler(0f, 90f, 0f);
        bench.QuickBeltSlot = Child(bench, "Slot").gameObject.AddComponent<FVRQuickBeltSlot>();
        Transform pose = bench.QuickBeltSlot.PoseOverride = Child(bench.QuickBeltSlot, "Pose", new Vector3(0f, 1f, 0f));
        modular.WorkshopPlatform = bench;
        modular.SkinPath = "M26MASS/Skins";
        modular.ReceiverSkinUIPoint = Child(tubeFed, "SkinUI");
        modular.ReceiverSkinUIPointProxy = new TransformProxy(modular.ReceiverSkinUIPoint);
        tubeFed.Attachment.QBPoseOverride = Child(tubeFed.Attachment, "QBPose");
        tubeFed.Attachment.QBPoseOverride.localRotation = Quaternion.Euler(10f, 0f, 0f);
        ModularBarrel barrel = Part<ModularBarrel>("M26_Barrels", "Long");
        barrel.SubAttachmentPoints = new[] { Point("M26_Muzzles", Child(barrel, "MuzzleDevicePoint")) };
        Build();
        shotgun.WorkbenchQBPositionOffset = new Vector3(0f, 0.1f, 0f);
        Attach<ModularBarrel>(barrelPoint, "Long");
        // UI is created for each point so that removing it while mounted can be checked.
        foreach (ModularWeaponPartsAttachmentPoint p in modular.ModularWeaponPartsAttachmentPoints) bench.CreateUIForPoint(p, ModularWorkshopUI.EPartType.Custom);
        // The original point array and sub-points are kept to check that unmounting restores the
        // same array instance.
        ModularWeaponPartsAttachmentPoint[] points = modular.ModularWeaponPartsAttachmentPoints;
        ModularWeaponPartsAttachmentPoint[] subPoints = modular.SubAttachmentPoints.ToArray();

        // Any current mount counts as mounted. The modular component is disabled, its workshop UI
        // removed, its points and skin proxy emptied, and "_MOUNTED" appended to the skin path.
        tubeFed.Attachment.curMount = new GameObject("Rail").AddComponent<FVRFireArmAttachmentMount>();
        Step();
        Assert.False(modular.enabled);
        Assert.Empty(tubeFed.GetComponentsInChildren<ModularWorkshopUI>(true));
        Assert.Empty(modular.SubAttachmentPoints);
        Assert.Null(modular.ReceiverSkinUIPointProxy);
        Assert.Empty(modular.ModularWeaponPartsAttachmentPoints);
        Assert.Equal("M26MASS/Skins_MOUNTED", modular.SkinPath);

        tubeFed.Attachment.curMount = null;
        // The skin UI point is moved while mounted, to check that the proxy is rebuilt from its
        // current position rather than from a stored copy.
        modular.ReceiverSkinUIPoint.localPosition = new Vector3(0f, 0.2f, 0f);
        Step();
        Assert.True(modular.enabled);
        Assert.Same(points, modular.ModularWeaponPartsAttachmentPoints);
        Assert.Equal(subPoints, modular.SubAttachmentPoints);
        Assert.Equal(new Vector3(0f, 0.2f, 0f), modular.ReceiverSkinUIPointProxy.localPosition);
        Assert.Equal("M26MASS/Skins", modular.SkinPath);

        // In the bench slot, the pose rotation is the alignment, then 180° about Z, then the
        // attachment's QB pose rotation. The pose is raised by WorkbenchQBPositionOffset, from y 1
        // to 1.1.
        tubeFed.Attachment.QuickbeltSlot = bench.QuickBeltSlot;
        Step();
        Assert.True(pose.rotation == Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(10f, 0f, 0f));
        Assert.Equal(new Vector3(0f, 1.1f, 0f), pose.localPosition);
        tubeFed.Attachment.QuickbeltSlot = null;
        Step();
        Assert.Equal(new Vector3(0f, 1f, 0f), pose.localPosition);

        // The offset is also taken back from the pose when the shotgun is destroyed while still in
        // the slot.
        tubeFed.Attachment.QuickbeltSlot = bench.QuickBeltSlot;
        Step();
        Object.Destroy(tubeFed.gameObject);
        Step();
        Assert.Equal(new Vector3(0f, 1f, 0f), pose.localPosition);
    }

    [Fact]
    public void ModularAttachableTubeFed_switches_mode_from_the_holding_hand_and_cycles_weak_shells()
    {
        Build();
        FVRViveHand hand = Hand();
        hand.IsInStreamlinedMode = true;
        // Holding the fore handle in streamlined mode, an AX press switches to Automatic without
        // uncocking the hammer.
        tubeFed.Handle.BeginInteraction(hand);
        tubeFed.m_isHammerCocked = true;

        hand.Input.AXButtonDown = true;
        Step();
        Assert.Equal(AttachableTubeFed.ShotgunMode.Automatic, tubeFed.Mode);
        Assert.True(tubeFed.m_isHammerCocked);
        // The bolt cycling back and the handle resting rear do not switch the mode away from
        // Automatic.
        tubeFed.Bolt.CurPos = AttachableTubeFedBolt.BoltPos.Rear;
        Step();
        tubeFed.Bolt.CurPos = AttachableTubeFedBolt.BoltPos.Forward;
        tubeFed.Handle.CurPos = AttachableTubeFedFore.BoltPos.Rear;
        Step();
        Assert.Equal(AttachableTubeFed.ShotgunMode.Automatic, tubeFed.Mode);

        tubeFed.Handle.CurPos = AttachableTubeFedFore.BoltPos.Forward;
        tubeFed.Handle.EndInteraction(hand);
        // Mode switching is then tried from the attachment grip with the touchpad. The first two
        // axes leave Automatic in place, while (0.3, -0.8) switches to PumpMode.
        tubeFed.Attachment.BeginInteraction(hand);
        hand.IsInStreamlinedMode = false;
        hand.Input.AXButtonDown = false;
        hand.Input.TouchpadDown = true;
        foreach (Vector2 off in new[] { new Vector2(0.9f, -0.3f), new Vector2(0f, -0.15f) })
        {
            hand.Input.TouchpadAxes = off;
            Step();
            Assert.Equal(AttachableTubeFed.ShotgunMode.Automatic, tubeFed.Mode);
        }
        hand.Input.TouchpadAxes = new Vector2(0.3f, -0.8f);
        Step();
        Assert.Equal(AttachableTubeFed.ShotgunMode.PumpMode, tubeFed.Mode);
        hand.Input.TouchpadDown = false;

        // In pump mode a full, spent chamber does not move the bolt.
        tubeFed.Chamber.IsFull = tubeFed.Chamber.IsSpent = true;
        Step();
        Assert.Equal(0f, tubeFed.Bolt.m_curBoltSpeed); // pump mode
        tubeFed.Chamber.IsSpent = false;
        Step();
        // In Automatic, the same spent shell drives the bolt at Speed_Rearward.
        tubeFed.Mode = AttachableTubeFed.ShotgunMode.Automatic;
        tubeFed.Chamber.IsSpent = true;
        Step();
        Assert.Equal(tubeFed.Bolt.Speed_Rearward, tubeFed.Bolt.m_curBoltSpeed);
        tubeFed.Bolt.m_curBoltSpeed = 0f;
        Step();
        Assert.Equal(0f, tubeFed.Bolt.m_curBoltSpeed); // once per spent shell
    }
}
