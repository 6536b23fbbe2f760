// Stand-in for the ModularWorkshop mod: a small working replacement. Parts groups, attachment points, and the
// work of putting a part on a point (ConfigureModularWeaponPart) for modular firearms and physical objects.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace ModularWorkshop
{
    public interface IPartFireArmRequirement
    {
        FVRFireArm FireArm { get; set; }
    }

    public interface IModularWeapon
    {
        ModularFVRFireArm GetModularFVRFireArm { get; }
        ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints { get; }
        List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints { get; }
        ModularWorkshopPlatform WorkshopPlatform { get; }
        string ModularBarrelPartsID { get; }
        string ModularHandguardPartsID { get; }
        string ModularStockPartsID { get; }
        ModularWeaponPart ConfigureModularWeaponPart(ModularWeaponPartsAttachmentPoint point, string partName, bool isRandomizing);
    }

    [Serializable]
    public class ModularWeaponPartsAttachmentPoint
    {
        public string ModularPartsGroupID;
        public Transform ModularPartPoint;
        public string SelectedModularWeaponPart;
        public bool IsPointDisabled;
    }

    public class ModularWorkshopPartsDefinition : ScriptableObject
    {
        public string ModularPartsGroupID;
        public string DisplayName;
        public List<GameObject> ModularPrefabs = new List<GameObject>();
    }

    public static class ModularWorkshopManager
    {
        public static Dictionary<string, ModularWorkshopPartsDefinition> ModularWorkshopPartsGroupsDictionary = new Dictionary<string, ModularWorkshopPartsDefinition>();

        /// <summary>Takes off the part at the point and puts the group's part of that name there; the caller raises PartAdded.</summary>
        internal static ModularWeaponPart ConfigurePart(FVRFireArm fireArm, List<ModularWeaponPartsAttachmentPoint> subPoints, ModularWeaponPartsAttachmentPoint point, string partName)
        {
            ModularWorkshopPartsDefinition group;
            if (point == null || point.ModularPartPoint == null || ModularWorkshopPartsGroupsDictionary == null
                || !ModularWorkshopPartsGroupsDictionary.TryGetValue(point.ModularPartsGroupID, out group)) return null;
            GameObject prefab = group.ModularPrefabs.Find(p => p != null && p.GetComponent<ModularWeaponPart>() != null && p.GetComponent<ModularWeaponPart>().Name == partName);
            if (prefab == null) return null;

            ModularWeaponPart old = point.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
            if (old != null)
            {
                old.DisablePart();
                UnityEngine.Object.Destroy(old.gameObject);
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, point.ModularPartPoint);
            instance.SetActive(true);
            ModularWeaponPart part = instance.GetComponent<ModularWeaponPart>();
            point.SelectedModularWeaponPart = partName;
            if (part.SubAttachmentPoints != null) subPoints.AddRange(part.SubAttachmentPoints);
            foreach (IPartFireArmRequirement requirement in instance.GetComponentsInChildren<IPartFireArmRequirement>(true)) requirement.FireArm = fireArm;
            return part;
        }

        internal static List<ModularWeaponPartsAttachmentPoint> SubPointsOf(Component part)
        {
            IModularWeapon weapon = part.GetComponentInParent(typeof(IModularWeapon)) as IModularWeapon;
            if (weapon != null) return weapon.SubAttachmentPoints;
            ModularFVRPhysicalObject physical = part.GetComponentInParent<ModularFVRPhysicalObject>();
            return physical != null ? physical.SubAttachmentPoints : null;
        }
    }

    public class ModularWeaponPart : MonoBehaviour
    {
        public string Name;
        public ModularWeaponPartsAttachmentPoint[] SubAttachmentPoints = new ModularWeaponPartsAttachmentPoint[0];

        /// <summary>Takes the part off its weapon: its firearm requirements are cleared, its sub-points leave the
        /// weapon, and it is deactivated.</summary>
        public void DisablePart()
        {
            foreach (IPartFireArmRequirement requirement in GetComponentsInChildren<IPartFireArmRequirement>(true)) requirement.FireArm = null;
            List<ModularWeaponPartsAttachmentPoint> weaponSubPoints = ModularWorkshopManager.SubPointsOf(this);
            if (weaponSubPoints != null)
            {
                foreach (ModularWeaponPart part in GetComponentsInChildren<ModularWeaponPart>(true))
                {
                    if (part.SubAttachmentPoints != null) foreach (ModularWeaponPartsAttachmentPoint p in part.SubAttachmentPoints) weaponSubPoints.Remove(p);
                }
            }
            gameObject.SetActive(false);
        }
    }

    [Serializable]
    public class ModularFVRFireArm
    {
        public FVRFireArm FireArm;
        public ModularWeaponPartsAttachmentPoint ModularBarrelAttachmentPoint, ModularHandguardAttachmentPoint, ModularStockAttachmentPoint;
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints = new ModularWeaponPartsAttachmentPoint[0];
        public List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints = new List<ModularWeaponPartsAttachmentPoint>();
        public bool WasUnvaulted;

        public event Action<ModularWeaponPartsAttachmentPoint, ModularWeaponPart> PartAdded;

        // The callers pass no saved sub-part or skin selections; none are kept here.
        public ModularWeaponPart ConfigureModularWeaponPart(ModularWeaponPartsAttachmentPoint point, string partName, bool isRandomizing = false,
            Dictionary<string, string> subPartSelections = null, Dictionary<string, string> skinSelections = null)
        {
            ModularWeaponPart part = ModularWorkshopManager.ConfigurePart(FireArm, SubAttachmentPoints, point, partName);
            if (part != null && PartAdded != null) PartAdded(point, part);
            return part;
        }
    }

    public class ModularFVRPhysicalObject : MonoBehaviour
    {
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints = new ModularWeaponPartsAttachmentPoint[0];
        public List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints = new List<ModularWeaponPartsAttachmentPoint>();
        public ModularWorkshopPlatform WorkshopPlatform;
        public bool WasUnvaulted;
        public string SkinPath;
        public Transform ReceiverSkinUIPoint;
        public OpenScripts2.TransformProxy ReceiverSkinUIPointProxy;

        public event Action<ModularWeaponPartsAttachmentPoint, ModularWeaponPart> PartAdded;

        // The callers pass no saved sub-part or skin selections; none are kept here.
        public ModularWeaponPart ConfigureModularWeaponPart(ModularWeaponPartsAttachmentPoint point, string partName, bool isRandomizing = false,
            Dictionary<string, string> subPartSelections = null, Dictionary<string, string> skinSelections = null)
        {
            ModularWeaponPart part = ModularWorkshopManager.ConfigurePart(GetComponentInParent<FVRFireArm>(), SubAttachmentPoints, point, partName);
            if (part != null && PartAdded != null) PartAdded(point, part);
            return part;
        }

        /// <summary>Records the skin UI point's current pose as its proxy.</summary>
        public void ConvertTransformsToProxies()
        {
            if (ReceiverSkinUIPoint != null) ReceiverSkinUIPointProxy = new OpenScripts2.TransformProxy(ReceiverSkinUIPoint);
        }
    }

    /// <summary>A modular closed bolt weapon, as the game's modular weapons are: IModularWeapon over a ModularFVRFireArm.</summary>
    public class ModularClosedBoltWeapon : ClosedBoltWeapon, IModularWeapon
    {
        public ModularFVRFireArm ModularFVRFireArm = new ModularFVRFireArm();
        public ModularWorkshopPlatform WorkshopPlatform { get; set; }

        public override void Awake()
        {
            base.Awake();
            ModularFVRFireArm.FireArm = this;
        }

        public ModularFVRFireArm GetModularFVRFireArm { get { return ModularFVRFireArm; } }
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints { get { return ModularFVRFireArm.ModularWeaponPartsAttachmentPoints; } }
        public List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints { get { return ModularFVRFireArm.SubAttachmentPoints; } }
        public string ModularBarrelPartsID { get { return GroupOf(ModularFVRFireArm.ModularBarrelAttachmentPoint); } }
        public string ModularHandguardPartsID { get { return GroupOf(ModularFVRFireArm.ModularHandguardAttachmentPoint); } }
        public string ModularStockPartsID { get { return GroupOf(ModularFVRFireArm.ModularStockAttachmentPoint); } }

        public ModularWeaponPart ConfigureModularWeaponPart(ModularWeaponPartsAttachmentPoint point, string partName, bool isRandomizing)
        {
            return ModularFVRFireArm.ConfigureModularWeaponPart(point, partName, isRandomizing);
        }

        private static string GroupOf(ModularWeaponPartsAttachmentPoint point) { return point != null ? point.ModularPartsGroupID : null; }
    }

    /// <summary>The workbench: it keeps one part-selection UI per attachment point.</summary>
    public class ModularWorkshopPlatform : MonoBehaviour
    {
        public FVRQuickBeltSlot QuickBeltSlot;
        public Transform AlignmentDirection;
        private readonly Dictionary<ModularWeaponPartsAttachmentPoint, ModularWorkshopUI> m_uis = new Dictionary<ModularWeaponPartsAttachmentPoint, ModularWorkshopUI>();

        public ModularWorkshopUI CreateUIForPoint(ModularWeaponPartsAttachmentPoint point, ModularWorkshopUI.EPartType partType)
        {
            RemoveUIFromPoint(point);
            GameObject go = new GameObject(point.ModularPartsGroupID + "_UI");
            if (point.ModularPartPoint != null) go.transform.SetParent(point.ModularPartPoint, false);
            ModularWorkshopUI ui = go.AddComponent<ModularWorkshopUI>();
            ui.Point = point;
            ui.PartType = partType;
            m_uis[point] = ui;
            return ui;
        }

        public void RemoveUIFromPoint(ModularWeaponPartsAttachmentPoint point)
        {
            ModularWorkshopUI ui;
            if (!m_uis.TryGetValue(point, out ui)) return;
            m_uis.Remove(point);
            if (ui != null) Destroy(ui.gameObject);
        }
    }

    public class ModularWorkshopUI : MonoBehaviour
    {
        public enum EPartType { Barrel, Rail, Stock, SubAttachment, Custom }
        public ModularWeaponPartsAttachmentPoint Point;
        public EPartType PartType;
    }
}
