/*
 * Registers a BepInEx plugin that, on load, applies every Harmony patch in this assembly and then
 * hands the bundled asset files to the loaders. Asset paths are resolved against the folder that
 * holds this plugin's DLL.
 */
using BepInEx;
using FistVR;
using HarmonyLib;
using Sodalite.Api;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melvelin.ModulUnderbarrelM26MASS
{
    [BepInPlugin("Melvelin.ModulUnderbarrelM26MASS", "ModulUnderbarrelM26MASS", "1.0.0")]
    [BepInProcess("h3vr.exe")]
    [System.ComponentModel.Description("Built with MeatKit")]
    [BepInDependency("h3vr.otherloader", "1.3.0")]
    [BepInDependency("h3vr.cityrobo.ModularWorkshopManager", "1.0.0")]
    [BepInDependency("nrgill28.Sodalite", "1.4.2")]
    public class ModulUnderbarrelM26MASSPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept static so other code in this assembly can log through the plugin's logger once
        /// Awake has set it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Logger;
        private static readonly string BasePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        private void Awake()
        {
            Logger = base.Logger;
            LoadAssets();
        }

        private void LoadAssets()
        {
            // Patches are applied first, so they are in place before the asset calls below run.
            HarmonyLib.Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "Melvelin.ModulUnderbarrelM26MASS");
            OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "Melvelin.ModulUnderbarrelM26MASS", "", "", "modulunderbarrelm26_receiver", "");
            GameAPI.PreloadAllAssets(Path.Combine(BasePath, "mw_modulunderbarrelm26mass"));
        }
    }
}
