// Stand-in for the game H3VR (FistVR): underbarrel (attachable) firearms. Plain: fields, and methods that make the
// plain state change the game would.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class AttachableFirearm : MonoBehaviour
    {
        public AttachableFirearmPhysicalObject Attachment;
        public AttachableFirearmInterface Interface;
        public FVRFireArm OverrideFA;
        public Transform MuzzlePos, RecoilingPoseHolder;
        public FVRFirearmAudioSet AudioClipSet;
        public FVRFireArmRecoilProfile RecoilProfile;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        public Suppressor CurrentSuppressor;
        public MuzzleBrake CurrentMuzzleBrake;
        public float m_recoilX, m_recoilY, m_recoilLinearZ;
        public Vector3 m_recoilPoseHolderLocalPosStart;

        public void RegisterMuzzleDevice(MuzzleDevice device) { if (!MuzzleDevices.Contains(device)) MuzzleDevices.Add(device); }
        public void DeRegisterMuzzleDevice(MuzzleDevice device) { MuzzleDevices.Remove(device); }
        public void RegisterSuppressor(Suppressor suppressor) { CurrentSuppressor = suppressor; }
        public void RegisterMuzzleBrake(MuzzleBrake brake) { CurrentMuzzleBrake = brake; }
        public FVRFireArmRecoilProfile GetRecoilProfile() { return RecoilProfile; }
    }

    public class AttachableClosedBoltWeapon : AttachableFirearm
    {
        public bool HasBoltCatchButton, IsBoltCatchButtonHeld;
        public float m_timeSinceFiredShot = 1f;
        public FVRFireArmMagazine Magazine;

        public void ReleaseMag() { Magazine = null; }
    }

    public class AttachableFirearmPhysicalObject : FVRFireArmAttachment
    {
        public AttachableFirearmInterface AttachmentInterface;
        public Transform PoseOverride, QBPoseOverride;
    }

    public class AttachableFirearmInterface : FVRInteractiveObject
    {
        public AttachableFirearm FA;
        public AttachableFirearmPhysicalObject Attachment;
        public FVRFireArm OverrideFirearm;
    }

    public class AttachableTubeFed : AttachableFirearm
    {
        public enum ShotgunMode { PumpMode, Automatic }

        public AttachableTubeFedBolt Bolt;
        public AttachableTubeFedFore Handle;
        public bool HasHandle = true;
        public Transform Trigger, Safety, StockPos;
        public bool HasTrigger, HasSafety, HasActiveShoulderStock;
        public float TriggerBreakThreshold = 0.6f, TriggerResetThreshold = 0.4f;
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FVRFireArmRecoilProfile RecoilProfileStocked;
        public bool UsesStockedRecoilProfile = true, UsesAnimatedCarrier = true, UsesMagazines, CanModeSwitch;
        public bool m_isHammerCocked;
        public ShotgunMode Mode;
        public FVRFireArmChamber Chamber;
        public MuzzleEffect[] MuzzleEffects;
        public Transform MagazineMountPos, MagazineEjectPos;
        public Transform CurrentMuzzle;

        /// <summary>Switches pump and automatic; a cocked hammer falls as the mode changes.</summary>
        public void ToggleMode()
        {
            if (!CanModeSwitch) return;
            Mode = Mode == ShotgunMode.PumpMode ? ShotgunMode.Automatic : ShotgunMode.PumpMode;
            m_isHammerCocked = false;
        }

        public void UpdateCurrentMuzzle() { CurrentMuzzle = MuzzlePos; }
    }

    public class AttachableTubeFedBolt : FVRInteractiveObject
    {
        public enum BoltPos { Forward, ForwardToMid, Locked, LockedToRear, Rear }

        public BoltPos CurPos;
        public float Speed_Forward = 5f, Speed_Rearward = -5f, SpringStiffness = 100f;
        public float m_curBoltSpeed;

        public void ImpartFiringImpulse() { m_curBoltSpeed = Speed_Rearward; }
    }

    public class AttachableTubeFedFore : FVRInteractiveObject
    {
        public enum BoltPos { Forward, ForwardToMid, Locked, LockedToRear, Rear }
        public BoltPos CurPos;
    }
}
