/*
 * Inspects and repairs other Valheim mods through reflection, and runs the plugin's timed
 * housekeeping. PerfTick is the driver: each job is gated by a config switch and a deadline
 * against real time, and one-shot jobs are gated by done flags. Mod members found by name are kept
 * in Plugin fields, and flags such as afMissing, ppbFoldDone, mcPovDone and mdiDone stop repeated
 * probing. HookMultiCraftPov installs McAvailPost as a Harmony postfix that raises MultiCraft's
 * available count to Path of Valheiman's. FejdStartPre copies a bundled GfxPluginMDI.dll into the
 * game folder, or otherwise silences VPO's installation check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;  // Chainloader.PluginInfos (VPO detection)
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Reports every shield generator near the player that is not full, with what
        // AutomaticFuel sees around it and what it misses.
        private void ShieldProbe()
        {
            // Without a local player there is no position to search around, so the report waits
            // until one exists.
            if (Player.m_localPlayer == null) return;
            if (mAfNear == null)
            {
                // Found once, then cached.
                Type tu = AccessTools.TypeByName("AutomaticFuel.TastyUtils");
                Type tc = AccessTools.TypeByName("AutomaticFuel.Patches.Configs");
                // If either AutomaticFuel type is absent, mAfNear stays null and the lookup is
                // tried again on the next call.
                if (tu == null || tc == null) return;
                // The overload is picked by its exact (Vector3, float) signature.
                mAfNear = AccessTools.Method(tu, "GetNearbyContainers", new Type[] { typeof(Vector3), typeof(float) });
                fAfRange = AccessTools.Field(tc, "smelterFuelRange");
                fAfTracked = AccessTools.Field(tc, "ContainerList");
                // fAfRange or fAfTracked may still be null here. A null fAfRange makes the range
                // read below throw inside its try, leaving reach at 0. A null fAfTracked is
                // handled where the list is read.
                if (mAfNear == null) return;
            }
            Vector3 me = Player.m_localPlayer.transform.position;
            foreach (ShieldGenerator sg in FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None))
            {
                // Only generators within 40 m count. Comparing squared length against 1600 avoids
                // a square root.
                if (sg == null || (sg.transform.position - me).sqrMagnitude > 40f * 40f) continue;
                // fShieldNview reads the generator's network view by reflection. Generators whose
                // view is missing or invalid have no ZDO to read.
                ZNetView nv = fShieldNview.GetValue(sg) as ZNetView;
                if (nv == null || !nv.IsValid()) continue;
                // The -1 default is below any positive maximum, so a generator with no stored fuel
                // value is reported.
                float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
                if (fuel >= sg.m_maxFuel) continue;       // healthy, say nothing
                StringBuilder sb = new StringBuilder();
                sb.Append("Shield generator at ").Append(sg.transform.position.ToString("F0"))
                  .Append(": owner ").Append(nv.IsOwner())
                  .Append(", fuel ").Append(fuel.ToString("0.#")).Append("/").Append(sg.m_maxFuel)
                  .Append(", burns ").Append(sg.m_fuelItems == null ? "(none)"
                      : string.Join(",", sg.m_fuelItems.Where(i => i != null)
                          .Select(i => i.name + "=" + i.m_itemData.m_shared.m_name).ToArray()));
                // reach stays 0 when the config entry can't be read. The search and the untracked
                // count then use a zero radius.
                float reach = 0f;
                try { ConfigEntry<float> rangeEntry = fAfRange.GetValue(null) as ConfigEntry<float>; if (rangeEntry != null) reach = rangeEntry.Value; }
                catch { }
                List<Container> tracked = fAfTracked != null ? fAfTracked.GetValue(null) as List<Container> : null;
                // A count of -1 in the log means the list could not be read.
                sb.Append(", AutomaticFuel tracks ").Append(tracked == null ? -1 : tracked.Count).Append(" chests");
                List<Container> near = null;
                // The method is static, so the target is null. Invoke wraps the real error in
                // InnerException, which is why the message is unwrapped.
                try { near = mAfNear.Invoke(null, new object[] { sg.transform.position, reach }) as List<Container>; }
                catch (Exception e) { sb.Append(", search failed: ").Append(e.InnerException != null ? e.InnerException.Message : e.Message); }
                sb.Append(", in ").Append(reach).Append(" m it finds ").Append(near == null ? -1 : near.Count).Append(":");
                if (near != null)
                {
                    // At most 12 chests are described, to keep the line bounded.
                    foreach (Container c in near.Take(12))
                    {
                        if (c == null) continue;
                        // Count everything the shield's burn list would pull, and what of it
                        // has no item prefab.
                        int fuelStacks = 0, noPrefab = 0;
                        Inventory inv = c.GetInventory();
                        if (inv != null && sg.m_fuelItems != null)
                            foreach (ItemDrop f in sg.m_fuelItems)
                            {
                                if (f == null) continue;
                                // Items match on the shared m_name rather than on the prefab. For
                                // example, two stacks of 50 of a listed fuel give fuelStacks 100.
                                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                                    if (it != null && it.m_shared.m_name == f.m_itemData.m_shared.m_name)
                                    {
                                        fuelStacks += it.m_stack;
                                        if (it.m_dropPrefab == null) noPrefab += it.m_stack;
                                    }
                            }
                        sb.Append(" [").Append(c.name.Replace("(Clone)", "")).Append(" ")
                          .Append(Vector3.Distance(c.transform.position, sg.transform.position).ToString("0"))
                          .Append("m fuel ").Append(fuelStacks);
                        if (noPrefab > 0) sb.Append(" (").Append(noPrefab).Append(" without prefab: AutomaticFuel skips those)");
                        sb.Append("]");
                    }
                }
                // Loaded, built chests in range that AutomaticFuel's list does not hold.
                int untracked = 0;
                // Only active containers are counted here, unlike the listing below, which
                // includes inactive ones.
                foreach (Container uc in FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (uc == null) continue;
                    // With reach 0, only a container at exactly the generator's position passes
                    // this test.
                    if ((uc.transform.position - sg.transform.position).sqrMagnitude > reach * reach) continue;
                    if (tracked != null && tracked.Contains(uc)) continue;
                    if (uc.GetComponentInParent<Piece>() == null) continue;   // not an item someone built
                    untracked++;
                }
                sb.Append("; built chests in range it doesn't track: ").Append(untracked);
                // The key is the distance and the value is the finished label. The list is sorted
                // after it is filled.
                List<KeyValuePair<float, string>> any = new List<KeyValuePair<float, string>>();   // every chest anywhere nearby, nearest first
                // No distance limit applies, so every loaded container is collected before the
                // nearest six are kept.
                foreach (Container c in FindObjectsByType<Container>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (c == null) continue;
                    float dist = Vector3.Distance(c.transform.position, sg.transform.position);
                    ZNetView cn = c.GetComponent<ZNetView>();
                    string saved = "";
                    if (cn != null && cn.GetZDO() != null)
                    {
                        // Compares where the ZDO says the chest is saved with where its object
                        // stands. For example, a chest at 5 m whose ZDO lies 12 m away gets "
                        // (saved at 12m)".
                        float dz = Vector3.Distance(cn.GetZDO().GetPosition(), sg.transform.position);
                        if (Mathf.Abs(dz - dist) > 1f) saved = " (saved at " + dz.ToString("0") + "m)";
                    }
                    any.Add(new KeyValuePair<float, string>(dist,
                        c.name.Replace("(Clone)", "") + " " + dist.ToString("0.0") + "m" + saved +
                        (c.gameObject.activeInHierarchy ? "" : " INACTIVE") + (c.enabled ? "" : " disabled") +
                        (cn == null ? " no-netview" : (cn.GetZDO() == null ? " NO-ZDO" : "")) +
                        (c.GetComponentInParent<Piece>() == null ? " not-a-piece" : "") +
                        (c.GetInventory() == null ? " no-inventory" : "") +
                        (tracked != null && tracked.Contains(c) ? " tracked" : " untracked") +
                        AccessNote(c)));
                }

                // Ascending distance, so Take(6) yields the nearest.
                any.Sort((p, q) => p.Key.CompareTo(q.Key));
                sb.Append("; nearest chest objects anywhere: ")
                  .Append(any.Count == 0 ? "none" : string.Join(", ", any.Take(6).Select(x => x.Value).ToArray()));

                // Anything named like a chest whose collider is within 6 m, with its components.
                List<string> seen = new List<string>();
                // The physics query finds chest-named objects even when they carry no Container
                // component.
                foreach (Collider col in Physics.OverlapSphere(sg.transform.position, 6f))
                {
                    if (col == null) continue;
                    // The name comes from the object holding the ZNetView when there is one, so a
                    // chest's several colliders collapse to one entry. Deduplication is by name,
                    // so two chests sharing a name show once.
                    ZNetView owner = col.GetComponentInParent<ZNetView>();
                    GameObject go = owner != null ? owner.gameObject : col.gameObject;
                    if (go.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0 || seen.Contains(go.name)) continue;
                    seen.Add(go.name);
                    // Null components show as "?". Transform is left out, and at most eight names
                    // are listed.
                    string comps = string.Join("/", go.GetComponents<Component>()
                        .Select(x => x == null ? "?" : x.GetType().Name)
                        .Where(x => x != "Transform").Take(8).ToArray());
                    sb.Append("; within 6 m: ").Append(go.name).Append(" ")
                      .Append(Vector3.Distance(go.transform.position, sg.transform.position).ToString("0.0"))
                      .Append("m [").Append(comps).Append("]");
                }

                // Chests saved in the surrounding zones that have no loaded instance.
                try
                {
                    List<ZDO> zdos = new List<ZDO>();
                    // The 3×3 block of zones around the generator's zone is gathered, so chests
                    // just across a zone border are included.
                    Vector2s zone = ZoneSystem.GetZone(sg.transform.position);
                    // FindObjects appends into zdos on each call. If it is not found, the Invoke
                    // below throws and the catch logs "world check failed".
                    MethodInfo findObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects", new Type[] { typeof(Vector2s), typeof(List<ZDO>) });
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            findObjects.Invoke(ZDOMan.instance, new object[] { new Vector2s(zone.x + dx, zone.y + dy), zdos });
                    List<string> unloaded = new List<string>();
                    foreach (ZDO zdo in zdos)
                    {
                        if (zdo == null) continue;
                        float dist = Vector3.Distance(zdo.GetPosition(), sg.transform.position);
                        // Here the radius is 60 m, wider than the 40 m used to pick generators.
                        if (dist > 60f) continue;
                        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                        if (prefab == null || prefab.GetComponent<Container>() == null) continue;
                        // A non-null instance means the chest is loaded. Only
                        // saved-but-not-instantiated chests remain.
                        if (ZNetScene.instance.FindInstance(zdo) != null) continue;
                        unloaded.Add(prefab.name + " " + dist.ToString("0.0") + "m");
                    }
                    sb.Append("; chests saved nearby but not loaded: ")
                      .Append(unloaded.Count == 0 ? "none" : string.Join(", ", unloaded.Take(8).ToArray()));
                }
                catch (Exception e) { sb.Append("; world check failed: ").Append(e.Message); }
                // One log line is written per generator that is not full.
                Logger.LogInfo(sb.ToString());
            }
        }

        // Says whether the local player is refused by the chest itself or by a ward.
        private static string AccessNote(Container c)
        {
            try
            {
                Vector3 p = c.transform.position;
                Player me = Player.m_localPlayer;
                string note = "";
                // If Container.CheckAccess(long) is not found, the chest's own check is skipped
                // without a note.
                MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
                // The check runs on this chest with the local player's ID. A false result means
                // the chest itself refuses the player.
                if (me != null && checkAccess != null && !(bool)checkAccess.Invoke(c, new object[] { me.GetPlayerID() }))
                    note += " NO-CHEST-ACCESS";
                // Asks whether a ward covering the chest's position refuses access. The
                // player-faction test only adds detail to the note.
                if (!PrivateArea.CheckAccess(p, 0f, false, false))
                    note += " WARD-BLOCKS" + (PrivateArea.InsideFactionArea(p, Character.Faction.Players) ? "(player ward)" : "");
                // An empty string means nothing refuses. Each note starts with a space so it can
                // follow the label directly.
                return note;
            } catch (Exception e) { return " access-check-failed:" + e.Message; }
        }

        /// <summary>
        /// Prunes AutomaticFuel's static ContainerList in place, dropping null entries and repeats.
        /// A destroyed Unity object compares equal to null through UnityEngine.Object's operator.
        /// </summary>
        private void CleanAutomaticFuel()
        {
            // afMissing latches once the type or field is not found, so later calls return at
            // once.
            if (afMissing) return;
            if (fAfList == null)
            {
                Type t = AccessTools.TypeByName("AutomaticFuel.Patches.Configs");
                if (t == null) { afMissing = true; return; }
                fAfList = AccessTools.Field(t, "ContainerList");
                if (fAfList == null) { afMissing = true; Logger.LogWarning("AutomaticFuel: ContainerList not found, cleanup off."); return; }
            }
            // The same list instance is edited, so AutomaticFuel sees the pruned contents.
            List<Container> list = fAfList.GetValue(null) as List<Container>;
            if (list == null || list.Count == 0) return;
            int before = list.Count;
            HashSet<Container> uniq = new HashSet<Container>();
            // HashSet.Add fails on a repeat, so the first occurrence is kept and order is
            // preserved. For example, [A, null, A, B] becomes [A, B], with 2 removed.
            list.RemoveAll(delegate (Container c) { return c == null || !uniq.Add(c); });
            int removed = before - list.Count;
            if (removed > 0)
            {
                bool first = afRemovedTotal == 0;
                afRemovedTotal += removed;
                // The first removal always logs; after that, a line is logged only when the
                // running total crosses a multiple of 500. For example, 480 + 30 = 510 gives 510 %
                // 500 = 10 < 30, so it logs. But 200 + 30 = 230 does not log.
                if (first || afRemovedTotal % 500 < removed)
                    Logger.LogInfo("AutomaticFuel: removed " + removed + " unloaded/duplicate containers from its list (" + list.Count + " left, " + afRemovedTotal + " removed this session).");
            }
        }

        /// <summary>
        /// Runs the periodic jobs. Each has its own deadline field, and the deadline is advanced
        /// before the job runs, so a failing job still waits its full interval.
        /// </summary>
        private void PerfTick()
        {
            // perfBroken turns off every job here, including the hotkey.
            if (perfBroken) return;
            // Real time since startup keeps the intervals independent of game time scale.
            float now = Time.realtimeSinceStartup;
            OwnFrame();
            if (cfgMerge.Value && now >= nextMerge) { nextMerge = now + 1f; Timed("merge drops", MergeDrops); }
            if (cfgCrates.Value && now >= nextCrates) { nextCrates = now + 3f; Timed("merge crates", MergeCrates); }
            if (!lodDone && ZNetScene.instance != null && Player.m_localPlayer != null)
            {
                // The flag is set before the call, so a throwing AddCullLods is attempted only
                // once.
                lodDone = true;
                try { AddCullLods(); } catch (Exception e) { Logger.LogWarning("Distance cull: " + e.Message); }
            }
            // Particle simplification runs once, after the world and the player exist.
            if (cfgParticles.Value && ZNetScene.instance != null && !particlesDone && Player.m_localPlayer != null)
            {
                particlesDone = true;
                SimplifyParticles();
            }
            if (now >= nextGfx) { nextGfx = now + 5f; Timed("graphics", ApplyGfx); }
            if (cfgPartPauseOffscreen.Value && now >= nextPsSweep && Player.m_localPlayer != null)
            {
                nextPsSweep = now + 10f;
                Timed("particle sweep", SweepParticles);
            }
            // ----- Pack loot -----
            if (cfgPackKey.Value.MainKey != KeyCode.None)
            {
                // IsDown is true only in the frame the key goes down, so one press packs once.
                if (cfgPackKey.Value.IsDown() && CanUseHotkey())
                {
                    try { PackLoot(); } catch (Exception e) { Logger.LogError("Pack loot: " + e); }
                }
            }
            // LogDedup is ticked on every call, not on a timer.
            Plugin.LogDedup.Tick(Logger);
            if (cfgAfClean.Value && now >= nextAf) { nextAf = now + 10f; Timed("AutomaticFuel cleanup", CleanAutomaticFuel); }
            if (cfgShieldProbe.Value && now >= nextShieldProbe)
            {
                nextShieldProbe = now + 20f;
                // A failure logs only a warning, and the next attempt comes 20 s later.
                try { ShieldProbe(); } catch (Exception e) { Logger.LogWarning("Shield report: " + e.Message); }
            }
        }

        // Performance Boosts can leave its folded-panel delegate null; it is restored from
        // the sheet's own Folded getter.
        private void FixPpbFold()
        {
            Type bridge = AccessTools.TypeByName("PovPerformanceBoosts.UiAndHudGcGuardBridge");
            Type sheet = AccessTools.TypeByName("PassiveTree.Gear.Sheet");
            // If either mod is missing, the fix is marked done and never retried.
            if (bridge == null || sheet == null) { ppbFoldDone = true; return; }
            FieldInfo folded = AccessTools.Field(bridge, "_invokeSheetFolded");
            MethodInfo getFolded = sheet.GetMethod("get_Folded", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Exact return and field types are checked before the delegate is built and stored, so
            // the cast and SetValue below cannot mismatch.
            if (folded == null || getFolded == null || getFolded.ReturnType != typeof(bool) || folded.FieldType != typeof(Func<object, bool>))
            {
                ppbFoldDone = true;
                Logger.LogInfo("Performance Boosts folded-panel fix: not needed or layout changed, nothing done.");
                return;
            }
            // A non-null delegate needs nothing yet. Checking continues until 600 s after startup,
            // then stops.
            if (folded.GetValue(null) != null)
            {
                if (Time.realtimeSinceStartup > 600f) ppbFoldDone = true;
                return;
            }
            // The static getter takes no argument, so the stored delegate ignores its object
            // parameter.
            Func<bool> getter = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getFolded);
            folded.SetValue(null, new Func<object, bool>(o => getter()));
            Logger.LogInfo("Performance Boosts: equipment window 'folded' check fixed (character preview hides in the folded panel again).");
        }

        private void HookMultiCraftPov()
        {
            // Set first, so every path through this method runs only once.
            mcPovDone = true;
            Type helper = AccessTools.TypeByName("MultiCraft.Helper");
            Type conveniences = AccessTools.TypeByName("PassiveTree.Conveniences");
            if (helper == null || conveniences == null)
            {
                Logger.LogInfo("MultiCraft or Path of Valheiman not installed - chest count fix not needed.");
                return;
            }
            MethodInfo getAvailable = AccessTools.Method(helper, "GetAvailableItems", new Type[] { typeof(string) });
            mPovChests = AccessTools.Method(conveniences, "Chests", new Type[] { typeof(Player) });
            mPovEverywhere = AccessTools.Method(conveniences, "CountEverywhere");
            // CountEverywhere is found by name alone, so its parameter count is checked before
            // calls pass it three arguments.
            if (getAvailable == null || mPovChests == null || mPovEverywhere == null || mPovEverywhere.GetParameters().Length != 3)
            {
                Logger.LogWarning("MultiCraft/Path of Valheiman chest count fix: a method changed, nothing patched.");
                return;
            }
            HarmonyMethod post = new HarmonyMethod(typeof(Plugin).GetMethod("McAvailPost", BindingFlags.Static | BindingFlags.NonPublic));
            // Only a postfix is added. MultiCraft's own method still runs first.
            h.Patch(getAvailable, null, post);
            Logger.LogInfo("MultiCraft now counts what Path of Valheiman counts (bag + nearby chests).");
        }

        /// <summary>
        /// Harmony binds itemName by parameter name and __result by reference. The count is only
        /// ever raised, for example from MultiCraft's 3 to PoV's 10.
        /// </summary>
        private static void McAvailPost(string itemName, ref int __result)
        {
            Player me = Player.m_localPlayer;
            if (me == null || mPovEverywhere == null) return;
            try
            {
                // Whatever Chests returns is passed unchanged as CountEverywhere's third argument.
                object chests = mPovChests.Invoke(null, new object[] { me });
                int count = (int)mPovEverywhere.Invoke(null, new object[] { me, itemName, chests });
                if (count > __result) __result = count;
            }
            catch (Exception e)
            {
                // Clearing the method makes every later call return early, so the patch stays in
                // place but does nothing.
                mPovEverywhere = null;
                inst.Logger.LogError("MultiCraft/PoV chest count failed and is now off: " + (e.InnerException ?? e).Message);
            }
        }

        // Lifts the main menu list when its lowest buttons fall below the screen edge.
        private void FitMainMenu()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || fs.m_menuList == null || !fs.m_menuList.activeInHierarchy) return;
            RectTransform list = fs.m_menuList.transform as RectTransform;
            if (list == null) return;
            Canvas canvas = list.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // A screen-space overlay canvas needs a null camera for WorldToScreenPoint.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            float minScreen = float.MaxValue, maxScreen = float.MinValue;
            float minWorld = 0f, maxWorld = 0f;
            Vector3[] corners = new Vector3[4];
            int buttons = 0;
            // Passing false excludes inactive buttons.
            foreach (Button b in fs.m_menuList.GetComponentsInChildren<Button>(false))
            {
                RectTransform rt = b.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                for (int k = 0; k < 4; k++)
                {
                    // Tracks the lowest and highest screen y over every corner, along with the
                    // world y at those corners, for the pixel-to-world conversion.
                    float y = RectTransformUtility.WorldToScreenPoint(cam, corners[k]).y;
                    if (y < minScreen) { minScreen = y; minWorld = corners[k].y; }
                    if (y > maxScreen) { maxScreen = y; maxWorld = corners[k].y; }
                }
                buttons++;
            }
            // The margin is 3% of screen height; at 1080 px that is 32.4 px.
            float margin = Screen.height * 0.03f;
            // Nothing is done if no buttons were found or the lowest one already clears the
            // margin. A span under 1 px is also skipped, which would make the division below
            // unstable.
            if (buttons == 0 || minScreen >= margin || maxScreen - minScreen < 1f) return;
            float needed = margin - minScreen;
            float room = Screen.height - margin - maxScreen;
            // The lift is capped by the room left at the top. For example, margin 32.4 and
            // minScreen −20 give needed 52.4; maxScreen 1000 leaves room 47.6, so the list lifts
            // 47.6 and stays 4.8 short.
            float lift = Mathf.Min(needed, Mathf.Max(0f, room));
            if (lift < 1f) return;
            // Converts pixels to world units using the measured vertical span of the buttons.
            float worldPerPixel = (maxWorld - minWorld) / (maxScreen - minScreen);
            list.position += Vector3.up * (lift * worldPerPixel);
            Logger.LogInfo("Main menu: " + buttons + " buttons did not fit the screen; list lifted by " + lift.ToString("0") + " px"
                + (lift < needed ? " (no more room above, the lowest button is still " + (needed - lift).ToString("0") + " px short)" : "") + ".");
        }

        private static void FejdStartPre()
        {
            // mdiDone is set before any work, so this runs at most once, even if it fails.
            if (inst == null || inst.mdiDone) return;
            inst.mdiDone = true;
            bool installed = false;
            try { installed = inst.InstallMdi(); }
            catch (Exception e) { inst.Logger.LogError("GfxPluginMDI could not be put into the game folder: " + e.GetType().Name + ": " + e.Message); }
            // True means the DLL is in place or VPO is absent, leaving nothing to suppress.
            if (installed) return;
            try
            {
                Type check = AccessTools.TypeByName("ValheimPerformanceOptimizations.InstallationCheck");
                FieldInfo done = check == null ? null : AccessTools.Field(check, "_checked");
                // The warning is suppressed only when VPO's check field exists and the DLL is
                // still absent. After a fresh copy the file exists, so VPO's window is left alone.
                if (done != null && !inst.MdiPresent())
                {
                    done.SetValue(null, true);
                    inst.Logger.LogWarning("GfxPluginMDI.dll is not in the game folder; VPO's 'not installed correctly' window is suppressed. VPO works without it, without native multi-draw.");
                }
            }
            catch (Exception e) { inst.Logger.LogError("Could not suppress VPO's warning: " + e.Message); }
        }

        private string MdiPath()
        {
            // The path is the game data folder's Plugins/x86_64/GfxPluginMDI.dll.
            return Path.Combine(Path.Combine(Path.Combine(Application.dataPath, "Plugins"), "x86_64"), "GfxPluginMDI.dll");
        }

        private bool MdiPresent()
        {
            return File.Exists(MdiPath());
        }

        private bool InstallMdi()
        {
            // Outside Windows it returns false, so the caller goes on to the VPO check.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return false;
            // With VPO not loaded, returning true tells the caller there is nothing more to do.
            if (!Chainloader.PluginInfos.ContainsKey("dev.ontrigger.vpo"))
            {
                Logger.LogInfo("GfxPluginMDI: VPO is not installed, nothing to do.");
                return true;
            }
            string path = MdiPath();
            string dir = Path.GetDirectoryName(path);
            if (File.Exists(path))
            {
                Logger.LogInfo("GfxPluginMDI.dll is in place: " + path);
                return true;
            }
            if (!cfgMdi.Value)
            {
                Logger.LogInfo("GfxPluginMDI.dll is missing from " + dir + " and InstallGfxPluginMDI is off.");
                return false;
            }
            // The DLL is read from a resource embedded in this plugin's assembly.
            using (Stream src = typeof(Plugin).Assembly.GetManifestResourceStream("GfxPluginMDI.dll"))
            {
                if (src == null)
                {
                    Logger.LogError("GfxPluginMDI: bundled copy missing from StutterFixes.dll.");
                    return false;
                }
                Directory.CreateDirectory(dir);
                // The copy is written under a .tmp name and then moved, so an interrupted write
                // never leaves a partial file under the final name.
                string tmp = path + ".tmp";
                using (FileStream dst = File.Create(tmp))
                    src.CopyTo(dst);
                File.Move(tmp, path);
            }
            Logger.LogWarning("GfxPluginMDI.dll was missing and has been put into " + dir + ". The game loads it from the next start.");
            // Returns false even after copying, since the game loads the DLL only on its next
            // start.
            return false;
        }
    }
}
