// Stand-in for the Use Equipment in Water plug-in: at its start it puts a prefix on Character.IsSwimming
// that walks the call stack on every call, and inside an equip call (Humanoid.UpdateEquipment or
// EquipItem) reports a swimming player as not swimming, so hand items can be used in water.
using System.Diagnostics;
using BepInEx;
using HarmonyLib;

namespace Use_Equipment_in_Water
{
    [BepInPlugin("useequipmentinwater", "Use Equipment in Water", "1.0.0")]
    public class UseEquipmentInWater : BaseUnityPlugin
    {
        void Awake() => new Harmony("useequipmentinwater").Patch(AccessTools.Method(typeof(Character), nameof(Character.IsSwimming)),
            prefix: new HarmonyMethod(typeof(UseEquipmentInWater), nameof(patchIsSwim)));

        public static bool patchIsSwim(Character __instance, ref bool __result, float ___m_swimTimer)
        {
            if (___m_swimTimer >= 0.5f || !__instance.IsPlayer()) return true;
            foreach (StackFrame f in new StackTrace().GetFrames())
            {
                string name = f.GetMethod()?.Name;
                if (name == "UpdateEquipment" || name == "EquipItem") { __result = false; return false; }
            }
            return true;
        }
    }
}
