/*
 * Tests the modular workshop's part-swapping components on small objects built in the test engine:
 * sub-part override rules, group relocation by a multi-group attachment, ejection overrides, a
 * physical magazine-release latch and an integrated underbarrel gun. Each test builds an inactive
 * weapon or physical object with attachment points, creates candidate parts by group ID and name,
 * activates the object, then swaps parts with ConfigureModularWeaponPart and checks fields,
 * hierarchy, UI and layers. Step is called wherever an effect is asserted only after a frame. The
 * helpers find an attached part as a child component under a point's ModularPartPoint transform.
 */
using System.Linq;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using Xunit;

public class WorkshopTests : EngineTest
{
    /// <summary>
    /// Gives each point its own child transform under the weapon, named after the point's group ID
    /// plus "_Point" and placed at (0, 0.1, 0.2), then hands the array to the modular firearm. The
    /// latch test depends on that offset.
    /// </summary>
    private static ModularClosedBoltWeapon Weapon(params ModularWeaponPartsAttachmentPoint[] points)
    {
        ModularClosedBoltWeapon weapon = Inactive<ModularClosedBoltWeapon>("Weapon");
        foreach (ModularWeaponPartsAttachmentPoint p in points) p.ModularPartPoint = Child(weapon, p.ModularPartsGroupID + "_Point", new Vector3(0f, 0.1f, 0.2f));
        weapon.ModularFVRFireArm.ModularWeaponPartsAttachmentPoints = points;
        return weapon;
    }

    /// <summary>
    /// Returns null when nothing is attached under the point. Tests use that null to check that a
    /// point was left empty or that its part was removed.
    /// </summary>
    private static ModularWeaponPart PartAt(ModularWeaponPartsAttachmentPoint point)
    {
        return point.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
    }

    /// <summary>
    /// The first test relies on the parent filter "long barrel" matching the part named "Long
    /// Barrel", so the test expects the comparison to ignore case.
    /// </summary>
    private static SubPartRule Rule(string group, string part, string parent = null)
    {
        return new SubPartRule { TargetSubGroupID = group, DesiredPartName = part, OnlyWhenParentPartIs = parent };
    }

    /// <summary>
    /// Derives from the library's rule type without adding members. Instances are stored in arrays
    /// typed as the base rule.
    /// </summary>
    private class SubPartRule : ModularSubPartOverride.SubPartOverrideRule { }

    /// <summary>
    /// Creates a "Long Barrel" with two sub points, GasBlocks first and Muzzles second, and two
    /// candidate parts for each sub group. Tests index subs[0] and subs[1] by that order.
    /// </summary>
    private static ModularBarrel BarrelWithSubPoints()
    {
        ModularBarrel barrel = Part<ModularBarrel>("Barrels", "Long Barrel");
        barrel.SubAttachmentPoints = new[] { Point("GasBlocks", Child(barrel, "GasPoint")), Point("Muzzles", Child(barrel, "MuzzlePoint")) };
        foreach (string name in new[] { "Standard", "LowProfile" }) Part<ModularWeaponPart>("GasBlocks", name);
        foreach (string name in new[] { "Flash", "Brake" }) Part<ModularWeaponPart>("Muzzles", name);
        return barrel;
    }

    [Fact]
    public void ModularSubPartOverride_puts_the_rules_parts_on_sub_points_at_start_and_when_a_part_is_added()
    {
        BarrelWithSubPoints();
        ModularWeaponPartsAttachmentPoint barrelPoint = Point("Barrels", null);
        ModularClosedBoltWeapon weapon = Weapon(barrelPoint);
        ModularSubPartOverride overrides = weapon.gameObject.AddComponent<ModularSubPartOverride>();
        overrides.Overrides = new ModularSubPartOverride.SubPartOverrideRule[] { Rule("GasBlocks", "LowProfile"), Rule("Muzzles", "Brake", "long barrel") };
        weapon.GetModularFVRFireArm.ConfigureModularWeaponPart(barrelPoint, "Long Barrel"); // in the prefab, before it wakes

        // Activation applies the rules once. The GasBlocks rule has no parent filter, so
        // LowProfile is placed. The Muzzles rule names a parent and is not applied yet.
        weapon.gameObject.SetActive(true);
        Step();

        ModularWeaponPartsAttachmentPoint[] subs = PartAt(barrelPoint).SubAttachmentPoints;
        Assert.Equal("LowProfile", PartAt(subs[0]).Name);
        Assert.Null(PartAt(subs[1])); // the parent filter needs a part being added

        // Configuring the same barrel again counts as adding a part, so both rules now apply. The
        // selected names and the attached parts must both match. The two sub points must also be
        // the last two entries of the weapon's SubAttachmentPoints list.
        weapon.ConfigureModularWeaponPart(barrelPoint, "Long Barrel", false);
        subs = PartAt(barrelPoint).SubAttachmentPoints;
        Assert.Equal(new[] { "LowProfile", "Brake" }, subs.Select(s => s.SelectedModularWeaponPart));
        Assert.Equal(new[] { "LowProfile", "Brake" }, subs.Select(s => PartAt(s).Name));
        Assert.Equal(subs, weapon.SubAttachmentPoints.Skip(weapon.SubAttachmentPoints.Count - 2));
    }

    [Fact]
    public void ModularSubPartOverride_leaves_held_parts_and_vault_saves_alone_and_works_on_a_physical_object()
    {
        ModularBarrel barrel = BarrelWithSubPoints();
        // The name is preselected in lowercase. The later assertion expects the GasBlocks rule to
        // treat this as already naming LowProfile and to attach nothing there.
        barrel.SubAttachmentPoints[0].SelectedModularWeaponPart = "lowprofile";
        ModularWeaponPartsAttachmentPoint barrelPoint = Point("Barrels", null);
        // A ModularFVRPhysicalObject hosts the override instead of a firearm. Its barrel point is
        // built by hand because Weapon only builds firearms.
        ModularFVRPhysicalObject physical = Inactive<ModularFVRPhysicalObject>("Upper");
        barrelPoint.ModularPartPoint = Child(physical, "BarrelPoint");
        physical.gameObject.AddComponent<ModularSubPartOverride>().Overrides =
            new ModularSubPartOverride.SubPartOverrideRule[] { Rule("GasBlocks", "LowProfile"), Rule("Muzzles", "Brake") };
        physical.gameObject.SetActive(true);

        physical.ConfigureModularWeaponPart(barrelPoint, "Long Barrel");
        ModularWeaponPartsAttachmentPoint[] subs = PartAt(barrelPoint).SubAttachmentPoints;
        Assert.Null(PartAt(subs[0])); // already names that part
        Assert.Equal("Brake", PartAt(subs[1]).Name);

        // Once WasUnvaulted is set, the rebuilt barrel's muzzle point stays empty. The test
        // expects the rules to be skipped for objects restored from a vault save.
        physical.WasUnvaulted = true;
        physical.ConfigureModularWeaponPart(barrelPoint, "Long Barrel");
        Assert.Null(PartAt(PartAt(barrelPoint).SubAttachmentPoints[1]));
    }

    [Fact]
    public void MultipleGroupIDAttachment_relocates_weapon_points_and_gives_them_back_when_removed()
    {
        // Indices 0 to 2 also become the barrel, handguard and stock points. Index 3 (Grips) is a
        // plain point. Index 4 holds the optic and index 5 the underbarrel kit.
        string[] groups = { "Barrels", "Handguards", "Stocks", "Grips", "Optics", "Underbarrels" };
        ModularWeaponPartsAttachmentPoint[] points = groups.Select(g => Point(g, null)).ToArray();
        ModularClosedBoltWeapon weapon = Weapon(points);
        weapon.ModularFVRFireArm.ModularBarrelAttachmentPoint = points[0];
        weapon.ModularFVRFireArm.ModularHandguardAttachmentPoint = points[1];
        weapon.ModularFVRFireArm.ModularStockAttachmentPoint = points[2];
        ModularWorkshopPlatform platform = new GameObject("Bench").AddComponent<ModularWorkshopPlatform>();
        weapon.WorkshopPlatform = platform;
        foreach (string g in groups.Take(4)) Part<ModularWeaponPart>(g, g + " A");
        ModularWeaponPart optic = Part<ModularWeaponPart>("Optics", "Optics A");
        // After the optic is attached, this Rails_Top point is expected to be the weapon's only
        // sub point, which is why Single is used below.
        optic.SubAttachmentPoints = new[] { Point("Rails_Top", Child(optic, "RailPoint")) };
        Part<ModularWeaponPart>("Rails_Top", "Rails_Top A");
        ModularWeaponPart kit = Part<ModularWeaponPart>("Underbarrels", "M26 Kit");
        kit.SubAttachmentPoints = new[] { Point("Stocks", Child(kit, "OwnStockPoint")) };
        // Stocks is not in this list, but the test still expects the weapon's Stocks point to be
        // relocated. The kit carries its own Stocks sub point.
        kit.gameObject.AddComponent<MultipleGroupIDAttachment>().RelocatedGroupIDs = new[] { "Barrels", "Handguards", "Grips", "Rails_Top" };
        Part<ModularWeaponPart>("Underbarrels", "Plain");
        weapon.gameObject.SetActive(true);
        // Attaches "<group> A" to Barrels through Optics. Underbarrels stays empty until the kit
        // is added.
        for (int i = 0; i < 5; i++) weapon.ConfigureModularWeaponPart(points[i], groups[i] + " A", false);
        ModularWeaponPartsAttachmentPoint rail = weapon.SubAttachmentPoints.Single();
        weapon.ConfigureModularWeaponPart(rail, "Rails_Top A", false);
        ModularWeaponPartsAttachmentPoint[] moved = { points[0], points[1], points[2], points[3], rail };
        // Every UI starts as Custom, so the type given on restore can be told apart from the
        // starting one.
        foreach (ModularWeaponPartsAttachmentPoint p in moved.Concat(new[] { points[4], points[5] })) platform.CreateUIForPoint(p, ModularWorkshopUI.EPartType.Custom);
        // Positions and parts are recorded first so the checks can confirm two things: each
        // temporary point stays where its original was, and each old part is gone.
        Vector3[] poses = moved.Select(p => p.ModularPartPoint.position).ToArray();
        ModularWeaponPart[] before = moved.Select(PartAt).ToArray();

        weapon.ConfigureModularWeaponPart(points[5], "M26 Kit", false);
        Step();

        string[] ids = { "Barrels", "Handguards", "Stocks", "Grips", "Rails_Top" };
        for (int i = 0; i < moved.Length; i++)
        {
            // Each relocated point gets its group ID plus "_Relocated", is disabled, and its
            // transform is renamed with "_TempPoint".
            Assert.Equal(ids[i] + "_Relocated", moved[i].ModularPartsGroupID);
            Assert.True(moved[i].IsPointDisabled);
            Assert.Equal(ids[i] + "_TempPoint", moved[i].ModularPartPoint.name);
            Assert.Equal(poses[i], moved[i].ModularPartPoint.position);
            // Unity's overloaded == reports a destroyed object as null, so this comparison detects
            // that the old part was destroyed.
            Assert.True(before[i] == null, ids[i] + " part destroyed");
        }
        // Only the untouched Optics and Underbarrels points keep their UI. The five relocated
        // points lose theirs.
        Assert.Equal(new[] { "Optics", "Underbarrels" }, Object.FindObjectsOfType<ModularWorkshopUI>().Select(u => u.Point.ModularPartsGroupID));
        Assert.Equal("Optics A", PartAt(points[4]).Name);

        // Swapping the kit for Plain restores each group ID, re-enables the points and reattaches
        // the previous "A" parts.
        weapon.ConfigureModularWeaponPart(points[5], "Plain", false);
        Step();

        // Each point's rebuilt UI type follows its role: the barrel point gets Barrel, the
        // handguard Rail, the stock Stock, the plain Grips point Custom, and the rail sub point
        // SubAttachment.
        ModularWorkshopUI.EPartType[] types = { ModularWorkshopUI.EPartType.Barrel, ModularWorkshopUI.EPartType.Rail, ModularWorkshopUI.EPartType.Stock,
            ModularWorkshopUI.EPartType.Custom, ModularWorkshopUI.EPartType.SubAttachment };
        for (int i = 0; i < moved.Length; i++)
        {
            Assert.Equal(ids[i], moved[i].ModularPartsGroupID);
            Assert.False(moved[i].IsPointDisabled);
            Assert.Equal(ids[i] + " A", PartAt(moved[i]).Name);
            Assert.Equal(types[i], Object.FindObjectsOfType<ModularWorkshopUI>().Single(u => u.Point == moved[i]).PartType);
        }
    }

    [Fact]
    public void EjectionChanger_applies_the_parts_ejection_and_gives_the_old_back()
    {
        ModularWeaponPartsAttachmentPoint point = Point("Ejectors", null);
        ModularClosedBoltWeapon weapon = Weapon(point);
        // These are the weapon's own values. The changer must write them back when it is moved to
        // another weapon or detached.
        weapon.EjectionSpeed = new Vector3(1f, 2f, 3f);
        weapon.EjectionSpin = new Vector3(4f, 5f, 6f);
        weapon.gameObject.SetActive(true);
        EjectionChanger changer = Part<ModularWeaponPart>("Ejectors", "Fast").gameObject.AddComponent<EjectionChanger>();
        changer.NewEjectionSpeed = new Vector3(7f, 8f, 9f);
        changer.NewEjectionSpin = new Vector3(0f, 0f, 20f);
        Part<ModularWeaponPart>("Ejectors", "Plain");

        EjectionChanger attached = weapon.ConfigureModularWeaponPart(point, "Fast", false).GetComponent<EjectionChanger>();
        Assert.Equal(new[] { new Vector3(7f, 8f, 9f), new Vector3(0f, 0f, 20f) }, new[] { weapon.EjectionSpeed, weapon.EjectionSpin });

        // Pointing the changer at another weapon restores the first weapon's values and applies
        // the new speed to the other.
        ClosedBoltWeapon other = new GameObject("Other").AddComponent<ClosedBoltWeapon>();
        attached.FireArm = other;
        Assert.Equal(new[] { new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f) }, new[] { weapon.EjectionSpeed, weapon.EjectionSpin });
        Assert.Equal(new Vector3(7f, 8f, 9f), other.EjectionSpeed);
        attached.FireArm = weapon;

        weapon.ConfigureModularWeaponPart(point, "Plain", false);
        Assert.Equal(new[] { new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f) }, new[] { weapon.EjectionSpeed, weapon.EjectionSpin });
        // After the changer returned to the first weapon and was then removed, the other weapon's
        // speed ends at zero.
        Assert.Equal(Vector3.zero, other.EjectionSpeed);

        // An FVRFireArm that is not a ClosedBoltWeapon is not accepted, and the property reads
        // back as null.
        attached.FireArm = new GameObject("Pistol").AddComponent<FVRFireArm>();
        Assert.Null(attached.FireArm);
    }

    /// <summary>
    /// The IsHeld flag decides whether a touch by this object is allowed to open the latch.
    /// </summary>
    private static FVRPhysicalObject Toucher(bool held)
    {
        FVRPhysicalObject toucher = new GameObject("Magazine in hand").AddComponent<FVRPhysicalObject>();
        toucher.gameObject.AddComponent<Rigidbody>();
        toucher.IsHeld = held;
        return toucher;
    }

    /// <summary>
    /// The latch is expected to have placed a MagLatchCollisionForwarder on the hinge object. This
    /// delivers a collision to it from a new box collider under the toucher.
    /// </summary>
    private static void Touch(HingeJoint hinge, Component toucher)
    {
        Collider collider = Child(toucher, "Collider").gameObject.AddComponent<BoxCollider>();
        EngineHost.Send(hinge.GetComponent<MagLatchCollisionForwarder>(), "OnCollisionStay", new Collision { collider = collider });
    }

    [Fact]
    public void ModulPhysicalMagReleaseLatch_hinges_on_the_weapon_and_ejects_the_magazine_when_pushed()
    {
        ModularWeaponPartsAttachmentPoint point = Point("Latches", null);
        ModularClosedBoltWeapon weapon = Weapon(point);
        weapon.RootRigidbody = weapon.gameObject.AddComponent<Rigidbody>();
        weapon.Magazine = new GameObject("Mag").AddComponent<FVRFireArmMagazine>();
        weapon.gameObject.SetActive(true);
        ModularWeaponPart latchPart = Part<ModularWeaponPart>("Latches", "Paddle");
        latchPart.gameObject.AddComponent<ModulPhysicalMagReleaseLatch>();
        Child(latchPart, "Hinge", new Vector3(0f, -0.05f, 0f)).gameObject.AddComponent<HingeJoint>().anchor = new Vector3(0f, 0f, 0.01f);
        Part<ModularWeaponPart>("Latches", "Plain");

        HingeJoint hinge = weapon.ConfigureModularWeaponPart(point, "Paddle", false).GetComponentInChildren<HingeJoint>();
        Assert.Same(weapon.RootRigidbody, hinge.connectedBody);
        Assert.False(hinge.autoConfigureConnectedAnchor);
        // Point at (0, 0.1, 0.2), plus hinge at (0, -0.05, 0), plus anchor (0, 0, 0.01) gives (0,
        // 0.05, 0.21).
        Assert.Equal(new Vector3(0f, 0.05f, 0.21f), hinge.connectedAnchor);

        // The angle of -40 is past the threshold, but the magazine stays because the toucher is
        // not held.
        Touch(hinge, Toucher(false));
        hinge.angle = -40f;
        Step();
        Assert.NotNull(weapon.Magazine); // the toucher is not held

        Touch(hinge, Toucher(true));
        hinge.angle = -30f;
        Step();
        Assert.NotNull(weapon.Magazine); // not pushed past Threshold
        hinge.angle = -40f;
        Step();
        Assert.NotNull(weapon.Magazine); // pushed too long after the touch

        // A fresh held touch with the angle still at -40 ejects the magazine within one step.
        Touch(hinge, Toucher(true));
        Step();
        Assert.Null(weapon.Magazine);

        // Removing the latch part is expected to disconnect the hinge from the weapon's rigidbody.
        weapon.ConfigureModularWeaponPart(point, "Plain", false);
        Assert.Null(hinge.connectedBody);
    }

    [Fact]
    public void IntegratedAttachableFirearmAddon_links_the_underbarrel_gun_to_the_weapon_while_equipped()
    {
        ModularWeaponPartsAttachmentPoint point = Point("Underbarrels", null);
        ModularClosedBoltWeapon weapon = Weapon(point);
        weapon.gameObject.SetActive(true);
        ModularWeaponPart kit = Part<ModularWeaponPart>("Underbarrels", "M26");
        kit.gameObject.AddComponent<IntegratedAttachableFirearmAddon>();
        Transform launcher = Child(kit, "Launcher");
        launcher.gameObject.AddComponent<AttachableFirearmPhysicalObject>();
        Child(Child(launcher, "GripPose"), "Grip");
        Transform gun = Child(kit, "Gun");
        gun.gameObject.AddComponent<AttachableTubeFed>();
        // There are two muzzle-like children. The test expects MuzzlePos to be _Muzzle.
        Child(gun, "Barrel_muzzle_old");
        Child(gun, "_Muzzle");
        Child(gun, "RecoilHolder");
        Child(kit, "Foregrip").gameObject.AddComponent<AttachableFirearmInterface>();
        Part<ModularWeaponPart>("Underbarrels", "Plain");

        ModularWeaponPart attached = weapon.ConfigureModularWeaponPart(point, "M26", false);
        AttachableFirearm fa = attached.GetComponentInChildren<AttachableFirearm>();
        AttachableFirearmPhysicalObject physical = attached.GetComponentInChildren<AttachableFirearmPhysicalObject>();
        AttachableFirearmInterface grip = attached.GetComponentInChildren<AttachableFirearmInterface>();
        // Checks the cross links: the gun knows its physical object and foregrip, the physical
        // object knows the foregrip, and the foregrip knows both.
        Assert.Equal(new object[] { physical, grip, grip, fa, physical }, new object[] { fa.Attachment, fa.Interface, physical.AttachmentInterface, grip.FA, grip.Attachment });
        Assert.Equal(new[] { "GripPose", "_Muzzle", "RecoilHolder" }, new[] { physical.PoseOverride.name, fa.MuzzlePos.name, fa.RecoilingPoseHolder.name });
        Assert.Same(weapon, fa.OverrideFA);
        Assert.Same(fa, weapon.IntegratedAttachableFirearm);

        Step();
        int interactable = LayerMask.NameToLayer("Interactable");
        // After a frame, the physical object and all its children, inactive ones included, sit on
        // the Interactable layer along with the foregrip. The gun stays on layer 0.
        Assert.All(physical.GetComponentsInChildren<Transform>(true).Concat(new[] { grip.transform }), t => Assert.Equal(interactable, t.gameObject.layer));
        Assert.Equal(0, fa.gameObject.layer);

        // Set by hand so the next checks can confirm that detaching clears it.
        grip.OverrideFirearm = weapon;
        weapon.ConfigureModularWeaponPart(point, "Plain", false);
        Step();
        Assert.Null(fa.OverrideFA);
        Assert.Null(grip.OverrideFirearm);
        Assert.Null(weapon.IntegratedAttachableFirearm);
        Assert.True(physical == null, "the physical sub-gun is destroyed");
    }
}
