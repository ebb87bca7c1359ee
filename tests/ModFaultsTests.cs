// J02 GfxPluginMDI / VPO warning, J07 UseEquipmentInWater, J08 MultiCraft count, J11 buried chest,
// J12 spectre effects, J17 PoV chest report, J41 cooking credit.
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters;
using UnityEngine;
using Xunit;
using Cue = PassiveTree.Marksman.Cue;

namespace Tests
{
    public class ModFaultsTests
    {
        /// <summary>
        /// Where the J02 tests expect the plug-in DLL: under the data path in Plugins/x86_64. Menu
        /// writes text here to model a copy that is already present, and the tests then check
        /// whether a file exists here.
        /// </summary>
        static string Dll => Path.Combine(Application.dataPath, "Plugins", "x86_64", "GfxPluginMDI.dll");
        /// <summary>
        /// True while any scene object has exactly the warning window's name. Every call scans all
        /// scene objects, unsorted.
        /// </summary>
        static bool VpoWindow => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Any(g => g.name == "VPO not installed correctly");

        // Boots, then opens the main menu on that player, with the DLL already there (its text) or not (null).
        static void Menu(bool mods, RuntimePlatform platform, string present, params string[] settings)
        {
            // World.Start runs first. The platform is set and the DLL written before OpenMainMenu,
            // so whatever runs when the menu opens sees both the platform and the file as the test
            // arranged them.
            World.Start(mods, settings);
            Application.platform = platform;
            if (present != null) { Directory.CreateDirectory(Path.GetDirectoryName(Dll)); File.WriteAllText(Dll, present); }
            Host.OpenMainMenu();
        }

        /// <summary>
        /// The nested initializer on m_shared assigns into the shared data the new item already
        /// holds; it does not replace that object. The stack size of 50 is set alongside the name.
        /// </summary>
        static ItemDrop.ItemData Item(string name, int n, int level = 0) =>
            new ItemDrop.ItemData { m_stack = n, m_worldLevel = level, m_shared = { m_name = name, m_maxStackSize = 50 } };

        /// <summary>
        /// Chests sit on the x axis only. The tests choose x to put a chest near (5 or 6) or far
        /// away (60).
        /// </summary>
        static Container Chest(float x, string name, int n, int level = 0)
        {
            var c = new GameObject("chest").AddComponent<Container>();
            c.transform.position = new Vector3(x, 0, 0);
            c.GetInventory().AddItem(Item(name, n, level));
            return c;
        }

        // A buried chest whose lid top is at y = 10, with the height map and the terrain surface above it at x.
        static TreasureMapCache Buried(float x, float map, float ground)
        {
            var t = new GameObject("TreasureChest").AddComponent<TreasureMapCache>();
            // A y of 9.6 puts the chest's origin 0.4 below the lid top of 10 named above. That 10
            // is the figure the heights in the J11 tests are measured against.
            t.transform.position = new Vector3(x, 9.6f, 0);
            t.m_mapHeight = map;
            // NaN means no terrain block at all. J11 uses this to put a collider from another
            // layer above the chest instead.
            if (!float.IsNaN(ground)) Block(x, ground, "terrain");
            return t;
        }

        static void Block(float x, float top, string layer)
        {
            var g = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
            // The 2 m box is centred at top - 1, so its upper face lies exactly at top. For
            // example, ground = 10.05 gives a surface 0.05 above the lid.
            g.transform.position = new Vector3(x, top - 1f, 0);
            g.AddComponent<BoxCollider>().size = new Vector3(2, 2, 2);
        }

        /// <summary>
        /// Counts every object whose name ends in (Clone), the suffix Unity gives instantiated
        /// copies.
        /// </summary>
        static int Fx() => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(g => g.name.EndsWith("(Clone)"));

        // Shows the cues now; the number of effect objects spawned.
        static int Show(params Cue[] cues)
        {
            // Subtracting the count taken before the cues makes the result independent of clones
            // already in the scene.
            int before = Fx();
            foreach (Cue c in cues) Marksman.Show(c, Vector3.zero, Quaternion.identity, null, 1f, -1, false);
            return Fx() - before;
        }

        [Fact]
        public void J02_MissingDllIsPutInPlaceAndVposWindowStaysShut() => Sandbox.Run(() =>
        {
            // Mods on, a Windows player, no file present. The expected outcome is the file
            // written, no warning window, and exactly one log line saying it was put in place.
            Menu(true, RuntimePlatform.WindowsPlayer, null);
            Assert.True(File.Exists(Dll));
            Assert.False(VpoWindow);
            Assert.Equal(1, World.Count("GfxPluginMDI.dll was missing and has been put into"));
        });

        [Fact]
        public void J02_NeverOverwritesAndActsOnlyOnWindowsWithVpo()
        {
            Sandbox.Run(() =>
            {
                // The existing file holds "own copy", and the same text must still be there
                // afterwards, which shows it was not overwritten.
                Menu(true, RuntimePlatform.WindowsPlayer, "own copy");
                Assert.Equal("own copy", File.ReadAllText(Dll));
                Assert.Equal(1, World.Count("GfxPluginMDI.dll is in place"));
                Assert.False(VpoWindow);
            });
            Sandbox.Run(() =>
            {
                // With mods off, no file is written and the log reports that VPO is not installed.
                Menu(false, RuntimePlatform.WindowsPlayer, null);
                Assert.False(File.Exists(Dll));
                Assert.Equal(1, World.Count("VPO is not installed, nothing to do"));
            });
            // Left missing (another platform, or installing off): VPO's check counts as done, its window stays shut.
            Sandbox.Run(() =>
            {
                // The mods are on, but a Linux player leaves the file missing. Even so, the window
                // must not appear.
                Menu(true, RuntimePlatform.LinuxPlayer, null);
                Assert.False(File.Exists(Dll));
                Assert.False(VpoWindow);
                Assert.Equal(1, World.Count("window is suppressed"));
            });
            Sandbox.Run(() =>
            {
                // Same platform as the first case, but InstallGfxPluginMDI is false. The file
                // stays missing and the window still stays shut.
                Menu(true, RuntimePlatform.WindowsPlayer, null, "Valheim Performance Optimizations/InstallGfxPluginMDI=false");
                Assert.False(File.Exists(Dll));
                Assert.False(VpoWindow);
            });
        }

        [Fact]
        public void J07_SlowSwimPatchIsReplacedAndASwimmerKeepsHisWeapon() => Sandbox.Run(() =>
        {
            Player p = World.Play();
            Engine.Run(1f);
            // After a second of running, Character.IsSwimming must carry exactly one prefix,
            // FastIsSwim. Any other prefix left on it fails the sequence comparison.
            var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "IsSwimming")).Prefixes;
            Assert.Equal(new[] { "FastIsSwim" }, prefixes.Select(x => x.PatchMethod.Name));
            // A swim timer of 0.2 counts as swimming. The other J07 test shows that 0.7 does not.
            p.SetSwimTimer(0.2f);
            Assert.True(p.EquipItem(Item("$item_sword", 1)));
            var npc = new GameObject("npc").AddComponent<Humanoid>();
            Assert.True(npc.EquipItem(Item("$item_club", 1)));
            npc.SetSwimTimer(0.2f);
            // After one step, both swim at 0.2. The player still holds the sword, while the plain
            // Humanoid has lost its club.
            Engine.Step();
            Assert.NotNull(p.m_rightItem);
            Assert.Null(npc.m_rightItem);
            Assert.True(p.IsSwimming());
        });

        [Fact]
        public void J07_SwimTimerInsideAndOutsideEquipCalls() => Sandbox.Run(() =>
        {
            Player p = World.Play();
            Engine.Run(1f);
            p.SetSwimTimer(0.7f);
            Assert.False(p.IsSwimming());
            // EquipItem(null) throws. The following lines check that the throw left nothing behind
            // that changes the result of IsSwimming.
            Assert.Throws<NullReferenceException>(() => p.EquipItem(null));
            p.SetSwimTimer(0.2f);
            Assert.True(p.IsSwimming());   // the equip call that threw left no depth behind
            Assert.True(p.EquipItem(Item("$item_sword", 1)));
            var npc = new GameObject("npc").AddComponent<Humanoid>();
            npc.SetSwimTimer(0.2f);
            // A swimming NPC can't equip at all, unlike the swimming player two lines above.
            Assert.False(npc.EquipItem(Item("$item_club", 1)));
        });

        [Fact]
        public void J08_MultiCraftCountsBagAndNearbyChests() => Sandbox.Run(() =>
        {
            Player p = World.Play();
            p.GetInventory().AddItem(Item("$item_wood", 3));
            Chest(5f, "$item_wood", 5);
            Chest(60f, "$item_wood", 7);
            // Before any time passes, only the bag's 3 wood count. After 6 s, the chest at 5 is
            // included (3 + 5 = 8), while the chest at 60 never adds its 7.
            Assert.Equal(3, MultiCraft.Helper.GetAvailableItems("$item_wood"));
            Engine.Run(6f);
            Assert.Equal(8, MultiCraft.Helper.GetAvailableItems("$item_wood"));
        });

        [Fact]
        public void J08_CountIsNeverLowered() => Sandbox.Run(() =>
        {
            Player p = World.Play();
            Engine.Run(6f);
            // Both the world level and the chest's stone are at level 1. CountEverywhere over p's
            // chests returns 2, yet GetAvailableItems still gives 4, the bag's stones: the larger
            // figure stands.
            Game.m_worldLevel = 1;
            p.GetInventory().AddItem(Item("$item_stone", 4));
            Chest(5f, "$item_stone", 2, 1);
            Assert.Equal(2, Conveniences.CountEverywhere(p, "$item_stone", Conveniences.Chests(p)));
            Assert.Equal(4, MultiCraft.Helper.GetAvailableItems("$item_stone"));
        });

        [Fact]
        public void J11_BuriedChestCountsAsDugOutOnceTheTerrainAboveIsGone() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(1f);
            // Both chests have map height 11. At x = 0 the terrain is at 10.05, 0.05 above the
            // lid, so that chest counts as dug out. At x = 20 the terrain is a full metre above
            // the lid.
            TreasureMapCache dug = Buried(0f, 11f, 10.05f), buried = Buried(20f, 11f, 11f);
            Assert.True(dug.Exposed());
            Assert.False(buried.Exposed());
            // Destroying every collider removes the terrain over the second chest, after which it
            // also reports exposed.
            foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(c.gameObject);
            Assert.True(buried.Exposed());
        });

        [Fact]
        public void J11_TerrainWithin012mOfTheLidCountsAsOpen() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(1f);
            // Worked bound: 10.1 is 0.1 above the lid, within 0.12, so the chest is open. 10.2 is
            // 0.2 above, so it is not.
            Assert.True(Buried(0f, 11f, 10.1f).Exposed());
            Assert.False(Buried(10f, 11f, 10.2f).Exposed());
            // A map height of 9 is below the lid top of 10, so the chest counts as open even with
            // terrain at 12.
            Assert.True(Buried(20f, 9f, 12f).Exposed());   // open by the map stays open
            TreasureMapCache underPiece = Buried(30f, 11f, float.NaN);
            // A block on the piece layer over a chest that has no terrain above it does not stop
            // it from counting as exposed.
            Block(30f, 12f, "piece");
            Assert.True(underPiece.Exposed());
        });

        [Fact]
        public void J12_GhostSpawnIsRemovedAndSpectreCuesAreThrottled() => Sandbox.Run(() =>
        {
            World.Play();
            foreach (string fx in new[] { "vfx_ghost_spawn", "sfx_spectre", "vfx_spectre_glow" }) Host.AddPrefab(fx);
            Engine.Run(1f);
            // Flattening the recipes' values twice reaches the prefab names. After a second of
            // running, none of them may be vfx_ghost_spawn.
            Assert.DoesNotContain(Marksman.recipes.Values.SelectMany(g => g).SelectMany(g => g), n => n == "vfx_ghost_spawn");
            Assert.Equal(2, Show(Cue.SpectreAppear, Cue.SpectreAppear));
            Assert.Equal(1, World.Count("removed vfx_ghost_spawn from 3 effect group(s), throttle on"));
        });

        [Fact]
        public void J12_EachThrottledCueAtMostOncePer025s() => Sandbox.Run(() =>
        {
            World.Play();
            foreach (string fx in new[] { "vfx_ghost_spawn", "sfx_spectre", "vfx_spectre_glow" }) Host.AddPrefab(fx);
            Engine.Run(1f);
            // Worked sum: the first pair of SpectreAppear cues gives 2, and the last line shows
            // that one SpectreAppear spawns 2 on its own. Each pair of Leave and Descend gives 1,
            // and the pair of Shot gives 2.
            Assert.Equal(2 + 1 + 1 + 2, Show(Cue.SpectreAppear, Cue.SpectreAppear, Cue.SpectreLeave, Cue.SpectreLeave,
                Cue.Descend, Cue.Descend, Cue.SpectreShot, Cue.SpectreShot));
            // 0.2 s later is still inside the 0.25 s window, so none of the three throttled cues
            // spawns anything.
            Engine.Step(0.2f);
            Assert.Equal(0, Show(Cue.SpectreAppear, Cue.SpectreLeave, Cue.Descend));
            // Another 0.1 s makes 0.3 s since the first show, which is past 0.25, so SpectreAppear
            // spawns its 2 objects again.
            Engine.Step(0.1f);
            Assert.Equal(2, Show(Cue.SpectreAppear));
        });

        [Fact]
        public void J17_ChestReportWhileTheInventoryIsOpenAtMostEvery20s() => Sandbox.Run(() =>
        {
            World.Play("Diagnostics/PovChestReport=true");
            Chest(5f, "$item_wood", 5);
            // A second chest is made and destroyed at once. This is why the expected report has 2
            // registry entries with 1 alive.
            UnityEngine.Object.Destroy(Chest(6f, "$item_wood", 1).gameObject);
            Engine.Run(3f);
            // The inventory is open for 25 s, then closed for 30 s, and exactly two reports are
            // expected. This fits one report per 20 s only while the inventory is open.
            InventoryGui.instance.Show();
            Engine.Run(25f);
            InventoryGui.instance.Hide();
            Engine.Run(30f);
            Assert.Equal(2, World.Count("[ChestDiag]"));
            string line = World.Lines.First(l => l.StartsWith("[ChestDiag]"));
            Assert.Contains("PoV: 1 chest(s) count for crafting; Chest at (5, 0, 0) with 1 stack(s) | PoV registry 2 (1 alive, 1 within 30 m)", line);
            Assert.Contains("$item_wood in chests within 40 m: 5, counted by world level 5 (item world level 0..0), PoV 5", line);
        });

        [Fact]
        public void J41_RepeatedCookingCreditIsSwallowed() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(1f);
            // There is no assertion. The test passes only if none of the four calls, each item
            // credited twice, throws out of Listen.
            foreach (string item in new[] { "fish", "fish", "meat", "meat" }) Credit.Listen(item, 1L);
        });

        [Fact]
        public void J41_AnyOtherExceptionStillPasses() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(1f);
            // A null item must still raise ArgumentNullException, so only the repeated credit is
            // swallowed.
            Assert.Throws<ArgumentNullException>(() => Credit.Listen(null, 1L));
        });
    }
}
