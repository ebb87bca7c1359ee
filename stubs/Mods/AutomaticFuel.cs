// Stand-in for the AutomaticFuel plug-in: it lists every chest that loads (and never drops unloaded ones),
// finds the listed chests within reach of a fuelable, and refuels shield generators from them, skipping a
// generator that has no saved fuel value.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AutomaticFuel
{
    [BepInPlugin("automaticfuel", "AutomaticFuel", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            Patches.Configs.smelterFuelRange = Config.Bind("General", "SmelterFuelRange", 10f, "How far from a fuelable chests are used.");
            new Harmony("automaticfuel").PatchCategory(typeof(Plugin).Assembly, "automaticfuel");
        }
    }

    public static class TastyUtils
    {
        /// <summary>The listed chests within range of the centre that the local player may open.</summary>
        public static List<Container> GetNearbyContainers(Vector3 center, float range)
        {
            List<Container> found = new List<Container>();
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            foreach (Container c in Patches.Configs.ContainerList)
                if (c != null && c.GetInventory() != null && Vector3.Distance(c.transform.position, center) <= range
                    && c.CheckAccess(me) && PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                    found.Add(c);
            return found;
        }
    }
}

namespace AutomaticFuel.Patches
{
    public static class Configs
    {
        public static BepInEx.Configuration.ConfigEntry<float> smelterFuelRange;
        public static List<Container> ContainerList = new List<Container>();
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPatchCategory("automaticfuel")]
    static class ContainerAwakePatch
    {
        static void Postfix(Container __instance) => Configs.ContainerList.Add(__instance);
    }

    /// <summary>Each update an owned generator below its maximum takes one fuel item from a chest in reach.</summary>
    [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
    [HarmonyPatchCategory("automaticfuel")]
    static class ShieldRefuelPatch
    {
        static void Postfix(ShieldGenerator __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
            if (fuel < 0f || fuel >= __instance.m_maxFuel) return;
            foreach (Container c in TastyUtils.GetNearbyContainers(__instance.transform.position, Configs.smelterFuelRange.Value))
                foreach (ItemDrop f in __instance.m_fuelItems)
                {
                    Inventory inv = c.GetInventory();
                    ItemDrop.ItemData it = inv.GetAllItems().Find(i => i.m_shared.m_name == f.m_itemData.m_shared.m_name && i.m_dropPrefab != null);
                    if (it == null) continue;
                    if (--it.m_stack <= 0) inv.RemoveItem(it);
                    nv.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
                    return;
                }
        }
    }
}
