// J31 merge dropped stacks, J32 merge floating cargo crates, J40 pack loot into graves by hotkey.
using System.Linq;
using Example;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DropsTests
    {
        /// <summary>
        /// Drops of one prefab share the name "$" plus the prefab and a max stack of 50, so only
        /// quality or what a test sets afterwards tells them apart; the prefab is registered on
        /// first use and reused after, and every drop is placed at height 0.1.
        /// </summary>
        static ItemDrop Drop(string prefab, int stack, float x, float z, int quality = 1)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab) ?? Host.AddPrefab(prefab, typeof(ZNetView), typeof(ItemDrop));
            var item = new ItemDrop.ItemData { m_quality = quality, m_dropPrefab = p };
            item.m_shared.m_name = "$" + prefab;
            item.m_shared.m_maxStackSize = 50;
            return ItemDrop.DropItem(item, stack, new Vector3(x, 0.1f, z), Quaternion.identity);
        }

        // A flat box collider: the terrain with its top at y = 0, or a building floor on it (top at 0.1).
        static void Floor(float x, float z, bool piece)
        {
            var go = new GameObject(piece ? "wood_floor" : "terrain");
            go.layer = LayerMask.NameToLayer(piece ? "piece" : "terrain");
            if (piece) go.AddComponent<Piece>();
            var c = go.AddComponent<BoxCollider>();
            c.size = new Vector3(piece ? 2f : 500f, 0.2f, piece ? 2f : 500f);
            // A floor is 2 by 2 around (x, z), so the one at x 40 lies under both Flint drops at
            // 40 and 40.5, while the 500-wide terrain lies under every drop in that test.
            go.transform.position = new Vector3(x, piece ? 0f : -0.1f, z);
        }

        /// <summary>
        /// The stack as stored in the object's ZDO; tests compare it with the item's own m_stack to
        /// see that both agree.
        /// </summary>
        static int Stack(ItemDrop d) => d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_stack);

        static Container Crate(float x, int w, int h, string key, int items)
        {
            GameObject p = ZNetScene.instance.GetPrefab("CargoCrate") ?? Host.AddPrefab("CargoCrate", typeof(ZNetView), typeof(Container));
            // Width and height go on the shared prefab before Instantiate, so the crate made next
            // starts with the size passed, and the next call sets it afresh.
            p.GetComponent<Container>().m_width = w;
            p.GetComponent<Container>().m_height = h;
            var c = Object.Instantiate(p, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            // A key is stored on the crate's ZDO and also added to WorldKeys.Keys, so tests can
            // see a key leave the set when its crate goes.
            if (key != null) { c.GetComponent<ZNetView>().GetZDO().Set("pt.salvage.k", key); WorldKeys.Keys.Add(key); }
            for (int i = 0; i < items; i++)
                c.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$salvage" + i + x } });
            return c;
        }

        static void CtrlG()
        {
            // G is released first so the press that follows is a new one even right after an
            // earlier CtrlG; one Engine.Step lets a frame see both keys held.
            Input.Release(KeyCode.G);
            Input.Press(KeyCode.LeftControl);
            Input.Press(KeyCode.G);
            Engine.Step();
        }

        static TombStone[] Graves() => Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);

        [Fact]
        public void J31_OwnedIdenticalStacksMergeUpToMaxStack() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Step();
            // Three stacks of 30 make 90 and merge up to the max of 50: one drop is gone and the
            // two left hold 50 and 40.
            ItemDrop[] d = { Drop("Wood", 30, 1f, 1f), Drop("Wood", 30, 1.5f, 1f), Drop("Wood", 30, 1f, 1.5f) };
            Engine.Run(2f);
            Assert.Equal(1, d.Count(x => x == null));
            Assert.Equal(new[] { 40, 50 }, d.Where(x => x != null).Select(Stack).OrderBy(n => n));
        });

        [Fact]
        public void J31_RadiusGrowsWithAgeUpToRadiusMax() => Sandbox.Run(() =>
        {
            World.Play("World drops/RadiusStart=1", "World drops/RadiusGrowPerMinute=2", "World drops/RadiusMax=3");
            ItemDrop a = Drop("Wood", 5, 0f, 0f), b = Drop("Wood", 5, 2.5f, 0f), c = Drop("Stone", 5, 0f, 10f), e = Drop("Stone", 5, 5f, 10f);
            // With a radius of 1 growing by 2 a minute, after 5 s it is about 1.17, less than the
            // 2.5 between a and b, so both remain.
            Engine.Run(5f);
            Assert.True(a != null && b != null);
            Engine.Run(60f, 0.5f);
            // By 65 s the radius has reached the cap of 3, so a and b merge into one; the Stone
            // drops, 5 apart, stay apart through 300 s more.
            Assert.True(a == null ^ b == null);
            Engine.Run(300f, 1f);
            Assert.True(c != null && e != null);
        });

        [Fact]
        public void J31_DifferentDataFishNeverTouchOnPiecesAndNotOwnedAreLeft() => Sandbox.Run(() =>
        {
            World.Play();
            Floor(0f, 0f, false);
            Floor(40f, 0f, true);
            Host.AddPrefab("Fish1", typeof(ZNetView), typeof(ItemDrop), typeof(Fish));
            // Each pair lies half a unit apart and must stay apart: Wood of quality 1 and 2, Resin
            // with different pt.rune data, Fish1 drops carrying a Fish, Flint on the piece floor,
            // and Stone with SetOwner(77) on one drop.
            ItemDrop[] left =
            {
                Drop("Wood", 5, 0f, 0f), Drop("Wood", 5, 0.5f, 0f, 2),
                Drop("Resin", 5, 10f, 0f), Drop("Resin", 5, 10.5f, 0f),
                Drop("Fish1", 1, 20f, 0f), Drop("Fish1", 1, 20.5f, 0f),
                Drop("SeaWeed", 1, 30f, 0f), Drop("SeaWeed", 1, 30.5f, 0f),
                Drop("Flint", 1, 40f, 0f), Drop("Flint", 1, 40.5f, 0f),
                Drop("Stone", 1, 50f, 0f), Drop("Stone", 1, 50.5f, 0f),
            };
            left[3].m_itemData.m_customData["pt.rune"] = "fire";
            left[2].m_itemData.m_customData["pt.rune"] = "ice";
            left[11].GetComponent<ZNetView>().GetZDO().SetOwner(77);
            // Nothing sets the Coal pair apart, so exactly one of the two must remain.
            ItemDrop m1 = Drop("Coal", 5, 60f, 0f), m2 = Drop("Coal", 5, 60.5f, 0f);
            Engine.Run(3f);
            Assert.True(m1 == null ^ m2 == null);
            Assert.All(left, x => Assert.True(x != null));
            // Matching ZDO and item stacks show that no kept drop was partly merged.
            Assert.All(left, x => Assert.Equal(x.m_itemData.m_stack, Stack(x)));
        });

        [Fact]
        public void J32_NearbyCratesPourIntoTheBusiestAndEmptiedOnesGoWithTheirKey() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            // a (3 items) and b (2 items), 4 apart, merge into a as the busier one; far is 30
            // away, used is open and foreign has owner 77, so those three keep their 1 item.
            Container a = Crate(0f, 4, 2, "wreck1", 3), b = Crate(4f, 4, 2, "wreck2", 2), far = Crate(30f, 4, 2, "wreck3", 1),
                used = Crate(-2f, 4, 2, null, 1), foreign = Crate(2f, 4, 2, null, 1);
            used.m_inUse = true;
            foreign.GetComponent<ZNetView>().GetZDO().SetOwner(77);
            Engine.Run(4f);
            Assert.True(b == null);
            Assert.Equal(5, a.GetInventory().NrOfItems());
            Assert.All(new[] { far, used, foreign }, c => Assert.Equal(1, c.GetInventory().NrOfItems()));
            // The emptied b is destroyed and its key wreck2 leaves WorldKeys, while wreck1 and
            // wreck3 stay with their crates.
            Assert.Equal(new[] { "wreck1", "wreck3" }, WorldKeys.Keys.OrderBy(k => k));
            Assert.Contains(World.Lines, l => l == "Cargo crates merged: 1");
        });

        [Fact]
        public void J32_CrateGrowsToAtMostEightRowsWithItsHeightSaved() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            // a (1 wide, 5 rows, 5 items) is busier than b (4 items); a grows from 5 rows to the
            // cap of 8, takes 3 of b's items, and b keeps 1 item and its key.
            Container a = Crate(0f, 1, 5, null, 5), b = Crate(2f, 4, 1, "wreck2", 4);
            Engine.Run(4f);
            Assert.Equal(8, a.GetComponent<ZNetView>().GetZDO().GetInt("pt.salvage.h"));
            Assert.Equal(8, a.m_height);
            Assert.Equal(8, a.GetInventory().GetHeight());
            Assert.Equal(8, a.GetInventory().NrOfItems());
            Assert.True(b != null);
            Assert.Equal(1, b.GetInventory().NrOfItems());
            Assert.Contains("wreck2", WorldKeys.Keys);
        });

        [Fact]
        public void J40_CtrlGPacksOwnedDropsIntoAGraveWithAPin() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            // The two Wood stacks of 30 repack as 50 and 10 beside the Stone 10 in one grave; the
            // lone stack of 3, Resin's, lands in the grave with the lower x.
            ItemDrop[] d = { Drop("Wood", 30, 5f, 5f), Drop("Wood", 30, 10f, 5f), Drop("Stone", 10, 15f, 5f), Drop("Resin", 3, -10f, 5f) };
            // foreign has owner 77 and far lies 250 away; both stay on the ground.
            ItemDrop foreign = Drop("Flint", 2, 20f, 5f), far = Drop("Flint", 2, 250f, 5f);
            foreign.GetComponent<ZNetView>().GetZDO().SetOwner(77);
            CtrlG();
            Assert.All(d, x => Assert.True(x == null));
            Assert.True(foreign != null && far != null);
            TombStone[] graves = Graves().OrderBy(t => t.transform.position.x).ToArray();
            Assert.Equal(2, graves.Length);
            Assert.Equal(3, graves[0].GetComponent<Container>().GetInventory().GetAllItems().Single().m_stack);
            TombStone g = graves[1];
            Assert.Equal("Лут", g.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_ownerName, ""));
            // A packed grave carries an owner name and the sf.grave flag, the same flag the next
            // test sets on graves it builds by hand.
            Assert.True(g.GetComponent<ZNetView>().GetZDO().GetBool("sf.grave"));
            Assert.Equal(new[] { 10, 50, 10 }, g.GetComponent<Container>().GetInventory().GetAllItems().Select(i => i.m_stack));
            Assert.Equal("Center: Упаковано стаков: 4, новых могил: 2", MessageHud.instance.m_shown.Last());
            // There is one map pin per grave, at the grave's position.
            Assert.Equal(graves.Select(t => t.transform.position), Minimap.instance.GetPins().Select(p => p.m_pos).OrderBy(v => v.x));
        });

        [Fact]
        public void J40_HalfEmptyGravesAreFilledBeforeANewOne() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Container[] old = new Container[2];
            for (int n = 0; n < 2; n++)
            {
                // Two flagged graves are built straight from ZDOs with 10 and 5 items; loading
                // them already gives two pins.
                ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(5f + n, 0f, 5f), "Player_tombstone".GetStableHashCode());
                z.Set("sf.grave", true);
                old[n] = ZNetScene.instance.CreateObject(z).GetComponent<Container>();
                for (int i = 0; i < 10 - 5 * n; i++) old[n].GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$bone" + n + i } });
            }
            Assert.Equal(2, Minimap.instance.GetPins().Count);
            Drop("Wood", 30, 8f, 8f);
            CtrlG();
            Container g = Assert.Single(Graves()).GetComponent<Container>();
            // Both part-filled graves merge into one and the Wood stack goes in too: 10 + 5 + 1 =
            // 16 items, no new grave and one pin left.
            Assert.Equal(16, g.GetInventory().NrOfItems());
            Assert.Equal("Center: Упаковано стаков: 1, новых могил: 0, слито неполных могил: 1", MessageHud.instance.m_shown.Last());
            Assert.Single(Minimap.instance.GetPins());
        });

        [Fact]
        public void J40_NoPackWhileAMenuIsOpen() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            ItemDrop d = Drop("Wood", 30, 5f, 5f);
            var ui = new GameObject("ui");
            Console con = ui.AddComponent<Console>();
            TextInput text = ui.AddComponent<TextInput>();
            Menu menu = ui.AddComponent<Menu>();
            Chat chat = ui.AddComponent<Chat>();
            // Each of the six open states (console, text input, menu, chat focus, inventory and
            // the large map) must block the hotkey on its own.
            System.Action<bool>[] menus =
            {
                on => con.m_visible = on, on => text.m_visible = on, on => menu.m_visible = on, on => chat.m_focus = on,
                on => InventoryGui.instance.m_visible = on,
                on => Minimap.instance.SetMapMode(on ? Minimap.MapMode.Large : Minimap.MapMode.Small),
            };
            foreach (var open in menus)
            {
                open(true);
                CtrlG();
                open(false);
                Assert.True(d != null);
            }
            // No message at all shows that a blocked press did nothing; once everything is closed,
            // the same press packs.
            Assert.Empty(MessageHud.instance.m_shown);
            CtrlG();
            Assert.True(d == null);
        });

        [Fact]
        public void J40_GravePinHidesOnTheLargeMapAndGoesWithTheGrave() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Drop("Wood", 30, 5f, 5f);
            CtrlG();
            Engine.Step();
            Minimap.PinData pin = Minimap.instance.GetPins().Single();
            GameObject marker = pin.m_uiElement.gameObject;
            Assert.True(marker.activeSelf);
            // The marker is hidden while the large map is open and shown again on the small one,
            // each after a step.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Engine.Step();
            Assert.False(marker.activeSelf);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Engine.Step();
            Assert.True(marker.activeSelf);
            // Destroying the grave through ZNetScene removes its pin and destroys the marker, so
            // the marker compares equal to null.
            ZNetScene.instance.Destroy(Graves().Single().gameObject);
            Assert.Empty(Minimap.instance.GetPins());
            Assert.True(marker == null);
        });
    }
}
