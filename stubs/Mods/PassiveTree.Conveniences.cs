// Stand-in for Path of Valheiman's crafting from nearby chests (PassiveTree.Conveniences) and its chest
// registry (PassiveTree.Registry): every container that wakes is registered and stays listed; the live
// chests within 20 m that the player may open count for crafting together with the bag, both counted at
// the world level as the game counts; ChestReport lists those chests for a spot.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Registry
    {
        public static List<Container> Chests = new List<Container>();
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPatchCategory("passivetree")]
    static class RegisterChest
    {
        static void Postfix(Container __instance) => Registry.Chests.Add(__instance);
    }

    public static class Conveniences
    {
        const float Range = 20f;

        static List<Container> Near(Vector3 p, long playerID) =>
            Registry.Chests.Where(c => c != null && (c.transform.position - p).magnitude <= Range && c.CheckAccess(playerID)).ToList();

        public static List<Container> Chests(Player player) => Near(player.transform.position, player.GetPlayerID());

        public static int InBoxes(string name, List<Container> chests) => chests.Sum(c => c.GetInventory().CountItems(name));

        public static int CountEverywhere(Player player, string name, List<Container> chests) =>
            player.GetInventory().CountItems(name) + InBoxes(name, chests);

        public static string ChestReport(Vector3 pos)
        {
            List<Container> near = Near(pos, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            return near.Count + " chest(s) count for crafting" + string.Concat(near.Select(c =>
                "; " + c.m_name + " at " + c.transform.position.ToString("F0") + " with " + c.GetInventory().NrOfItems() + " stack(s)"));
        }
    }
}
