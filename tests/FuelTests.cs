// J25 AutomaticFuel container search cache, J26 fuel value for new shield generators, J27 shield
// generator report, J28 AutomaticFuel container list cleanup.
using System.Collections.Generic;
using System.Linq;
using AutomaticFuel;
using AutomaticFuel.Patches;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs in its own Sandbox and places chests and shield generators along the x axis.
    /// It lets simulated time pass, then reads the results from ZDOs, chest inventories,
    /// Configs.ContainerList and the World log.
    /// </summary>
    public class FuelTests
    {
        /// <summary>
        /// Looks the prefab up in the scene first, so repeated calls share one prefab; only a
        /// missing prefab is added with the given component types.
        /// </summary>
        static GameObject Prefab(string name, params System.Type[] types) => ZNetScene.instance.GetPrefab(name) ?? Host.AddPrefab(name, types);

        static ItemDrop Bone()
        {
            ItemDrop d = Prefab("BoneFragments", typeof(ItemDrop)).GetComponent<ItemDrop>();
            // Bones and the report assertions match on this name, so it must stay in step with
            // them.
            d.m_itemData.m_shared.m_name = "$item_bonefragments";
            d.m_itemData.m_shared.m_maxStackSize = 50;
            // Pointing the drop prefab back at itself lets cloned item data name its prefab, which
            // the report prints as "BoneFragments=$item_bonefragments".
            d.m_itemData.m_dropPrefab = d.gameObject;
            return d;
        }

        static Container Chest(float x, int bones = 0)
        {
            GameObject p = Prefab("piece_chest", typeof(ZNetView), typeof(Piece), typeof(BoxCollider), typeof(Container));
            Container c = Object.Instantiate(p, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            // Cloned so each chest gets its own stack instead of changing the prefab's item data.
            ItemDrop.ItemData it = Bone().m_itemData.Clone();
            it.m_stack = bones;
            // With the default of zero bones the chest stays empty, because a zero stack is never
            // added.
            if (bones > 0) c.GetInventory().AddItem(it);
            return c;
        }

        static ShieldGenerator Gen(float x)
        {
            GameObject p = Prefab("piece_shieldgenerator", typeof(ZNetView), typeof(ShieldGenerator));
            List<ItemDrop> burns = p.GetComponent<ShieldGenerator>().m_fuelItems;
            // The generator prefab is shared between calls, so bones are added as its fuel only on
            // the first call.
            if (burns.Count == 0) burns.Add(Bone());
            return Object.Instantiate(p, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<ShieldGenerator>();
        }

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Minus one means the ZDO holds no fuel value yet; the J26 and J27 tests rely on telling
        /// this apart from a saved zero.
        /// </summary>
        static float Fuel(Component c) => Zdo(c).GetFloat(ZDOVars.s_fuel, -1f);
        static int Bones(Container c) => c.GetInventory().CountItems("$item_bonefragments");
        /// <summary>
        /// Searches around a point on the x axis at height zero, where all the chests are placed.
        /// </summary>
        static List<Container> Near(float x, float range) => TastyUtils.GetNearbyContainers(new Vector3(x, 0f, 0f), range);

        [Fact]
        public void J25_RepeatedSearchWithinTheTtlIsAnsweredFromTheCache() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Container a = Chest(100f), b = Chest(104f);
            Assert.Equal(new[] { a, b }, Near(102f, 10f));
            Container c = Chest(106f);
            // After the first search the clock runs 4 s, still inside the 5 s lifetime, so the new
            // chest at 106 is not seen yet. After 1.5 s more, 5.5 s in all, the search runs again
            // and finds it.
            Engine.Run(4f);
            Assert.Equal(new[] { a, b }, Near(102f, 10f));
            Engine.Run(1.5f);
            Assert.Equal(new[] { a, b, c }, Near(102f, 10f));
            // The cache line is expected once per session, not once per search.
            Assert.Equal(1, World.Count("AutomaticFuel container search cache on (5 s)."));
        });

        [Fact]
        public void J25_CachedAnswerIsAFreshListWithoutDestroyedChestsKeyedByQuarterUnitsAndZeroTtlIsOff()
        {
            Sandbox.Run(() =>
            {
                World.Play();
                Engine.Run(2f);
                Container a = Chest(100f), b = Chest(104f);
                // Clearing the returned list must leave the cache intact, so each answer has to be
                // a new list.
                Near(102f, 10f).Clear();
                Object.Destroy(a.gameObject);
                Container c = Chest(106f);
                // The answer drops the destroyed chest a but still misses c, which shows it came
                // from the cache.
                Assert.Equal(new[] { b }, Near(102f, 10f));
                // 102.1 times four is 408.4 and 102 gives 408, so both searches share a key. 102.2
                // gives 408.8, which fits rounding to 409 and a fresh search that finds c.
                Assert.Equal(new[] { b }, Near(102.1f, 10f));
                Assert.Equal(new[] { b, c }, Near(102.2f, 10f));
                // A different range is a different key, so this search is fresh too.
                Assert.Equal(new[] { b, c }, Near(102f, 12f));
            });
            Sandbox.Run(() =>
            {
                // A lifetime of zero turns the cache off: the chest made after the first search is
                // found at once and the cache line is never logged.
                World.Play("AutomaticFuel/ContainerSearchCacheSeconds=0");
                Engine.Run(2f);
                Container a = Chest(100f);
                Near(102f, 10f);
                Container b = Chest(104f);
                Assert.Equal(new[] { a, b }, Near(102f, 10f));
                Assert.Equal(0, World.Count("container search cache on"));
            });
        }

        [Fact]
        public void J26_NewGeneratorsGetTheirDefaultFuelOnceAndAutomaticFuelFillsThem() => Sandbox.Run(() =>
        {
            World.Play();
            ShieldGenerator g1 = Gen(200f), g2 = Gen(300f);
            // Each chest holds 30 bones and sits 2 m from its generator.
            Container c1 = Chest(202f, 30), c2 = Chest(302f, 30);
            Engine.Run(3f);
            // Each generator ends at 20 and each chest loses 10 bones, which fits the default of
            // 10 (seen below) plus 10 taken from the chest.
            Assert.Equal(new[] { 20f, 20f }, new[] { Fuel(g1), Fuel(g2) });
            Assert.Equal(new[] { 20, 20 }, new[] { Bones(c1), Bones(c2) });
        });

        [Fact]
        public void J26_SavedZeroIsKeptAndANotOwnedGeneratorWaitsForItsOwner() => Sandbox.Run(() =>
        {
            World.Play();
            ShieldGenerator empty = Gen(200f), foreign = Gen(300f);
            // A saved zero is a real value and is kept; no chest is near, so nothing is added.
            Zdo(empty).Set(ZDOVars.s_fuel, 0f);
            // Owned by another peer id, so this side must not write the default yet.
            Zdo(foreign).SetOwner(2002L);
            Engine.Run(3f);
            Assert.Equal(0f, Fuel(empty));
            Assert.Equal(-1f, Fuel(foreign));
            foreign.GetComponent<ZNetView>().ClaimOwnership();
            Engine.Step();
            // Once owned locally the default of 10 appears within one step, and with no chest near
            // x 300 it stays at 10.
            Assert.Equal(10f, Fuel(foreign));
        });

        [Fact]
        public void J27_OneLineEveryTwentySecondsPerNotFullGeneratorNearby() => Sandbox.Run(() =>
        {
            // With the new-generator default off, unsaved generators still read minus one in the
            // report.
            World.Play("AutomaticFuel/ShieldGeneratorReport=true", "AutomaticFuel/FixNewShieldGenerators=false");
            // Generators at 10 and -20 are not full, the one at 60 is expected to be left out of
            // the report, and the one at 25 is set full at 20.
            Gen(10f); Gen(-20f); Gen(60f);
            Zdo(Gen(25f)).Set(ZDOVars.s_fuel, 20f);
            Chest(12f, 5);
            // A private chest whose creator is another id is expected to be listed as tracked but
            // not reachable.
            Container locked = Chest(14f);
            locked.m_privacy = Container.PrivacySetting.Private;
            Zdo(locked).Set("creator", 99L);
            Chest(-18f);
            // A ward of radius 1, owned by that same id, surrounds the chest at -18 and is
            // expected to block it.
            PrivateArea ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = new Vector3(-18f, 0f, 0f);
            ward.m_radius = 1f;
            ward.m_owner = 99L;
            // A chest known only as a ZDO, never instantiated, shows up as saved nearby but not
            // loaded, 6 m from the generator at 10.
            ZDOMan.instance.CreateNewZDO(new Vector3(16f, 0f, 0f), "piece_chest".GetStableHashCode());
            // 21 s covers one report cycle; after 20 s more, each of the two generators has a
            // second line, four in all.
            Engine.Run(21f);
            string[] lines = World.Lines.Where(l => l.StartsWith("Shield generator at")).ToArray();
            Assert.Equal(2, lines.Length);
            string near = lines.Single(l => l.StartsWith("Shield generator at (10, 0, 0): owner True, fuel -1/20, burns BoneFragments=$item_bonefragments"));
            Assert.Contains("in 10 m it finds 1: [piece_chest 2m fuel 5]", near);
            Assert.Contains("piece_chest 4.0m tracked NO-CHEST-ACCESS", near);
            Assert.Contains("chests saved nearby but not loaded: piece_chest 6.0m", near);
            string warded = lines.Single(l => l.StartsWith("Shield generator at (-20, 0, 0)"));
            Assert.Contains("it finds 0:", warded);
            Assert.Contains("piece_chest 2.0m tracked WARD-BLOCKS(player ward)", warded);
            Engine.Run(20f);
            Assert.Equal(4, World.Count("Shield generator at"));
        });

        [Fact]
        public void J28_DestroyedChestsLeaveTheListEveryTenSeconds() => Sandbox.Run(() =>
        {
            World.Play();
            Container a = Chest(100f), b = Chest(104f), c = Chest(108f);
            ZNetScene.instance.Destroy(a.gameObject);
            // 11 s leaves time for one cleanup of the 10 s cycle after chest a is destroyed.
            Engine.Run(11f);
            Assert.Equal(new[] { b, c }, Configs.ContainerList);
            Assert.Equal(1, World.Count("AutomaticFuel: removed 1 unloaded/duplicate containers from its list (2 left, 1 removed this session)."));
        });

        [Fact]
        public void J28_DuplicatesGoTooKeepingTheFirstAndOnlyTheFirstRemovalIsLogged() => Sandbox.Run(() =>
        {
            World.Play();
            Container a = Chest(100f), dead = Chest(104f), b = Chest(108f);
            // The list now holds a, dead, b, b, a, b. Cleanup keeps the first a and the first b,
            // and drops dead and the three repeats: four removals.
            Configs.ContainerList.AddRange(new[] { b, a, b });
            Object.Destroy(dead.gameObject);
            Engine.Run(11f);
            Assert.Equal(new[] { a, b }, Configs.ContainerList);
            // A repeat added later is dropped on the next cycle too, but no second log line
            // appears.
            Configs.ContainerList.Add(a);
            Engine.Run(10f);
            Assert.Equal(new[] { a, b }, Configs.ContainerList);
            Assert.Equal(1, World.Count("AutomaticFuel: removed"));
            Assert.Equal(1, World.Count("removed 4 unloaded/duplicate containers from its list (2 left, 4 removed this session)"));
        });
    }
}
