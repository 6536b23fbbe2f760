// Stand-in for the game H3VR (FistVR): firearms, their parts, attachments and audio sets. Plain: fields, and
// methods that make the plain state change or record what the game would do (a sound, recoil).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FirearmAudioEventType { HandleUp, HandleBack, HandleForward, FireSelector }
    public enum FireArmRoundType { a12g_Shotgun, a20gauge }
    public enum FireArmMagazineType { mNone, m12GaugeBox, m20GaugeBox }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public AudioEvent Shots_Main, Shots_Suppressed, Shots_LowPressure;
        public AudioEvent MagazineIn, MagazineOut, MagazineInsertRound, MagazineEjectRound;
        public bool UsesTail_Main, UsesTail_Suppressed, UsesLowPressureSet;
        public float TailPitchMod_Main = 1f, TailPitchMod_Suppressed = 1f, TailPitchMod_LowPressure = 1f;
        public float Loudness_Primary = 150f, Loudness_OperationMult = 1f;
    }

    public class FVRFireArmRecoilProfile : ScriptableObject
    {
        public float VerticalRotPerShot, MaxVerticalRot, HorizontalRotPerShot, MaxHorizontalRot, ZLinearPerShot, ZLinearMax;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject { }

    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public bool IsFull, IsSpent;
        public FireArmRoundType RoundType;
    }

    public class MuzzleEffect
    {
        public Transform OverridePoint;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFirearmAudioSet AudioClipSet;
        public FVRFireArmMagazine Magazine;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        public Suppressor CurrentSuppressor;
        public MuzzleBrake CurrentMuzzleBrake;
        public AttachableFirearm IntegratedAttachableFirearm;

        public readonly List<FirearmAudioEventType> PlayedAudioEvents = new List<FirearmAudioEventType>();
        public readonly List<AudioEvent> PlayedHandlingAudio = new List<AudioEvent>();
        public readonly List<FVRFireArmRecoilProfile> RecoilsApplied = new List<FVRFireArmRecoilProfile>();

        /// <summary>
        /// Here the magazine reference is only cleared, while in the game the magazine also leaves
        /// the gun as a physical object.
        /// </summary>
        public void EjectMag(bool physicalRelease) { Magazine = null; }
        public void RegisterMuzzleDevice(MuzzleDevice device) { if (!MuzzleDevices.Contains(device)) MuzzleDevices.Add(device); }
        public void DeRegisterMuzzleDevice(MuzzleDevice device) { MuzzleDevices.Remove(device); }
        public void RegisterSuppressor(Suppressor suppressor) { CurrentSuppressor = suppressor; }
        public void RegisterMuzzleBrake(MuzzleBrake brake) { CurrentMuzzleBrake = brake; }

        /// <summary>
        /// The profile is only recorded here. No rotation or push reaches the gun, and the
        /// stabilization flags and scalar are ignored, unlike the game, where recoil moves the
        /// weapon.
        /// </summary>
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, FVRFireArmRecoilProfile profile, float scalar)
        {
            RecoilsApplied.Add(profile);
        }
        public bool IsTwoHandStabilized() { return AltGrip != null && AltGrip.IsHeld; }
        public bool IsForegripStabilized() { return AltGrip != null && AltGrip.IsHeld; }
        /// <summary>
        /// This stub always returns false, so recoil is never shoulder-stabilized here, unlike the
        /// game, where this check can be true.
        /// </summary>
        public bool IsShoulderStabilized() { return false; }

        public void SetIntegratedAttachableFirearm(AttachableFirearm firearm) { IntegratedAttachableFirearm = firearm; }
        public void PlayAudioAsHandling(AudioEvent audioEvent, Vector3 position) { PlayedHandlingAudio.Add(audioEvent); }
        /// <summary>
        /// Both audio calls only record the event and ignore position and pitch. No sound plays,
        /// unlike the game.
        /// </summary>
        public void PlayAudioEvent(FirearmAudioEventType eventType, float pitchMod) { PlayedAudioEvents.Add(eventType); }

        /// <summary>Moves or turns a part along one local axis.</summary>
        public void SetAnimatedComponent(Transform t, float value, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Translate ? t.localPosition : t.localEulerAngles;
            if (axis == Axis.X) v.x = value; else if (axis == Axis.Y) v.y = value; else v.z = value;
            if (interp == InterpStyle.Translate) t.localPosition = v; else t.localEulerAngles = v;
        }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public bool IsHandleHeld;
        public float HandleLerp;
        public void UpdateHandleHeldState(bool state, float lerp) { IsHandleHeld = state; HandleLerp = lerp; }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public enum FireSelectorModeType { Safe, Single, Burst, FullAuto, SuperFastBurst }

        [Serializable]
        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
            public int BurstAmount = 3;
            public bool ARStyleBurst;
            public float EngagementDelay;
        }

        public Vector3 EjectionSpeed, EjectionSpin;
        public FireSelectorMode[] FireSelector_Modes, FireSelector_Modes2;
        public bool HasTrigger;
        public Transform Trigger;
        public ClosedBolt Bolt;
        public bool IsHammerCocked;
        public int CamBurstResets;

        public void ResetCamBurst() { CamBurstResets++; }
    }

    public class ClosedBoltForeHandle : FVRInteractiveObject
    {
        public enum ForeHandleMode { Locked, Racking }
        public enum ForeHandlePos { Forward, Mid, Rear, Locked }

        public ClosedBoltWeapon Weapon;
        public ForeHandleMode Mode;
        public ForeHandlePos Pos;
        public Transform ForeHandlePoint_Locked, ForeHandlePoint_Forward, ForeHandlePoint_Rear;
        public AudioEvent AudEvent_ModeSwitch;
        public bool CanSwap = true;
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleRot { Up, Mid, Down }
        public BoltActionHandleRot HandleRot = BoltActionHandleRot.Down;
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public List<FVRFireArmAttachment> AttachmentsList = new List<FVRFireArmAttachment>();
        public HashSet<FVRFireArmAttachment> AttachmentsHash = new HashSet<FVRFireArmAttachment>();
        public FVRPhysicalObject MyObject;
        public bool HasAttachmentsOnIt;

        public void CheckStatus() { HasAttachmentsOnIt = AttachmentsList.Count > 0; }

        /// <summary>The mount at the bottom of a chain of attachments on attachments.</summary>
        public FVRFireArmAttachmentMount GetRootMount()
        {
            FVRFireArmAttachment onMount = MyObject as FVRFireArmAttachment;
            return onMount != null && onMount.curMount != null ? onMount.curMount.GetRootMount() : this;
        }
    }

    public class MuzzleDevice : FVRFireArmAttachment { }
    public class Suppressor : MuzzleDevice { }
    public class MuzzleBrake : MuzzleDevice { }
}
