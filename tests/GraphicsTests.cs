// J22 quiver glow, J29 smoke cap and lifetime, J33 particle simplification, J34 off-screen pause,
// J35 quality settings and cull distances, J36 small decor culling.
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test sets keys through World.Play or Enter and lets the engine run. It then checks
    /// particle systems, smoke puffs, quality settings, camera cull distances and LOD groups.
    /// </summary>
    public class GraphicsTests
    {
        // A world whose scene holds the loaded prefabs before the player spawns.
        static void Enter(Action<ZNetScene> load, params string[] settings)
        {
            World.Start(settings);
            Host.OpenMainMenu();
            // The load callback adds prefabs while the world is entered; the LOD tests read their
            // results right after Enter without running the engine.
            Host.EnterWorld(default, load);
        }

        // A prefab with one particle system per count given (the first on the root, the others on children).
        static GameObject Fx(string name, params int[] max)
        {
            GameObject root = GameObject.CreatePrefab(name);
            for (int i = 0; i < max.Length; i++)
            {
                GameObject go = root;
                // Each extra system gets its own prefab, parented under the root, so
                // GetComponentsInChildren finds every system.
                if (i > 0) { go = GameObject.CreatePrefab(name + i); go.transform.SetParent(root.transform); }
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Every system starts with emission 10 over time and 4 over distance, with
                // collision and lights on, so the tests can see each value scaled or switched off.
                var m = ps.main; m.maxParticles = max[i];
                var e = ps.emission; e.rateOverTimeMultiplier = 10f; e.rateOverDistanceMultiplier = 4f;
                var c = ps.collision; c.enabled = true;
                var l = ps.lights; l.enabled = true;
            }
            return root;
        }
        static ParticleSystem[] Systems(ZNetScene s) =>
            s.m_prefabs.Concat(s.m_nonNetViewPrefabs).Distinct().SelectMany(p => p.GetComponentsInChildren<ParticleSystem>(true)).ToArray();

        // A child of the owner holding a glowing arrow: particles with their renderer, a light, a trail and a line.
        static GameObject Ammo(Component owner, string name)
        {
            var ammo = new GameObject(name);
            ammo.transform.SetParent(owner.transform);
            var glow = new GameObject("glow");
            glow.transform.SetParent(ammo.transform);
            glow.AddComponent<ParticleSystem>();
            // The ParticleSystemRenderer, TrailRenderer and LineRenderer are the three Renderers.
            // With the Light and the particle system's playing and emission states they make the
            // six an untouched object counts, as the torch shows.
            glow.AddComponent<ParticleSystemRenderer>();
            glow.AddComponent<Light>();
            ammo.AddComponent<TrailRenderer>();
            ammo.AddComponent<LineRenderer>();
            return ammo;
        }
        // How many of those six still glow.
        static int Glowing(GameObject go) =>
            go.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled) + go.GetComponentsInChildren<Light>(true).Count(l => l.enabled)
            + go.GetComponentsInChildren<ParticleSystem>(true).Sum(p => (p.isPlaying ? 1 : 0) + (p.emission.enabled ? 1 : 0));

        // Spawners letting out a puff every 0.5 s, the puff prefab living ttl seconds.
        static void Chimneys(int n, float ttl)
        {
            GameObject puff = GameObject.CreatePrefab("smoke");
            puff.AddComponent<Smoke>().m_ttl = ttl;
            // Every chimney spawns the same puff prefab, so the ttl set here applies to all puffs.
            for (int i = 0; i < n; i++) new GameObject("chimney" + i).AddComponent<SmokeSpawner>().m_smokePrefab = puff;
        }

        // A decor prefab with a renderer on its root and on a child.
        static GameObject Decor(string name, params float[] lods)
        {
            GameObject go = GameObject.CreatePrefab(name), leaf = GameObject.CreatePrefab("leaf");
            leaf.transform.SetParent(go.transform);
            Renderer[] r = { go.AddComponent<MeshRenderer>(), leaf.AddComponent<MeshRenderer>() };
            // Every LOD level lists both renderers. With no heights given, no LODGroup is added,
            // which Heights reports as null.
            if (lods.Length > 0) go.AddComponent<LODGroup>().SetLODs(lods.Select(h => new LOD(h, r)).ToArray());
            return go;
        }
        static float[] Heights(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<LODGroup>()?.GetLODs().Select(l => l.screenRelativeTransitionHeight).ToArray();

        [Fact]
        public void J22_GlowInTheLocalQuiverIsSwitchedOff() => Sandbox.Run(() =>
        {
            Player me = World.Play();
            // Only the children named "ammo ..." are expected to go dark; the torch keeps all six
            // glow sources.
            GameObject a = Ammo(me, "ammo arrow_poison"), b = Ammo(me, "ammo arrow_fire"), torch = Ammo(me, "torch");
            // The inactive arrow is still checked, because Glowing also searches inactive
            // children.
            b.SetActive(false);
            Engine.Run(1f);
            Assert.Equal(0, Glowing(a) + Glowing(b));
            Assert.Equal(6, Glowing(torch));
        });

        [Fact]
        public void J22_OtherPlayersQuiversOnlyWithAlsoOtherPlayers() => Sandbox.Run(() =>
        {
            Player me = World.Play();
            // A second Player from the prefab acts as the other player, placed at Vector3.one.
            Player other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.one, Quaternion.identity).GetComponent<Player>();
            GameObject mine = Ammo(me, "ammo a"), theirs = Ammo(other, "ammo a"), theirs2 = Ammo(other, "ammo b");
            Engine.Run(1f);
            Assert.Equal(0, Glowing(mine));
            // Both of the other player's quivers keep all twelve sources while AlsoOtherPlayers is
            // off.
            Assert.Equal(12, Glowing(theirs) + Glowing(theirs2));
            World.Setting<bool>("Quiver", "AlsoOtherPlayers").Value = true;
            Engine.Run(1f);
            Assert.Equal(0, Glowing(theirs) + Glowing(theirs2));
        });

        [Fact]
        public void J29_LiveSmokeStaysUnderTheCapAndNewPuffsLiveScaled() => Sandbox.Run(() =>
        {
            World.Play("Smoke/MaxSmokePuffs=6", "Smoke/LifetimeScale=0.5");
            Chimneys(3, 20f);
            // Each 0.1 s step checks that the live count never passes the cap of 6.
            for (int i = 0; i < 50; i++) { Engine.Step(0.1f); Assert.True(Smoke.GetTotalSmoke() <= 6); }
            Smoke[] all = UnityEngine.Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None);
            Assert.True(all.Length > 6);
            Assert.Equal(6, Smoke.GetTotalSmoke());
            // More than six puffs exist, so the extra ones do not count as live, and each ttl of
            // 20 is scaled by 0.5 to 10.
            Assert.All(all, s => Assert.Equal(10f, s.m_ttl));
        });

        [Fact]
        public void J29_OldestPuffsFadeFirstWhenTheCapIsHit() => Sandbox.Run(() =>
        {
            World.Play("Smoke/MaxSmokePuffs=3");
            Chimneys(2, 60f);
            // Two chimneys over 1.5 s make six puffs against a cap of 3; the first three found are
            // expected to be fading and the rest not.
            for (int i = 0; i < 3; i++) Engine.Step(0.5f);
            Smoke[] all = UnityEngine.Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None);
            Assert.Equal(new[] { true, true, true, false, false, false }, all.Select(s => s.IsFading()));
            // No LifetimeScale key is set here, so the ttl of 60 is unchanged.
            Assert.All(all, s => Assert.Equal(60f, s.m_ttl));
        });

        [Fact]
        public void J33_PrefabParticlesAreScaledCappedAndPaused() => Sandbox.Run(() =>
        {
            Enter(s => { s.m_prefabs.Add(Fx("fx_fire", 1000, 500)); s.m_nonNetViewPrefabs.Add(Fx("fx_sparks", 250, 1)); });
            Engine.Run(1f);
            ParticleSystem[] all = Systems(ZNetScene.instance);
            // The order is fx_fire's root and child, then fx_sparks. The counts fit the 0.6 scale
            // seen in the emission rates (10 to 6, 4 to 2.4): 500 to 300 and 250 to 150, 1000 held
            // at 400, and 1 kept at 1.
            Assert.Equal(new[] { 400, 300, 150, 1 }, all.Select(p => p.main.maxParticles));
            Assert.All(all, p =>
            {
                Assert.Equal(6f, p.emission.rateOverTimeMultiplier, 3);
                Assert.Equal(2.4f, p.emission.rateOverDistanceMultiplier, 3);
                Assert.True(p.collision.enabled);
                // By default lights go off and collision stays on.
                Assert.False(p.lights.enabled);
                Assert.Equal(ParticleSystemCullingMode.Pause, p.main.cullingMode);
            });
        });

        [Fact]
        public void J33_ScaleIsClampedAndCountsStayAboveZeroWithoutCap() => Sandbox.Run(() =>
        {
            // 20000 becoming 1000 fits the 0.01 scale being raised to 0.05. 10 times that is 0.5,
            // kept at 1, and a cap of 0 applies no cap.
            Enter(s => s.m_prefabs.Add(Fx("fx_rain", 20000, 10)), "Particles/AmountScale=0.01", "Particles/MaxParticlesCap=0");
            Engine.Run(1f);
            Assert.Equal(new[] { 1000, 1 }, Systems(ZNetScene.instance).Select(p => p.main.maxParticles));
        });

        [Fact]
        public void J33_CollisionAndLightsOffOnlyWhenTheirKeysSaySo() => Sandbox.Run(() =>
        {
            // Each key is the opposite of its default, so collision goes off, lights stay on and
            // culling stays Automatic.
            Enter(s => s.m_prefabs.Add(Fx("fx_hit", 100, 100)), "Particles/NoCollision=true", "Particles/NoParticleLights=false", "Particles/PauseOffscreen=false");
            Engine.Run(1f);
            Assert.All(Systems(ZNetScene.instance), p =>
            {
                Assert.False(p.collision.enabled);
                Assert.True(p.lights.enabled);
                Assert.Equal(ParticleSystemCullingMode.Automatic, p.main.cullingMode);
            });
        });

        [Fact]
        public void J33_DoneOncePerWorldAndOncePerPrefab() => Sandbox.Run(() =>
        {
            // The same prefab sits in both lists and 30 s pass, yet it is scaled only once (500 to
            // 300, 250 to 150) and logged in a single line.
            Enter(s => { GameObject fx = Fx("fx_torch", 500, 250); s.m_prefabs.Add(fx); s.m_nonNetViewPrefabs.Add(fx); });
            Engine.Run(30f);
            Assert.Equal(new[] { 300, 150 }, Systems(ZNetScene.instance).Select(p => p.main.maxParticles));
            Assert.Equal(1, World.Count("Particles simplified: 2 systems in 1 prefabs"));
        });

        [Fact]
        public void J34_SpawnedSystemsArePausedOffScreenEveryTenSeconds() => Sandbox.Run(() =>
        {
            World.Play();
            ParticleSystem[] live = { new GameObject("fire").AddComponent<ParticleSystem>(), new GameObject("mist").AddComponent<ParticleSystem>() };
            // At 5 s the spawned systems still cull Automatic; by 11 s the 10 s sweep has switched
            // them to Pause.
            Engine.Run(5f);
            Assert.All(live, p => Assert.Equal(ParticleSystemCullingMode.Automatic, p.main.cullingMode));
            Engine.Run(6f);
            Assert.All(live, p => Assert.Equal(ParticleSystemCullingMode.Pause, p.main.cullingMode));
        });

        [Fact]
        public void J35_QualitySettingsAndGameCameraLayerDistances() => Sandbox.Run(() =>
        {
            World.Play("Graphics/LodBias=0.8", "Graphics/MaximumLodLevel=1", "Graphics/ShadowDistance=60",
                "Graphics/CullDistanceItems=50", "Graphics/CullDistanceSmallObjects=90", "Graphics/CullDistanceDecor=80");
            Camera game = GameCamera.instance.GetComponent<Camera>(), map = new GameObject("MapCamera").AddComponent<Camera>();
            float[] d = game.layerCullDistances;
            // A character distance set before the sweep must survive it.
            d[LayerMask.NameToLayer("character")] = 30f;
            game.layerCullDistances = d;
            Engine.Run(6f);
            Assert.Equal((0.8f, 1, 60f), (QualitySettings.lodBias, QualitySettings.maximumLODLevel, QualitySettings.shadowDistance));
            d = game.layerCullDistances;
            Assert.Equal(new[] { 50f, 90f, 80f, 30f }, new[] { "item", "Default_small", "piece_nonsolid", "character" }.Select(n => d[LayerMask.NameToLayer(n)]));
            // Only the three configured layers and the character layer end up nonzero.
            Assert.Equal(4, d.Count(x => x > 0f));
            // The extra MapCamera is never touched.
            Assert.All(map.layerCullDistances, x => Assert.Equal(0f, x));
        });

        [Fact]
        public void J35_ZeroSettingsLeaveQualitySettingsAndCameraAlone() => Sandbox.Run(() =>
        {
            // Set before the world starts, so the test can see whether zero keys overwrite them.
            QualitySettings.maximumLODLevel = 2;
            QualitySettings.shadowDistance = 90f;
            World.Play("Graphics/LodBias=0.8");
            Engine.Run(6f);
            Assert.Equal((0.8f, 2, 90f), (QualitySettings.lodBias, QualitySettings.maximumLODLevel, QualitySettings.shadowDistance));
            Assert.All(GameCamera.instance.GetComponent<Camera>().layerCullDistances, x => Assert.Equal(0f, x));
        });

        [Fact]
        public void J36_MatchingPrefabsGetAOneLevelLodAtTheScreenSize() => Sandbox.Run(() =>
        {
            // Matching ignores case ("seaweed_2" matches "SeaWeed*"), and a bare word matches
            // anywhere in the name ("fern" in "Big_fern_bush"); "Rock" matches nothing.
            Enter(s => { foreach (string n in new[] { "SeaWeed_1", "seaweed_2", "rock_pebble", "Big_fern_bush", "Rock" }) s.m_prefabs.Add(Decor(n)); },
                "Graphics/CullSmallDecor=SeaWeed*, *_pebble, fern", "Graphics/CullSmallDecorScreenSize=0.05");
            foreach (string n in new[] { "SeaWeed_1", "seaweed_2", "rock_pebble", "Big_fern_bush" })
            {
                LOD lod = Assert.Single(ZNetScene.instance.GetPrefab(n).GetComponent<LODGroup>().GetLODs());
                // One LOD level at the screen size, holding both the root and the child renderers.
                Assert.Equal((0.05f, 2), (lod.screenRelativeTransitionHeight, lod.renderers.Length));
            }
            Assert.Null(Heights("Rock"));
        });

        [Fact]
        public void J36_PrefabsWithLodsOnlyGetTheirLastLevelRaised() => Sandbox.Run(() =>
        {
            Enter(s => { s.m_prefabs.Add(Decor("SeaWeed_lod", 0.5f, 0.015f, 0.01f)); s.m_prefabs.Add(Decor("SeaWeed_near", 0.6f, 0.1f)); });
            // The last level goes from 0.01 to 0.02 and the one before from 0.015 to 0.021, so
            // heights keep falling. A last level of 0.1 is already higher and is left alone.
            Assert.Equal(new[] { 0.5f, 0.021f, 0.02f }, Heights("SeaWeed_lod"));
            Assert.Equal(new[] { 0.6f, 0.1f }, Heights("SeaWeed_near"));
            // Both prefabs already had LODs, so neither counts as getting a cull distance.
            Assert.Equal(1, World.Count("Distance cull: 0 prefabs got a cull distance, 2 had LODs"));
        });
    }
}
