// J03 cave render switch, J06 TranslateSingleId, J18 own cost, J19 teleport stall, J20 ghost trace,
// J21 census, J37 lookup cache, J38 global keys, J39 saves held in combat.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Turns dedup off for tests that count identical log lines. With dedup on, those counts
        /// would be capped at the dedup limit.
        /// </summary>
        const string NoDedup = "Log spam/DedupRepeatedLines=false";

        /// <summary>
        /// Creates a ZDO at the given position with the prefab's stable hash. The prefab need not
        /// be registered; the census test relies on this for Rock.
        /// </summary>
        static ZDO Zdo(string prefab, Vector3 at) => ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());

        static Localization Translations()
        {
            Localization.m_localizationSettings = new LocalizationSettings();
            // The CSV has a header of key and languages. "Bye, then" is quoted because it contains
            // a comma.
            Localization.m_localizationSettings.Localizations.Add(new TextAsset(
                "key,English,German\nhello,Hello,Hallo\nbye,\"Bye, then\",Tschuess\n"));
            Localization.instance.SetupLanguage("English");
            return Localization.instance;
        }

        static List<ZDO> Walk(string prefab, ref int index)
        {
            var list = new List<ZDO>();
            // GetAllZDOsWithPrefabIterative returns false until the walk is finished. The loop
            // therefore gathers page by page and leaves index where the walk ended.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index)) { }
            return list;
        }

        [Fact]
        public void J03_SubscriberWithoutRendererTakesTheOneOnItsObjectOrIsSkipped() => Sandbox.Run(() =>
        {
            World.Play();
            // t0 has its renderer before the subscriber is added. t1 never gets one. t2 gets its
            // renderer after the subscriber is added, yet SwitchAll still turns it off.
            var first = new GameObject("t0", typeof(MeshRenderer), typeof(RenderGroupSubscriber)).GetComponent<MeshRenderer>();
            new GameObject("t1", typeof(RenderGroupSubscriber));
            var late = new GameObject("t2", typeof(RenderGroupSubscriber)).AddComponent<MeshRenderer>();
            RenderGroupSubscriber.SwitchAll(false);
            Assert.False(first.enabled);
            Assert.False(late.enabled);
            Assert.Equal(1, World.Count("skipped a terrain piece without a renderer (t1)"));
        });

        [Fact]
        public void J06_LanguageCodeGivesItsColumn() => Sandbox.Run(() =>
        {
            World.Play();
            var loc = Translations();
            // The code "de" picks the German column, and the leading $ on the id is accepted.
            Assert.Equal("Hallo", loc.TranslateSingleId("$hello", "de"));
            Assert.Equal("Bye, then", loc.TranslateSingleId("bye", "en"));
        });

        [Fact]
        public void J06_NameAndUnknownLanguageAreParsedOnceUnknownFallsBackToCurrent() => Sandbox.Run(() =>
        {
            World.Play();
            var loc = Translations();
            loc.SetupLanguage("German");
            Assert.Equal("Hello", loc.TranslateSingleId("hello", "English"));
            // With German current, the unknown name "Klingon" falls back to German.
            Assert.Equal("Hallo", loc.TranslateSingleId("hello", "Klingon"));
            // The CSV gains a Klingon column after the first lookups. Yet " english", spaced and
            // lowercase, still maps to English with the old "Hello", and Klingon still falls back.
            // The not-found line appears once.
            Localization.m_localizationSettings.Localizations[0].text = "key,English,German,Klingon\nhello,Hi,Servus,nuqneH\n";
            Assert.Equal("Hello", loc.TranslateSingleId("$hello", " english"));
            Assert.Equal("Hallo", loc.TranslateSingleId("hello", "Klingon"));
            Assert.Equal(1, World.Count("Language 'Klingon' not found"));
        });

        [Fact]
        public void J18_OwnCostReportEveryFiveMinutes() => Sandbox.Run(() =>
        {
            World.Play("Diagnostics/OwnCostReport=true");
            for (int i = 0; i < 3; i++) Engine.Step(0.1f);
            // Three 0.1 s frames, then 1 s frames for 299 s: no report before the 5 min mark.
            Engine.Run(299f, 1f);
            Assert.Equal(0, World.Count("[Own cost]"));
            Engine.Run(2f, 1f);
            string line = World.Lines.Single(l => l.StartsWith("[Own cost]"));
            // Worked: the three 100 ms frames plus 300 one-second frames give 303 frames over 50
            // ms and 300 over 120 ms. The worst frame is 1000 ms.
            Assert.StartsWith("[Own cost] last 5 min: frames over 50 ms 303, over 120 ms 300, worst 1000 ms.", line);
            Assert.Contains(" merge drops ", line);
            Assert.Contains(" graphics ", line);
        });

        [Fact]
        public void J19_StalledTeleportNamesObjectsNotCreatedAndLogsTotal() => Sandbox.Run(() =>
        {
            var p = World.Play("Diagnostics/TeleportStallReport=true");
            Host.AddPrefab("Beech", typeof(ZNetView));
            Host.AddPrefab("Rock", typeof(ZNetView));
            var to = new Vector3(640, 0, 0);
            // Three objects sit at the target and none is created yet. The report names zone (10,
            // 0), lists all three as not created, and groups Beech with both of its positions.
            var zdos = new[] { Zdo("Beech", to), Zdo("Beech", to + Vector3.right), Zdo("Rock", to) };
            p.TeleportTo(to);
            Engine.Run(11f, 0.5f);
            string first = World.Lines.Single(l => l.StartsWith("[TeleportStall]"));
            Assert.Contains("zone (10, 0) NOT LOADED, objects in area 3, invalid prefab 0, NOT CREATED 3:", first);
            Assert.Contains("Beech x2 at (640, 0, 0) (641, 0, 0)", first);
            Assert.Contains("Rock x1", first);
            // The zone is marked loaded at 11 s. The report at 22 s then says the zone is loaded.
            ZoneSystem.instance.SetZoneLoaded(ZoneSystem.GetZone(to), true);
            Engine.Run(12f, 0.5f);
            Assert.Contains(World.Lines, l => l.StartsWith("[TeleportStall] 22 s") && l.Contains(" loaded,"));
            // Creating the objects lets the teleport finish within 2 s. The final line notes that
            // the zone loaded after 11 s.
            foreach (var z in zdos) ZNetScene.instance.CreateObject(z);
            Engine.Run(2f, 0.5f);
            Assert.Equal(to, p.transform.position);
            Assert.Contains(World.Lines, l => l.StartsWith("[TeleportStall] teleport finished after 2") && l.EndsWith("(target zone loaded: after 11 s)"));
        });

        [Fact]
        public void J20_GhostSpawnsAndEggHatchesAreTraced() => Sandbox.Run(() =>
        {
            World.Play("Diagnostics/GhostSpawnTrace=true", NoDedup);
            Engine.Run(2f);
            var ghost = Host.AddPrefab("vfx_ghost_spawn", typeof(ZNetView));
            var egg = Host.AddPrefab("Egg", typeof(ZNetView), typeof(EggHatch));
            egg.GetComponent<EggHatch>().m_spawnPrefab = Host.AddPrefab("Hen", typeof(ZNetView));
            Object.Instantiate(ghost, Vector3.zero, Quaternion.identity);
            Object.Instantiate(ghost, Vector3.zero, Quaternion.identity);
            Object.Instantiate(egg, Vector3.zero, Quaternion.identity).GetComponent<EggHatch>().Hatch();
            Assert.Equal(2, World.Count("[GhostTrace] vfx_ghost_spawn created at (0, 0, 0), stack:"));
            // One hatch of an Egg clone spawning a Hen is logged as hatch #1.
            Assert.Equal(1, World.Count("[GhostTrace] egg hatch #1: Egg(Clone) -> Hen at (0, 0, 0), owner 1001 (me)"));
        });

        [Fact]
        public void J20_StacksForTheFirstFiveThenCountsEggsOneToTwentyAndEveryHundredth() => Sandbox.Run(() =>
        {
            World.Play("Diagnostics/GhostSpawnTrace=true", NoDedup);
            Engine.Run(2f);
            var ghost = Host.AddPrefab("vfx_ghost_spawn", typeof(ZNetView));
            for (int i = 0; i < 7; i++) Object.Instantiate(ghost, Vector3.zero, Quaternion.identity);
            Engine.Run(11f);
            Object.Instantiate(ghost, Vector3.zero, Quaternion.identity);
            // Seven spawns give stack traces for only the first 5. The spawn after 11 s brings a
            // count line of 7 in the last 10 s.
            Assert.Equal(5, World.Count("stack:"));
            Assert.Equal(1, World.Count("vfx_ghost_spawn created 7 times in the last 10 s"));
            var egg = Host.AddPrefab("Egg", typeof(EggHatch));
            for (int i = 0; i < 200; i++) Object.Instantiate(egg, Vector3.zero, Quaternion.identity).GetComponent<EggHatch>().Hatch();
            // 200 hatches are logged as #1 to #20, plus #100 and #200, which makes 22 lines.
            Assert.Equal(22, World.Count("egg hatch #"));
            Assert.Equal(1, World.Count("egg hatch #20:"));
            Assert.Equal(1, World.Count("egg hatch #200:"));
        });

        [Fact]
        public void J21_CensusThirtySecondsAfterSpawn() => Sandbox.Run(() =>
        {
            World.Play("Diagnostics/WorldCensus=true");
            Host.AddPrefab("Beech", typeof(ZNetView));
            for (int i = 0; i < 3; i++) Zdo("Beech", Vector3.zero);
            Zdo("Rock", Vector3.zero);
            Zdo("Rock", Vector3.zero);
            // Nothing appears at 28 s. By 33 s there is one census.
            Engine.Run(28f);
            Assert.Equal(0, World.Count("[WorldCensus]"));
            Engine.Run(5f);
            string line = World.Lines.Single(l => l.StartsWith("[WorldCensus]"));
            Assert.StartsWith("[WorldCensus] 6 objects in the world, 3 kinds", line);
            // 3 Beech, 2 Rock and the player make 6 objects of 3 kinds. Rock isn't registered, so
            // it is listed by its hash.
            Assert.Contains("\n          3  Beech\n          2  unknown prefab " + "Rock".GetStableHashCode() + "\n          1  Player", line);
        });

        [Fact]
        public void J37_SecondLookupIsServedFromTheCache() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Zdo("Beech", Vector3.zero);
            Zdo("Beech", Vector3.one);
            int index = 0;
            // The first walk scans and ends at index 3 with 2 objects. The second, served from the
            // cache, returns the same 2 and leaves index at 0.
            Assert.Equal(2, Walk("Beech", ref index).Count);
            Assert.Equal(3, index);
            index = 0;
            Assert.Equal(2, Walk("Beech", ref index).Count);
            Assert.Equal(0, index);
        });

        [Fact]
        public void J37_OnlyMainThreadFirstPagesServedAndNewObjectsIncluded() => Sandbox.Run(() =>
        {
            World.Play("World objects/LookupCacheSeconds=30");
            Engine.Run(2f);
            var gone = Zdo("Beech", Vector3.zero);
            Zdo("Beech", Vector3.one);
            int index = 0;
            Walk("Beech", ref index);
            ZDOMan.instance.DestroyZDO(gone);
            Zdo("Beech", Vector3.up);
            ZDOMan.instance.AddPeerZDO(7, new ZPackage { Prefab = "Beech".GetStableHashCode() });
            index = 0;
            // "gone" is destroyed, then a new Beech and a peer's Beech arrive, so the cached first
            // page returns 3 with index left at 0. A walk from index 1 isn't served from the cache
            // and scans on to 4.
            Assert.Equal(3, Walk("Beech", ref index).Count);
            Assert.Equal(0, index);
            index = 1;
            Walk("Beech", ref index);
            Assert.Equal(4, index);
            // On another thread the cache isn't used either, so the walk ends at 4.
            var t = new Thread(() => { int i = 0; Walk("Beech", ref i); Assert.Equal(4, i); });
            t.Start();
            t.Join();
            // After 31 s, past the 30 s cache life, even a first-page walk scans again.
            Engine.Run(31f);
            index = 0;
            Walk("Beech", ref index);
            Assert.Equal(4, index);
        });

        [Fact]
        public void J38_KeyAlreadySetLowerCasedAndTrimmedIsNotSentAgain() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            ZoneSystem.instance.SetGlobalKey("defeated_troll");
            // " DEFEATED_Troll " lowers and trims to a key that is already set, so only two keys
            // are sent.
            ZoneSystem.instance.SetGlobalKey(" DEFEATED_Troll ");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.Equal(new[] { "defeated_troll", "defeated_eikthyr" }, ZoneSystem.instance.m_sentKeys);
        });

        [Fact]
        public void J39_SaveIsHeldNearAnAlertedEnemyAndDoneOnceCalm() => Sandbox.Run(() =>
        {
            World.Play();
            var near = new GameObject("Greyling", typeof(Character), typeof(MonsterAI));
            near.transform.position = new Vector3(10, 0, 0);
            var far = new GameObject("Troll", typeof(Character), typeof(MonsterAI));
            far.transform.position = new Vector3(100, 0, 0);
            // Only the Greyling at 10 m holds the save. The Troll at 100 m is alerted too, yet the
            // save proceeds once the Greyling calms.
            near.GetComponent<MonsterAI>().m_alerted = far.GetComponent<MonsterAI>().m_alerted = true;
            Engine.Run(2f);
            ZNet.instance.SaveWorld(false);
            Assert.Empty(ZNet.instance.m_saves);
            near.GetComponent<MonsterAI>().m_alerted = false;
            // After calming, the held save waits: there is nothing at 6 s, and it is done by 10 s.
            Engine.Run(6f);
            Assert.Empty(ZNet.instance.m_saves);
            Engine.Run(4f);
            Assert.Single(ZNet.instance.m_saves);
            Assert.Equal(1, World.Count("Held world save done now"));
        });

        [Fact]
        public void J39_ForcedSavesTheMenuAndLongHoldsPass() => Sandbox.Run(() =>
        {
            var p = World.Play("Saving/MaxHoldMinutes=1");
            Engine.Run(2f);
            p.Damage(10f);
            Engine.Run(2f);
            // Damage puts the player in combat. The forced save and the save made while the menu
            // is visible pass, making 2, and the save after the menu closes is held.
            ZNet.instance.Save(true, false, false);
            var menu = new GameObject("Menu").AddComponent<Menu>();
            menu.m_visible = true;
            ZNet.instance.SaveWorld(false);
            menu.m_visible = false;
            ZNet.instance.SaveWorld(false);
            Assert.Equal(2, ZNet.instance.m_saves.Count);
            // Damage every second for 61 s runs past MaxHoldMinutes = 1, and the count reaches 3.
            for (int i = 0; i < 61; i++) { p.Damage(1f); Engine.Run(1f); }
            ZNet.instance.SaveWorld(false);
            Assert.Equal(3, ZNet.instance.m_saves.Count);
        });
    }
}
