// Stand-in for the Path of Valheiman plug-in (namespace PassiveTree): the plug-in object that applies its
// own Harmony patches at start. Its types live in the PassiveTree.*.cs files beside this one; each patch
// class there carries the category "passivetree".
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    [BepInPlugin("passivetree", "Path of Valheiman", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("passivetree").PatchCategory(typeof(Plugin).Assembly, "passivetree");
    }
}
