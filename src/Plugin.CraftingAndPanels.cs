/*
 * Installs Harmony patches at runtime that change crafting, enchant previews, container searches
 * and smoke, and adds a per-frame layout pass for the inventory side panels. Each TryPatch method
 * looks a type up by name and is meant to be called repeatedly. It sets its done flag once the
 * type is found or the giveUpAfter real-time deadline has passed, and it patches only after
 * finding the type. The patch callbacks are static, so they read reflected members from static
 * fields and read config through inst, which TryPatchGridUi sets. LateUpdate hooks
 * SideBeforeRender onto Canvas.willRenderCanvases, so AlignSidePanels moves panels just before
 * each canvas render.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void TryPatchAscEnch()
        {
            // AccessTools.TypeByName searches the loaded assemblies, so this stays null until an
            // assembly that defines the type is loaded.
            Type tAsc = AccessTools.TypeByName("PassiveTree.Loot.ItemAscension");
            if (tAsc == null)
            {
                // This runs again on later calls until the type appears; it stops trying only once
                // giveUpAfter seconds of real time have passed.
                if (Time.realtimeSinceStartup > giveUpAfter) ascEnchDone = true;
                return;
            }
            // The flag is set before the method lookup, so a missing Pairs method is warned about
            // once and is not retried on later calls.
            ascEnchDone = true;
            // The lookup uses the exact parameter types, so an overload taking other parameters is
            // not matched.
            var m = AccessTools.Method(tAsc, "Pairs", new[] { typeof(Recipe), typeof(ItemDrop.ItemData) });
            if (m == null) { Logger.LogWarning("Ascended enchant fix: ItemAscension.Pairs not found, nothing changed."); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("PairsPost", BindingFlags.Static | BindingFlags.NonPublic)));
            Logger.LogInfo("Ascended enchant fix applied: branded items show on the Path of the Fallen enchanting table again.");
        }

        /// <summary>
        /// Only ever widens the result. A true from the original is kept, and a false becomes true
        /// only for a recipe whose name starts with the enchant prefix. The object cast makes the
        /// null test a plain reference check, bypassing any overloaded == on the type.
        /// </summary>
        private static void PairsPost(Recipe recipe, ref bool __result)
        {
            if (__result || (object)recipe == null) return;
            // Enchant recipes always count as a valid pairing.
            if (recipe.name != null && recipe.name.StartsWith("Recipe_Enchant_", StringComparison.Ordinal))
                __result = true;
        }

        private void TryPatchGridUi()
        {
            Type tCat = AccessTools.TypeByName("PassiveTree.UI.CraftCategories");
            if (tCat == null)
            {
                if (Time.realtimeSinceStartup > giveUpAfter) gridUiDone = true;
                return;
            }
            gridUiDone = true;
            // Later static callbacks read their config values through inst.
            inst = this;
            var mCell1 = AccessTools.Method(tCat, "Cell1");
            if (mCell1 == null) { Logger.LogWarning("Craft grid UI fix: CraftCategories.Cell1 not found, nothing changed."); return; }
            // These types are optional. If either the list type or the plugin type is missing,
            // every preview method stays null, and Cell1Post skips the preview because it checks
            // mDmgPerAttr.
            tPotfList = AccessTools.TypeByName("WeaponAttributesMod.Patch_InventoryGui_UpdateRecipeList");
            tPotfPlug = AccessTools.TypeByName("WeaponAttributesMod.WeaponAttributesPlugin");
            tPotfLoc = AccessTools.TypeByName("WeaponAttributesMod.WeaponAttributesLocalization");
            if (tPotfList != null && tPotfPlug != null)
            {
                mTgtLvl = AccessTools.Method(tPotfList, "GetTargetLevelFromRecipe");
                mBossKey = AccessTools.Method(tPotfList, "GetBossKeyFromRecipe");
                mBossPrefab = AccessTools.Method(tPotfList, "GetBossPrefabFromRecipe");
                mFindInv = AccessTools.Method(tPotfPlug, "FindInventoryItem");
                mBossAttrs = AccessTools.Method(tPotfPlug, "GetBossAttributesFromItem");
                mDmgPerAttr = AccessTools.Method(tPotfPlug, "GetEnchantDamagePerAttribute");
                mFmtVal = AccessTools.Method(tPotfPlug, "FormatEnchantValue");
                mAttrName = AccessTools.Method(tPotfPlug, "GetAttributeNameLocalized");
                mPureSummon = AccessTools.Method(tPotfPlug, "IsPureSummonStaff");
                mHybridSummon = AccessTools.Method(tPotfPlug, "IsHybridSummonStaff");
                fBossMap = AccessTools.Field(tPotfPlug, "BossKeyAttributesMap");
                if (tPotfLoc != null) mLoc = AccessTools.Method(tPotfLoc, "Loc", new[] { typeof(string) });
            }
            Type tApi = AccessTools.TypeByName("EpicLoot.API");
            // If mElApply stays null, the background feature is skipped. If mCreateTip is null,
            // EnchantTooltip only prepends text to the existing tooltip.
            if (tApi != null) mElApply = AccessTools.Method(tApi, "ApplyMagicItemBackgroundToIcon");
            mCreateTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");

            // Cell1's parameter types are not known here, so Cell1Post reads its arguments by
            // position through __args.
            h.Patch(mCell1, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("Cell1Post", BindingFlags.Static | BindingFlags.NonPublic)));
            // Priority Last: runs after other postfixes that may switch the recipe's rarity background on.
            h.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("UpdateRecipePost", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last });
            Logger.LogInfo("Craft grid UI fix applied (enchant preview: " + (mDmgPerAttr != null)
                + ", Epic Loot backgrounds: " + (mElApply != null) + ").");
        }

        /// <summary>
        /// Expects argument 0 to be the InventoryGui and argument 1 a pair object with ItemData and
        /// Recipe properties. Any exception is logged as a warning and is not rethrown into Cell1.
        /// </summary>
        private static void Cell1Post(object[] __args, GameObject __result)
        {
            try
            {
                if (__result == null || __args == null || __args.Length < 2) return;
                InventoryGui g = __args[0] as InventoryGui;
                object pair = __args[1];
                if (g == null || pair == null) return;
                // The properties are resolved once, from the first pair's runtime type, and then
                // reused on every later call.
                if (pPairItem == null) { pPairItem = pair.GetType().GetProperty("ItemData"); pPairRecipe = pair.GetType().GetProperty("Recipe"); }
                InventoryElement e = __result.GetComponent<InventoryElement>();
                if (e == null) return;
                ItemDrop.ItemData item = pPairItem.GetValue(pair, null) as ItemDrop.ItemData;
                Recipe recipe = pPairRecipe.GetValue(pair, null) as Recipe;
                if (item == null) return;

                // Epic Loot rarity background on the grid cell's icon.
                if (inst.cfgElBg.Value && mElApply != null && e.m_icon != null)
                    mElApply.Invoke(null, new object[] { e.m_icon.gameObject, item });

                // Enchant preview lines in the enchant recipe's tooltip.
                if (inst.cfgEnchPreview.Value && recipe != null && recipe.name != null
                    && recipe.name.StartsWith("Recipe_Enchant_", StringComparison.Ordinal)
                    && mDmgPerAttr != null && e.m_tooltip != null)
                    EnchantTooltip(g, recipe, item, e.m_tooltip);
            }
            catch (Exception ex) { if (log != null) log.LogWarning("Craft grid cell fix: " + ex.Message); }
        }

        /// <summary>
        /// The attribute list comes first from the boss item in the local player's inventory, found
        /// by prefab. If that fails, it comes from the static boss-key map. The tooltip is rebuilt
        /// from a modified clone, and the preview header and lines are then prepended to it.
        /// </summary>
        private static void EnchantTooltip(InventoryGui g, Recipe recipe, ItemDrop.ItemData item, UITooltip tip)
        {
            // The level is clamped into 1..5, so a reported 7 shows as 5 and a 0 shows as 1.
            int lvl = Mathf.Clamp((int)mTgtLvl.Invoke(null, new object[] { recipe }), 1, 5);
            string key = (string)mBossKey.Invoke(null, new object[] { recipe });
            string prefab = (string)mBossPrefab.Invoke(null, new object[] { recipe });
            string[] attrs = null;
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(prefab))
            {
                ItemDrop.ItemData inInv = mFindInv.Invoke(null, new object[] { p.GetInventory(), prefab }) as ItemDrop.ItemData;
                if (inInv != null) attrs = mBossAttrs.Invoke(null, new object[] { inInv }) as string[];
            }
            if (attrs == null && !string.IsNullOrEmpty(key) && fBossMap != null)
            {
                Dictionary<string, string[]> map = fBossMap.GetValue(null) as Dictionary<string, string[]>;
                if (map != null) map.TryGetValue(key, out attrs);
            }

            // Clone so the tooltip shows the target level and the boss attributes
            // without touching the real item.
            ItemDrop.ItemData shown = item.Clone();
            if (shown.m_customData == null) shown.m_customData = new Dictionary<string, string>();
            // An item counts as already enchanted when it has a level entry that is not "0". Its
            // own enchant and boss entries are then left as they are.
            string curLvl; bool enchantedAlready = shown.m_customData.TryGetValue("WeaponAttributes_Level", out curLvl) && curLvl != "0";
            if (!enchantedAlready && attrs != null)
            {
                shown.m_customData["WeaponAttributes_Enchant"] = string.Join(",", attrs);
                if (!string.IsNullOrEmpty(key)) shown.m_customData["WeaponAttributes_Boss"] = key;
            }
            // Written in every case, so even an already enchanted item previews at the target
            // level.
            shown.m_customData["WeaponAttributes_Level"] = lvl.ToString();
            if (mCreateTip != null && g.m_playerGrid != null)
                mCreateTip.Invoke(g.m_playerGrid, new object[] { shown, tip });

            System.Text.StringBuilder t = new System.Text.StringBuilder();
            string head = mLoc != null ? (string)mLoc.Invoke(null, new object[] { "$wa_preview_header" }) : "Enchant level {0}";
            // If the localized header has a bad format placeholder, string.Format throws and the
            // unformatted header is kept.
            try { head = string.Format(head, lvl); } catch { }
            t.Append("<color=yellow>").Append(head).Append("</color>");
            if (attrs != null && attrs.Length > 0)
            {
                // One damage value is computed for the whole attribute set at this level and the
                // item's quality. Every attribute line shows that same value.
                float dmg = (float)mDmgPerAttr.Invoke(null, new object[] { item, attrs, lvl, item.m_quality });
                string dmgText = (string)mFmtVal.Invoke(null, new object[] { dmg });
                string suffix = "";
                // The pure-summon check wins. The hybrid check runs only when the item is not
                // pure. Without a localizer, the suffix stays empty.
                if (mPureSummon != null && (bool)mPureSummon.Invoke(null, new object[] { item })) suffix = mLoc != null ? (string)mLoc.Invoke(null, new object[] { "$wa_summon_suffix" }) : "";
                else if (mHybridSummon != null && (bool)mHybridSummon.Invoke(null, new object[] { item })) suffix = mLoc != null ? (string)mLoc.Invoke(null, new object[] { "$wa_roots_suffix" }) : "";
                foreach (string a in attrs)
                    t.Append("\n  ").Append((string)mAttrName.Invoke(null, new object[] { a })).Append(suffix).Append(": <color=#00FFFF>+").Append(dmgText).Append("</color>");
            }
            // The preview goes above whatever text CreateItemTooltip left. A null text is treated
            // as empty.
            tip.m_text = t.ToString() + "\n\n" + (tip.m_text ?? "");
        }

        // ---- Epic Loot background on the recipe icon --------------------------------
        // Hides the recipe icon's rarity background while the craft grid is shown.
        private static Transform FindDeep(Transform t, string name, int depth)
        {
            // Searches depth-first and returns the first match. Because the start is depth 0, it
            // finds names up to nine levels below t.
            if (t == null || depth > 8) return null;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == name) return c;
                Transform r = FindDeep(c, name, depth + 1);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Runs after other UpdateRecipe postfixes. It turns off the icon's active background
        /// sibling only while the grid object is active in the hierarchy. Any exception is
        /// swallowed silently.
        /// </summary>
        private static void UpdateRecipePost(InventoryGui __instance)
        {
            try
            {
                if (!inst.cfgElBg.Value || __instance.m_recipeIcon == null) return;
                Transform holder = __instance.m_recipeIcon.transform.parent;
                if (holder == null) return;
                Transform bg = holder.Find("magicItemIconBG");
                if (bg == null || !bg.gameObject.activeSelf) return;
                // While the grid has not been found, the deep search runs at most once per real
                // second. A destroyed cached transform compares equal to null under Unity's
                // equality, so the search then resumes.
                if (gridCache == null && Time.realtimeSinceStartup >= gridNextLook)
                {
                    gridNextLook = Time.realtimeSinceStartup + 1f;
                    gridCache = FindDeep(__instance.m_crafting, "PT_CraftGrid", 0);
                }
                if (gridCache != null && gridCache.gameObject.activeInHierarchy) bg.gameObject.SetActive(false);
            }
            catch { }
        }

        // ---- AutomaticFuel container search cache ---------------------------------
        // The search result is reused for cfgAfCache seconds per (center, range); every cached
        // container is null-checked before handout and the caller always gets a fresh list.

        private void TryPatchAfCache()
        {
            Type tTU = AccessTools.TypeByName("AutomaticFuel.TastyUtils");
            if (tTU == null)
            {
                if (Time.realtimeSinceStartup > giveUpAfter) afCacheDone = true;
                return;
            }
            afCacheDone = true;
            // The prefix can serve cached results. The postfix stores the fresh results whenever
            // the original method ran.
            var m = AccessTools.Method(tTU, "GetNearbyContainers", new[] { typeof(Vector3), typeof(float) });
            if (m == null) { Logger.LogWarning("AutomaticFuel cache: GetNearbyContainers not found."); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("AfGncPre", BindingFlags.Static | BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("AfGncPost", BindingFlags.Static | BindingFlags.NonPublic)));
            Logger.LogInfo("AutomaticFuel container search cache on (" + cfgAfCache.Value + " s).");
        }

        /// <summary>
        /// Snaps each input to a quarter-unit grid before mixing. For example, x = 10.1 gives
        /// round(40.4) = 40 and x = 10.2 gives 41, while 10.05 and 10.1 share 40.
        /// </summary>
        private static long AfKey(Vector3 c, float r)
        {
            // quarter-unit grid
            long px = Mathf.RoundToInt(c.x * 4f);
            long py = Mathf.RoundToInt(c.y * 4f);
            long pz = Mathf.RoundToInt(c.z * 4f);
            long pr = Mathf.RoundToInt(r * 4f);
            return px * 73856093L ^ py * 19349663L ^ pz * 83492791L ^ pr * 2654435761L;
        }

        static bool AfGncPre(Vector3 center, float range, ref List<Container> __result)
        {
            KeyValuePair<float, List<Container>> e;
            // The entry's Key holds an expiry in scaled Time.time, so a paused or slowed game also
            // slows expiry.
            if (afCache.TryGetValue(AfKey(center, range), out e) && Time.time < e.Key)
            {
                List<Container> l = new List<Container>(e.Value.Count);
                foreach (Container c in e.Value) if (c != null) l.Add(c);
                // Returning false makes Harmony skip the original. The postfix then sees
                // __runOriginal as false and stores nothing.
                __result = l; afHits++; AfReport();
                return false;
            }
            return true;
        }

        static void AfGncPost(Vector3 center, float range, List<Container> __result, bool __runOriginal)
        {
            if (!__runOriginal || __result == null || inst == null) return;
            // Once the cache holds more than 2000 entries, all of them are dropped at once instead
            // of being evicted one by one.
            if (afCache.Count > 2000) afCache.Clear();
            afCache[AfKey(center, range)] = new KeyValuePair<float, List<Container>>(
                Time.time + inst.cfgAfCache.Value, new List<Container>(__result));
            afMiss++; AfReport();
        }

        static void AfReport()
        {
            // Logs at most once every 300 real seconds. When afNextReport is not above zero, a
            // call only schedules the next report and resets the counters without logging.
            if (Time.realtimeSinceStartup < afNextReport || log == null) return;
            if (afNextReport > 0f) log.LogInfo("AutomaticFuel container searches last 5 min: "
                + (afHits + afMiss) + " asked, " + afMiss + " really done.");
            afNextReport = Time.realtimeSinceStartup + 300f;
            afHits = afMiss = 0;
        }

        // ---- Smoke puff cap ---------------------------------------------------

        private void PatchSmoke()
        {
            // Set before the patching, so a failure is logged once and not retried.
            smokeDone = true;
            try
            {
                // The spawn cap is active only for values 1..99. Zero or 100 and above leave Spawn
                // unpatched.
                if (cfgSmokeMax.Value > 0 && cfgSmokeMax.Value < 100)
                    h.Patch(AccessTools.Method(typeof(SmokeSpawner), "Spawn"),
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SmokeSpawnPre", BindingFlags.Static | BindingFlags.NonPublic)));
                // The lifetime patch is skipped when the multiplier is within 0.01 of 1. For
                // example, 1.005 leaves Awake unpatched.
                if (cfgSmokeTtl.Value > 0f && Math.Abs(cfgSmokeTtl.Value - 1f) > 0.01f)
                    h.Patch(AccessTools.Method(typeof(Smoke), "Awake"),
                        postfix: new HarmonyMethod(typeof(Plugin).GetMethod("SmokeAwakePost", BindingFlags.Static | BindingFlags.NonPublic)));
                Logger.LogInfo("Smoke limit: " + cfgSmokeMax.Value + " puffs, lifetime x" + cfgSmokeTtl.Value);
            }
            catch (Exception e) { Logger.LogError("Smoke patch failed: " + e.Message); }
        }

        static void SmokeSpawnPre()
        {
            int guard = 0;
            // Fades the oldest puff until the count falls below the cap. It stops after at most
            // five fades per spawn, because guard runs from 0 to 4.
            while (Smoke.GetTotalSmoke() >= inst.cfgSmokeMax.Value && guard++ < 5)
                Smoke.FadeOldest();
        }

        static void SmokeAwakePost(Smoke __instance)
        {
            // Multiplies each new puff's lifetime. For example, a setting of 0.5 halves it.
            if (__instance != null) __instance.m_ttl *= inst.cfgSmokeTtl.Value;
        }

        // ---- Side panels: keep the menu panels stacked in one column ------------------

        static Rect LocalRect(RectTransform rt, Transform space)
        {
            // Corners 0 and 2 are opposite corners. Taking the min and max after conversion gives
            // a positive-size rect even when the transform is flipped or rotated.
            rt.GetWorldCorners(wc);
            Vector3 a = space.InverseTransformPoint(wc[0]);
            Vector3 b = space.InverseTransformPoint(wc[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        void LateUpdate()
        {
            // Hooks only once. If the option is off at start, the hook is added on the first
            // LateUpdate after it is turned on.
            if (!sideHooked && cfgSidePanels != null && cfgSidePanels.Value)
            {
                sideHooked = true;
                Canvas.willRenderCanvases += SideBeforeRender;
            }
        }

        void SideBeforeRender()
        {
            try { AlignSidePanels(); }
            catch (Exception e)
            {
                Logger.LogWarning("Side panel align: " + e.Message);
                // Both disabling the option and unhooking stop the failing pass from running
                // again.
                cfgSidePanels.Value = false;   // don't retry every frame
                Canvas.willRenderCanvases -= SideBeforeRender;
            }
        }

        // A rect that belongs to another panel wearing this panel as decoration.
        static bool UnderSatellite(Transform t, Transform root)
        {
            // Walks from t up to root but excludes root, so root itself is never treated as a
            // satellite here.
            for (Transform x = t; x != null && x != root; x = x.parent)
                if (sideSatellites.Contains(x)) return true;
            return false;
        }

        static bool Drawn(Graphic g)
        {
            // Graphics that are disabled, culled, or below 0.02 alpha on their own color or
            // inherited alpha count as not drawn.
            if (g == null || !g.enabled || g.color.a < 0.02f) return false;
            CanvasRenderer cr = g.canvasRenderer;
            if (cr == null || cr.cull || cr.GetInheritedAlpha() < 0.02f) return false;
            Image img = g as Image; if (img != null && img.sprite == null && img.color.a < 0.5f) return false;  // invisible blocker
            return true;
        }

        /// <summary>
        /// Builds the union of the drawn graphics' rects in space. It skips graphics under
        /// satellites and those under one unit in either size. For example, 0..100 by 0..50 unioned
        /// with 80..120 by 10..60 gives 0..120 by 0..60.
        /// </summary>
        static Rect VisualRect(RectTransform rt, Transform space, out bool any)
        {
            rt.GetComponentsInChildren<Graphic>(false, gtmp);
            any = false;
            Rect r = default(Rect);
            foreach (Graphic g in gtmp)
            {
                if (!Drawn(g)) continue;
                // rt's own graphic is kept even if rt is itself in the satellite set.
                if (g.transform != rt && UnderSatellite(g.transform, rt)) continue; // belongs to another panel
                Rect r2 = LocalRect(g.rectTransform, space);
                if (r2.width < 1f || r2.height < 1f) continue;
                r = any ? Rect.MinMaxRect(Mathf.Min(r.xMin, r2.xMin), Mathf.Min(r.yMin, r2.yMin),
                    Mathf.Max(r.xMax, r2.xMax), Mathf.Max(r.yMax, r2.yMax)) : r2;
                any = true;
            }
            return any ? r : LocalRect(rt, space); // empty panel: its own box
        }
        static Rect VisualRect(RectTransform rt, Transform space) { bool any; return VisualRect(rt, space, out any); }

        void AlignSidePanels()
        {
            if (cfgSidePanels == null || !cfgSidePanels.Value) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || gui.m_player == null) return;
            RectTransform player = gui.m_player;
            Transform space = player.parent;
            if (space == null) return;

            Rect pr = LocalRect(player, space);

            // 1) which panels (rescanned twice a second, so panels added later are picked up)
            if (Time.unscaledTime >= sideNextScan)
            {
                sideNextScan = Time.unscaledTime + 0.5f;
                sideList.Clear();
                sideSatellites.Clear();
                // Both lists are cleared first, so panels that have gone away since the last scan
                // drop out.
                Collect(player, space, pr);
                Collect(space, space, pr);
                if (!sideDumped && sideList.Count > 0)     // log the found panels once
                {
                    sideDumped = true;
                    var sb = new System.Text.StringBuilder("[SidePanels] frame " + pr + ", items:");
                    foreach (var rtx in sideList)
                        sb.Append("\n   ").Append(rtx.parent == player ? "player/" : "gui/").Append(rtx.name)
                          .Append("  rect ").Append(LocalRect(rtx, space)).Append("  visual ").Append(VisualRect(rtx, space));
                    Logger.LogInfo(sb.ToString());
                }
            }
            // With fewer than two panels there is nothing to stack.
            if (sideList.Count < 2) return;

            // 2) group into rows by measured visual extent
            var items = new List<KeyValuePair<RectTransform, Rect>>();
            foreach (RectTransform rtx in sideList)
                if (rtx != null && rtx.gameObject.activeInHierarchy)
                    items.Add(new KeyValuePair<RectTransform, Rect>(rtx, VisualRect(rtx, space)));
            items.Sort((p1, p2) =>
            {
                // Top first; left to right in the same row.
                int c = p2.Value.yMax.CompareTo(p1.Value.yMax);
                // Tops within one unit count as level and are ordered by their left edge.
                return Mathf.Abs(p2.Value.yMax - p1.Value.yMax) < 1f ? p1.Value.xMin.CompareTo(p2.Value.xMin) : c;
            });

            var rows = new List<SideRow>();
            foreach (KeyValuePair<RectTransform, Rect> item in items)
            {
                SideRow row = rows.Count > 0 ? rows[rows.Count - 1] : null;
                bool same = false;
                if (row != null)
                {
                    float ov = Mathf.Min(row.top, item.Value.yMax) - Mathf.Max(row.bot, item.Value.yMin);
                    // An item joins the last row when the vertical overlap exceeds half of the
                    // smaller of its height and the row's height. For example, a row spanning
                    // 100..300 and an item spanning 150..250 overlap by 100, which is more than
                    // 50.
                    same = ov > 0.5f * Mathf.Min(item.Value.height, row.top - row.bot);
                    if (same)   // panels that overlap horizontally never share a row
                        foreach (Rect other in row.rects)
                            if (other.xMax > item.Value.xMin + 1f && item.Value.xMax > other.xMin + 1f) { same = false; break; }
                }
                if (same)
                {
                    row.items.Add(item.Key); row.rects.Add(item.Value);
                    row.top = Mathf.Max(row.top, item.Value.yMax);
                    row.bot = Mathf.Min(row.bot, item.Value.yMin);
                }
                else
                    rows.Add(new SideRow { items = { item.Key }, rects = { item.Value }, top = item.Value.yMax, bot = item.Value.yMin });
            }
            // Tall rows first, small rows below them.
            float tall = 0f;
            foreach (SideRow row in rows) tall = Mathf.Max(tall, row.top - row.bot);
            var ordered = new List<SideRow>();
            // Rows at least 70% as tall as the tallest row keep their order and come first. With a
            // tallest row of 400, a 300 row leads and a 200 row follows.
            foreach (SideRow row in rows) if (row.top - row.bot >= 0.7f * tall) ordered.Add(row);
            foreach (SideRow row in rows) if (row.top - row.bot < 0.7f * tall) ordered.Add(row);
            rows = ordered;

            // Gaps shrink (never panel sizes) when the column is taller than the player panel.
            float total = 0f;
            foreach (SideRow row in rows) total += row.top - row.bot;
            float gap = cfgSideGap.Value;
            // For example, three rows totalling 500 with gap 20 against a player height of 520
            // give 540, so the gap becomes (520-500)/2 = 10. A total above the player height gives
            // a gap of 0.
            if (rows.Count > 1 && total + gap * (rows.Count - 1) > pr.height)
                gap = Mathf.Max(0f, (pr.height - total) / (rows.Count - 1));

            // Top row first: each row's top edge lands on the floor left by the row above.
            float floor = pr.yMax;
            foreach (SideRow row in rows)
            {
                for (int i = 0; i < row.items.Count; i++)
                {
                    float dy = floor - row.rects[i].yMax;
                    // The offset is converted from space-local to world units. Shifts of 0.5 or
                    // less are skipped, so nearly placed panels are not nudged every frame.
                    if (Mathf.Abs(dy) > 0.5f) row.items[i].position += space.TransformVector(new Vector3(0f, dy, 0f));
                }
                floor -= row.top - row.bot + gap;
            }
        }
    }
}
