// Stand-in for the ModularWorkshop mod: the part types whose fields ModularAttachableTubeFed reads.
using FistVR;
using OpenScripts2;
using UnityEngine;

namespace ModularWorkshop
{
    public class ModularBarrel : ModularWeaponPart
    {
        public Transform MuzzlePosition;
        public bool ChangesFireArmRoundType, ChangesMagazineType, ChangesMagazineMountPoint, ChangesRecoilProfile, ChangesAudioSet;
        public FireArmRoundType CustomRoundType;
        public FireArmMagazineType CustomMagazineType;
        public Transform CustomMagMountPoint, CustomMagEjectPoint;
        public FVRFireArmRecoilProfile CustomRecoilProfile, CustomRecoilProfileStocked;
        public FVRFirearmAudioSet CustomAudioSet;
    }

    public class ModularBarrelExtension : MonoBehaviour
    {
        public bool ChangesMuzzlePosition;
        public Transform MuzzlePosition;
        public bool ChangesFireArmRoundType, ChangesMagazineType, ChangesMagazineMountPoint, ChangesRecoilProfile, ChangesAudioSet;
        public FireArmRoundType CustomRoundType;
        public FireArmMagazineType CustomMagazineType;
        public Transform CustomMagMountPoint, CustomMagEjectPoint;
        public FVRFireArmRecoilProfile CustomRecoilProfile, CustomRecoilProfileStocked;
        public FVRFirearmAudioSet CustomAudioSet;
    }

    public class ModularHandguard : ModularWeaponPart
    {
        public enum EColliderType { Sphere, Capsule, Box }
        public bool ActsLikeForeGrip;
        public TransformProxy ForeGripTransformProxy;
        public EColliderType ColliderType;
        public OpenScripts2_BasePlugin.Axis ColliderAxis;
        public Vector3 TriggerCenter, TriggerSize;
    }

    public class ModularStock : ModularWeaponPart
    {
        public Transform StockPoint;
        public bool ActsLikeStock;
    }

    public class ModularStockExtension : MonoBehaviour
    {
        public Transform StockPoint;
        public bool ActsLikeStock;
    }

    public class FirearmModificationAddon : MonoBehaviour
    {
        public Transform Trigger, FireSelector;
        public bool ChangesTriggerThresholds, AdjustsFireRate;
        public float TriggerThreshold, TriggerReset, BoltSpeed_Forward, BoltSpeed_Rearward, BoltSpringStiffness;
    }
}
