// Stand-in for Valheim Performance Optimizations (VPO, GUID dev.ontrigger.vpo): at start it hooks the main
// menu's start, where its installation check opens a 'not installed correctly' window when the native
// multi-draw plug-in GfxPluginMDI.dll is missing from the game's Plugins/x86_64 folder. The check runs once:
// it does nothing when it has already been done (_checked).
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceOptimizations
{
    [BepInPlugin("dev.ontrigger.vpo", "Valheim Performance Optimizations", "2.4.0")]
    public class VpoPlugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("dev.ontrigger.vpo").Patch(AccessTools.Method(typeof(FejdStartup), "Start"),
            prefix: new HarmonyMethod(typeof(InstallationCheck), nameof(InstallationCheck.Check)));
    }

    public static class InstallationCheck
    {
        static bool _checked;

        internal static void Check()
        {
            if (_checked) return;
            _checked = true;
            if (File.Exists(Path.Combine(Application.dataPath, "Plugins", "x86_64", "GfxPluginMDI.dll"))) return;
            Debug.LogError("VPO is not installed correctly: GfxPluginMDI.dll is missing.");
            GameObject.CreateUI("VPO not installed correctly");
        }
    }
}
