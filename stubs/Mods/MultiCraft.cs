// Stand-in for the MultiCraft plug-in: its helper that counts how many of an item the local player has
// for crafting, from the bag alone and whatever the items' world level.
namespace MultiCraft
{
    public static class Helper
    {
        public static int GetAvailableItems(string itemName)
        {
            Player p = Player.m_localPlayer;
            return p == null ? 0 : p.GetInventory().CountItems(itemName, -1, false);
        }
    }
}
