// Stand-in for the game H3VR (FistVR): interaction, hands and the game's frame. Plain: fields, and methods that
// make the plain state change or record what the game would do (a sound, a buzz, a shot heard).
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;
        public FVRViveHand m_hand;

        public virtual void Awake() { }
        public virtual void Poke(FVRViveHand hand) { }
        public virtual void SimpleInteraction(FVRViveHand hand) { }
        public virtual void BeginInteraction(FVRViveHand hand) { IsHeld = true; m_hand = hand; }
        public virtual void UpdateInteraction(FVRViveHand hand) { }
        public virtual void EndInteraction(FVRViveHand hand) { IsHeld = false; m_hand = null; }
        public virtual void FVRUpdate() { }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis { X, Y, Z }
        public enum InterpStyle { Translate, Rotation }

        public FVRAlternateGrip AltGrip;
        public FVRQuickBeltSlot QuickbeltSlot;
        public Rigidbody RootRigidbody;
        public bool IsAltHeld;
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
        public Collider[] m_colliders;
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public Transform PoseOverride;
    }

    public class FVRHapticBuzzProfile { }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_GunShot = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
    }

    /// <summary>The controller's state; the host sets it before a frame.</summary>
    public class HandInput
    {
        public bool TouchpadDown, TouchpadPressed, BYButtonDown, AXButtonDown, TriggerPressed;
        public Vector2 TouchpadAxes;
        public Vector3 Pos;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public bool IsInStreamlinedMode;
        public HandInput Input = new HandInput();
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        /// <summary>
        /// This stub only records the profile, and no controller vibration happens as it would in
        /// the game.
        /// </summary>
        public void Buzz(FVRHapticBuzzProfile profile) { Buzzes.Add(profile); }
    }

    /// <summary>The game manager: once a frame it runs FVRUpdate on every active interactive object, and
    /// UpdateInteraction on what a hand holds.</summary>
    public class GM : MonoBehaviour
    {
        public static FVRSceneSettings CurrentSceneSettings;

        private void Update()
        {
            foreach (FVRInteractiveObject o in FindObjectsOfType<FVRInteractiveObject>())
            {
                o.FVRUpdate();
                if (o.IsHeld && o.m_hand != null) o.UpdateInteraction(o.m_hand);
            }
        }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        public readonly List<FVRFireArm> ShotsHeard = new List<FVRFireArm>();
        public void OnShotFired(FVRFireArm firearm) { ShotsHeard.Add(firearm); }
    }

    public class AudioEvent { }

    public enum FVRPooledAudioType { Generic }

    public static class SM
    {
        public static readonly List<AudioEvent> PlayedCoreSounds = new List<AudioEvent>();
        public static readonly List<Vector3> PlayedCoreSoundPositions = new List<Vector3>();

        /// <summary>
        /// No sound plays here. The event and its position are only kept in these two lists, at
        /// matching indexes, for the host to read.
        /// </summary>
        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent audioEvent, Vector3 position)
        {
            PlayedCoreSounds.Add(audioEvent);
            PlayedCoreSoundPositions.Add(position);
        }
    }
}
