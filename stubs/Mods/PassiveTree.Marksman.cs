// Stand-in for Path of Valheiman's Marksman effects (PassiveTree.Marksman): each cue has groups of effect
// prefabs (recipes); Show spawns the effects of the cue's groups (all of them, or one variant) at the spot,
// among them the networked vfx_ghost_spawn when the spectral archer appears, leaves or descends.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class Marksman
    {
        public enum Cue { Draw, Release, Hit, Crit, Mark, Volley, Rain, SpectreAppear, SpectreShot, SpectreLeave, Descend }

        public static Dictionary<Cue, string[][]> recipes = new Dictionary<Cue, string[][]>
        {
            { Cue.SpectreAppear, new[] { new[] { "vfx_ghost_spawn", "sfx_spectre" }, new[] { "vfx_spectre_glow" } } },
            { Cue.SpectreShot, new[] { new[] { "vfx_spectre_glow" } } },
            { Cue.SpectreLeave, new[] { new[] { "vfx_ghost_spawn" }, new[] { "sfx_spectre" } } },
            { Cue.Descend, new[] { new[] { "vfx_spectre_glow", "vfx_ghost_spawn" } } },
        };

        /// <summary>A variant below 0 shows every group; attach parents the effects to the given transform.</summary>
        public static void Show(Cue cue, Vector3 pos, Quaternion rot, Transform parent, float scale, int variant, bool attach)
        {
            if (ZNetScene.instance == null || !recipes.TryGetValue(cue, out string[][] groups)) return;
            for (int g = 0; g < groups.Length; g++)
            {
                if (variant >= 0 && g != variant) continue;
                foreach (string name in groups[g])
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;
                    GameObject fx = Object.Instantiate(prefab, pos, rot, attach ? parent : null);
                    fx.transform.localScale = Vector3.one * scale;
                }
            }
        }
    }
}
