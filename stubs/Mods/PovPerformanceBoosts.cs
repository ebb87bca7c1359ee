// Stand-in for Path of Valheiman Performance Boosts: it takes over the equipment sheet's update and shows
// the character preview only while the sheet is unfolded. It binds the sheet's folded check as an instance
// getter, which Path of Valheiman does not have (its Folded is static), so the check stays unbound.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace PovPerformanceBoosts
{
    [BepInPlugin("pov.performanceboosts", "Path of Valheiman Performance Boosts", "2.3.7")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => UiAndHudGcGuardBridge.Bind();
        void Update() => UiAndHudGcGuardBridge.UpdateSheet();
    }

    public static class UiAndHudGcGuardBridge
    {
        static Func<object, bool> _invokeSheetFolded;

        internal static void Bind()
        {
            MethodInfo get = typeof(PassiveTree.Gear.Sheet).GetMethod("get_Folded", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (get != null) _invokeSheetFolded = sheet => (bool)get.Invoke(sheet, null);
        }

        /// <summary>With no folded check bound the sheet counts as unfolded.</summary>
        internal static void UpdateSheet()
        {
            GameObject portrait = PassiveTree.Gear.Sheet.portrait;
            if (portrait == null) return;
            bool folded = _invokeSheetFolded != null && _invokeSheetFolded(null);
            if (portrait.activeSelf == folded) portrait.SetActive(!folded);
        }
    }
}
