/*
 * Tests the helper that joins a mountable underbarrel firearm to a host rifle, and the two audio
 * components that rebuild a swapped audio set around the firearm's first sounds. The constructor
 * builds each test's fixture: an inactive underbarrel object with weapon, recoil profile,
 * magazine, grip and a muzzle mount holding a suppressor, plus a rifle with a grip and a rail. The
 * helper is added while the object is inactive, so its setup waits until a test activates the
 * object. Tests advance frames with Step and then check fields, buzzes, recoils and heard shots.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

public class AttachableTests : EngineTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fixture freshly made
    /// by this constructor after the base class's reset.
    /// </summary>
    private readonly AttachableClosedBoltWeapon underbarrel;
    private readonly AttachableFirearmPhysicalObject physical;
    private readonly AttachableFirearmHelper helper;
    private readonly FVRFireArm host;
    private readonly FVRFireArmAttachmentMount muzzleMount, rail;
    private readonly Suppressor suppressor;

    /// <summary>An M203-like underbarrel gun with a suppressor on its muzzle mount, and a rifle with a rail to mount it on.</summary>
    public AttachableTests()
    {
        physical = Inactive<AttachableFirearmPhysicalObject>("M203");
        underbarrel = physical.gameObject.AddComponent<AttachableClosedBoltWeapon>();
        underbarrel.Attachment = physical;
        underbarrel.RecoilProfile = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        underbarrel.RecoilProfile.VerticalRotPerShot = 10f;
        // This cap is below the 10 per shot, so one shot is held at 9.5; that is why the
        // standalone shot below is expected between -9.5 and -9, not at -10.
        underbarrel.RecoilProfile.MaxVerticalRot = 9.5f;
        underbarrel.RecoilProfile.HorizontalRotPerShot = 2f;
        underbarrel.RecoilProfile.MaxHorizontalRot = 2f;
        underbarrel.RecoilProfile.ZLinearPerShot = 0.1f;
        // The cap is again under the per-shot step; the 0.06 asserted later equals this 0.05 plus
        // the 0.01 start z set on the next line.
        underbarrel.RecoilProfile.ZLinearMax = 0.05f;
        underbarrel.m_recoilPoseHolderLocalPosStart = new Vector3(0f, 0f, 0.01f);
        underbarrel.Magazine = new GameObject("Grenade").AddComponent<FVRFireArmMagazine>();
        underbarrel.HasBoltCatchButton = true;
        physical.AltGrip = Child(physical, "Grip").gameObject.AddComponent<FVRAlternateGrip>();
        muzzleMount = Child(physical, "MuzzleMount").gameObject.AddComponent<FVRFireArmAttachmentMount>();
        muzzleMount.MyObject = physical;
        suppressor = new GameObject("Suppressor").AddComponent<Suppressor>();
        suppressor.curMount = muzzleMount;
        // Only the suppressor has its curMount set to this mount, not the ghost; the first test
        // expects just the suppressor to remain, in both the list and the hash.
        Suppressor ghost = new GameObject("Ghost").AddComponent<Suppressor>();
        muzzleMount.AttachmentsList.AddRange(new FVRFireArmAttachment[] { ghost, suppressor });
        muzzleMount.AttachmentsHash.UnionWith(muzzleMount.AttachmentsList);
        helper = physical.gameObject.AddComponent<AttachableFirearmHelper>();

        host = new GameObject("Rifle").AddComponent<FVRFireArm>();
        host.AltGrip = Child(host, "Handguard").gameObject.AddComponent<FVRAlternateGrip>();
        rail = Child(host, "Rail").gameObject.AddComponent<FVRFireArmAttachmentMount>();
        rail.MyObject = host;
    }

    /// <summary>
    /// The time since the shot is zero for one frame and then one second; the tests expect each
    /// call to count as exactly one shot.
    /// </summary>
    private void Fire()
    {
        underbarrel.m_timeSinceFiredShot = 0f;
        Step();
        underbarrel.m_timeSinceFiredShot = 1f;
        Step();
    }

    [Fact]
    public void AttachableFirearmHelper_bridges_the_alt_grip_and_owns_its_muzzle_device()
    {
        // The suppressor starts registered on the host; one frame after mounting it is expected on
        // the underbarrel alone, with the host left with none.
        host.RegisterMuzzleDevice(suppressor);
        host.RegisterSuppressor(suppressor);
        physical.curMount = rail;
        physical.gameObject.SetActive(true);
        Step();

        Assert.Same(host, physical.AltGrip.PrimaryObject);
        Assert.Equal(new FVRFireArmAttachment[] { suppressor }, muzzleMount.AttachmentsList);
        Assert.Equal(new FVRFireArmAttachment[] { suppressor }, muzzleMount.AttachmentsHash);
        Assert.Equal(new MuzzleDevice[] { suppressor }, underbarrel.MuzzleDevices);
        Assert.Same(suppressor, underbarrel.CurrentSuppressor);
        Assert.Empty(host.MuzzleDevices);
        Assert.Null(host.CurrentSuppressor);

        // Unmounting and emptying the mount list should return the grip to the underbarrel and
        // drop its muzzle devices.
        physical.curMount = null;
        muzzleMount.AttachmentsList.Clear();
        Step();
        Assert.Same(physical, physical.AltGrip.PrimaryObject);
        Assert.Empty(underbarrel.MuzzleDevices);
        Assert.Null(underbarrel.CurrentSuppressor);
    }

    [Fact]
    public void AttachableFirearmHelper_holds_the_bolt_catch_and_releases_the_magazine_from_the_controller()
    {
        physical.gameObject.SetActive(true);
        FVRViveHand hand = Hand();
        hand.IsInStreamlinedMode = true;
        physical.BeginInteraction(hand);

        hand.Input.TouchpadPressed = true;
        // A y of 0.3 does not hold the bolt catch and 0.5 does, so the streamlined threshold lies
        // between the two.
        hand.Input.TouchpadAxes = new Vector2(0f, 0.3f);
        Step();
        Assert.False(underbarrel.IsBoltCatchButtonHeld);
        hand.Input.TouchpadAxes = new Vector2(0f, 0.5f);
        Step();
        Assert.True(underbarrel.IsBoltCatchButtonHeld);

        hand.Input.TouchpadDown = true;
        Step();
        Assert.NotNull(underbarrel.Magazine); // pressed up
        hand.IsInStreamlinedMode = false;
        // This press is atan(0.8/0.5), about 58 degrees from straight down, which is past 45; the
        // next, about 21 degrees, releases the magazine only once FixMagReleaseInput is true.
        hand.Input.TouchpadAxes = new Vector2(0.8f, -0.5f);
        Step();
        Assert.NotNull(underbarrel.Magazine); // classic: more than 45 degrees off down
        helper.FixMagReleaseInput = false;
        hand.Input.TouchpadAxes = new Vector2(0.3f, -0.8f);
        Step();
        Assert.NotNull(underbarrel.Magazine);
        helper.FixMagReleaseInput = true;
        Step();
        Assert.Null(underbarrel.Magazine);
    }

    [Fact]
    public void AttachableFirearmHelper_buzzes_recoils_and_reports_a_shot()
    {
        physical.curMount = rail;
        physical.gameObject.SetActive(true);
        // There is one hand on each of the underbarrel, its grip, the rifle and the rifle's grip,
        // and a mounted shot should buzz all four.
        FVRViveHand[] hands = { Hand(), Hand(), Hand(), Hand() };
        physical.BeginInteraction(hands[0]);
        physical.AltGrip.BeginInteraction(hands[1]);
        host.BeginInteraction(hands[2]);
        host.AltGrip.BeginInteraction(hands[3]);
        Step();

        Fire();
        Assert.All(hands, h => Assert.Equal(new[] { h.Buzzer.Buzz_GunShot }, h.Buzzes));
        // While the underbarrel is mounted, its recoil profile goes to the host and the host is
        // the shooter that is heard, so the underbarrel's own recoil stays zero.
        Assert.Equal(new[] { underbarrel.RecoilProfile }, host.RecoilsApplied);
        Assert.Equal(new[] { host }, GM.CurrentSceneSettings.ShotsHeard);
        Assert.Equal(0f, underbarrel.m_recoilX);

        physical.curMount = null;
        helper.StandaloneRecoilDirection = -1f;
        Fire();
        Assert.InRange(underbarrel.m_recoilX, -9.5f, -9f);
        Assert.InRange(underbarrel.m_recoilY, -2f, 2f);
        Assert.Equal(0.06f, underbarrel.m_recoilLinearZ, 5);
        // A standalone shot adds nothing for the host or the scene, and only the underbarrel's
        // hand buzzes a second time.
        Assert.Single(host.RecoilsApplied);
        Assert.Single(GM.CurrentSceneSettings.ShotsHeard);
        Assert.Equal(2, hands[0].Buzzes.Count);
        Assert.Single(hands[2].Buzzes);
    }

    [Fact]
    public void AttachableFirearmHelper_logs_a_missing_attachable_firearm()
    {
        new GameObject("Loose").AddComponent<AttachableFirearmHelper>();
        // Adding the helper to an active object runs its setup at once, so the error is already
        // logged.
        Assert.Contains("[AttachableFirearmHelper] Missing AttachableFirearm on GameObject or parents!", Errors);
    }

    /// <summary>
    /// The factory set has no MagazineOut, and the barrel set has no suppressed shot and no
    /// MagazineIn, so AssertEnforced can tell which set each field came from.
    /// </summary>
    private static FVRFirearmAudioSet AudioSet(string name)
    {
        FVRFirearmAudioSet set = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        set.name = name;
        set.Shots_Main = new AudioEvent();
        set.Shots_Suppressed = new AudioEvent();
        set.MagazineIn = new AudioEvent();
        return set;
    }

    private static FVRFirearmAudioSet BarrelSet()
    {
        FVRFirearmAudioSet set = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        set.name = "Barrel20";
        set.Shots_Main = new AudioEvent();
        set.MagazineOut = new AudioEvent();
        set.UsesTail_Main = true;
        set.TailPitchMod_Main = 0.8f;
        set.Loudness_Primary = 90f;
        return set;
    }

    /// <summary>
    /// The expected merge takes the barrel's name with _Enforced, its main shot, MagazineOut, tail
    /// and loudness, and the factory's suppressed shot and MagazineIn.
    /// </summary>
    private static void AssertEnforced(FVRFirearmAudioSet enforced, FVRFirearmAudioSet factory, FVRFirearmAudioSet barrel)
    {
        Assert.Equal("Barrel20_Enforced", enforced.name);
        Assert.Equal(new[] { barrel.Shots_Main, factory.Shots_Suppressed, factory.MagazineIn, barrel.MagazineOut },
            new[] { enforced.Shots_Main, enforced.Shots_Suppressed, enforced.MagazineIn, enforced.MagazineOut });
        Assert.Equal(new object[] { true, 0.8f, 90f }, new object[] { enforced.UsesTail_Main, enforced.TailPitchMod_Main, enforced.Loudness_Primary });
    }

    [Fact]
    public void AudioConsistencyAttachable_keeps_the_factory_handling_sounds_when_the_set_is_swapped()
    {
        FVRFirearmAudioSet factory = AudioSet("Factory");
        AttachableFirearm fa = Inactive<AttachableFirearm>("M26");
        fa.AudioClipSet = factory;
        AudioConsistencyAttachable consistency = fa.gameObject.AddComponent<AudioConsistencyAttachable>();
        fa.gameObject.SetActive(true);

        // Activation alone already swaps the set for a Factory_Enforced clone, unlike the enforcer
        // below.
        Assert.Equal("M26_BaseAudioVault", consistency.BaseHandlingAudioProfile.name);
        Assert.Same(factory.Shots_Suppressed, consistency.BaseHandlingAudioProfile.Shots_Suppressed);
        Assert.Equal("Factory_Enforced", fa.AudioClipSet.name);
        FVRFirearmAudioSet firstClone = fa.AudioClipSet;

        FVRFirearmAudioSet barrel = BarrelSet();
        fa.AudioClipSet = barrel;
        Step();
        AssertEnforced(fa.AudioClipSet, factory, barrel);
        FVRFirearmAudioSet enforced = fa.AudioClipSet;
        // Assigning the same barrel set again must keep the existing enforced object rather than
        // make a new clone.
        fa.AudioClipSet = barrel;
        Step();
        Assert.Same(enforced, fa.AudioClipSet);
        Assert.NotSame(firstClone, enforced);

        new GameObject("NoSet").AddComponent<AttachableFirearm>().gameObject.AddComponent<AudioConsistencyAttachable>();
        // Assert.Single also shows that none of the earlier steps logged a warning or an error.
        Assert.Single(Errors);
    }

    [Fact]
    public void AudioConsistencyEnforcer_keeps_the_factory_handling_sounds_when_the_set_is_swapped()
    {
        FVRFirearmAudioSet factory = AudioSet("Factory");
        FVRFireArm firearm = Inactive<FVRFireArm>("Rifle");
        firearm.AudioClipSet = factory;
        AudioConsistencyEnforcer enforcer = firearm.gameObject.AddComponent<AudioConsistencyEnforcer>();
        firearm.gameObject.SetActive(true);
        Step();

        // The enforcer leaves an unswapped set in place and keeps a separate copy of it.
        Assert.Same(factory, firearm.AudioClipSet);
        Assert.Equal("Rifle_BaseAudioVault", enforcer.BaseHandlingAudioProfile.name);
        Assert.NotSame(factory, enforcer.BaseHandlingAudioProfile);

        FVRFirearmAudioSet barrel = BarrelSet();
        firearm.AudioClipSet = barrel;
        Step();
        AssertEnforced(firearm.AudioClipSet, factory, barrel);

        new GameObject("NoSet").AddComponent<AudioConsistencyEnforcer>();
        Assert.Single(Errors);
    }
}
