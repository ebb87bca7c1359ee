/*
 * Adds diagnostics, drop and crate merging, and render-cost trimming to the plugin, plus trace
 * logging for egg hatches and ghost spawn effects. ChestDiag and OwnFrame only read state and
 * write log lines; Timed wraps a piece of work and files its time under a label that OwnFrame sums
 * up and clears every 300 s. MergeDrops groups owned, stackable drops by item name, skips those
 * rejected by NeverTouch or OnPiece, and pours small stacks into big ones; MergeCrates does the
 * same for cargo crates collected by the Container Awake postfix, using GrowCrate and DropSunkKey.
 * AddCullLods, SimplifyParticles and SweepParticles change prefab and scene render settings, and
 * ApplyGfx sets quality settings and camera layer cull distances. The static helpers share
 * reflection handles, caches and the inst field.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        // One log line while the inventory or the piece selection is up: what the Conveniences mod
        // reports as nearby chests, what its registry holds and what the scene holds. Read-only.
        private void ChestDiag()
        {
            // Nothing is logged without a local player.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool menuOpen = (InventoryGui.instance != null && InventoryGui.IsVisible())
                || (Hud.instance != null && Hud.IsPieceSelectionVisible());
            // Runs only while a menu is open and at most once per 20 s of real time; nextChestDiag
            // moves forward only when a line is about to be written.
            if (!menuOpen || Time.realtimeSinceStartup < nextChestDiag) return;
            nextChestDiag = Time.realtimeSinceStartup + 20f;
            // The reflection lookup happens lazily. While the report method is missing, the lookup
            // is retried on each throttled call, but chestDiagMissing keeps the warning to a
            // single log line.
            if (mChestReport == null)
            {
                Type conv = AccessTools.TypeByName("PassiveTree.Conveniences");
                Type reg = AccessTools.TypeByName("PassiveTree.Registry");
                mChestReport = conv == null ? null : AccessTools.Method(conv, "ChestReport", new System.Type[] { typeof(Vector3) });
                fPovChests = reg == null ? null : AccessTools.Field(reg, "Chests");
                if (mChestReport == null)
                {
                    if (!chestDiagMissing) Logger.LogWarning("[ChestDiag] Path of Valheiman's chest report not found.");
                    chestDiagMissing = true;
                    return;
                }
            }
            Vector3 p = player.transform.position;
            string report;
            // MethodInfo.Invoke wraps an exception from the target in a TargetInvocationException,
            // so the inner exception's type and message are reported when there is one.
            try { report = (string)mChestReport.Invoke(null, new object[] { p }); }
            catch (Exception e) { report = "report threw " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
            // The registry it walks, and the containers in the scene.
            int povCount = -1;
            int povAlive = 0;
            int povNear = 0;
            // povCount stays -1 when the registry field is missing or its value is not an IList.
            // An entry counts as alive only if it is a Container that Unity's == null check does
            // not treat as destroyed. 900 is 30 m squared.
            IList pov = fPovChests == null ? null : fPovChests.GetValue(null) as IList;
            if (pov != null)
            {
                povCount = pov.Count;
                foreach (object o in pov)
                {
                    Container c = o as Container;
                    if (c == null) continue;
                    povAlive++;
                    if ((c.transform.position - p).sqrMagnitude < 900f) povNear++;
                }
            }
            int inScene = 0;
            int inSceneUsed = 0;
            // A single scan of all loaded Containers, reused below for the 40 m world-level tally
            // (1600 is 40 squared).
            Container[] scene = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            foreach (Container c in scene)
            {
                if (c == null || (c.transform.position - p).sqrMagnitude >= 900f) continue;
                inScene++;
                Inventory ci = c.GetInventory();
                if (ci != null && ci.NrOfItems() > 0) inSceneUsed++;
            }
            // -1 means the player has no inventory.
            int inPack = player.GetInventory() == null ? -1 : player.GetInventory().CountItems("$item_wood", -1, true);
            // World-level spread in the chests, with Conveniences' own figure beside it.
            System.Text.StringBuilder wl = new System.Text.StringBuilder();
            wl.Append(" | world level ").Append(Game.m_worldLevel);
            string[] lvlNames = { "$item_wood", "$item_iron", "$item_crystal", "$item_stone", "$item_flametal", "$item_blackmetal" };
            foreach (string lvlName in lvlNames)
            {
                int allCount = 0;
                int atLevel = 0;
                int minLvl = int.MaxValue;
                int maxLvl = int.MinValue;
                foreach (Container c in scene)
                {
                    if (c == null || (c.transform.position - p).sqrMagnitude >= 1600f) continue;
                    Inventory ci = c.GetInventory();
                    if (ci == null) continue;
                    foreach (ItemDrop.ItemData it in ci.GetAllItems())
                    {
                        if (it == null || it.m_shared == null || it.m_shared.m_name != lvlName) continue;
                        allCount += it.m_stack;
                        // atLevel counts stacks whose world level is at or above the game's
                        // current world level. Min and max are printed only when allCount > 0,
                        // because otherwise they still hold the int extremes.
                        if (it.m_worldLevel >= Game.m_worldLevel) atLevel += it.m_stack;
                        if (it.m_worldLevel < minLvl) minLvl = it.m_worldLevel;
                        if (it.m_worldLevel > maxLvl) maxLvl = it.m_worldLevel;
                    }
                }
                // -9 means the Chests or InBoxes method was not found, and -8 means looking them
                // up or calling them threw. Otherwise the value is what InBoxes returns for the
                // chest collection that Chests gives for this player.
                int povInBoxes = -9;
                try
                {
                    Type cv = AccessTools.TypeByName("PassiveTree.Conveniences");
                    MethodInfo chestsM = AccessTools.Method(cv, "Chests", new System.Type[] { typeof(Player) });
                    MethodInfo inBoxesM = AccessTools.Method(cv, "InBoxes");
                    if (chestsM != null && inBoxesM != null)
                        povInBoxes = (int)inBoxesM.Invoke(null, new object[] { lvlName, chestsM.Invoke(null, new object[] { player }) });
                }
                catch { povInBoxes = -8; }
                wl.Append(" | ").Append(lvlName).Append(" in chests within 40 m: ").Append(allCount)
                    .Append(", counted by world level ").Append(atLevel)
                    .Append(allCount > 0 ? " (item world level " + minLvl + ".." + maxLvl + ")" : "")
                    .Append(", PoV ").Append(povInBoxes);
            }
            Logger.LogInfo("[ChestDiag] PoV: " + report + " | PoV registry " + povCount + " (" + povAlive + " alive, " + povNear + " within 30 m)"
                + " | chests in scene within 30 m: " + inScene + " (" + inSceneUsed + " not empty)"
                + " | wood in bag " + inPack + wl);
        }

        // Own-cost measurement, only with OwnCost on: times each piece of work and logs a
        // summary every 5 minutes. No writes, nothing saved.
        private void Timed(string what, Action a)
        {
            // With OwnCost off or unbound, the action simply runs, with no timing and no
            // bookkeeping.
            if (cfgOwnCost == null || !cfgOwnCost.Value) { a(); return; }
            ownSw.Reset();
            ownSw.Start();
            try { a(); }
            finally
            {
                ownSw.Stop();
            }
            // If the action throws, the finally block still stops the stopwatch, but the exception
            // leaves before the time is recorded, so failed runs never reach the totals.
            double ms = ownSw.Elapsed.TotalMilliseconds;
            double[] slot;
            // Each label gets one array of total ms, worst single call and call count, kept until
            // OwnFrame clears the dictionary. Example: runs of 2 ms and 5 ms under one label give
            // {7, 5, 2}.
            if (!ownCost.TryGetValue(what, out slot)) ownCost[what] = slot = new double[3];
            slot[0] += ms;                 // total
            if (ms > slot[1]) slot[1] = ms; // worst call
            slot[2] += 1;                  // calls
        }
        private void OwnFrame()
        {
            if (cfgOwnCost == null || !cfgOwnCost.Value) return;
            // Real frame time that ignores time scale. A 130 ms frame counts in both the over-50
            // and the over-120 tallies.
            float ms = Time.unscaledDeltaTime * 1000f;
            if (ms > 50f) slowFrames++;
            if (ms > 120f) verySlowFrames++;
            if (ms > worstFrame) worstFrame = ms;
            float t = Time.realtimeSinceStartup;
            // The first call only arms the timer, so the first report arrives 300 s after
            // measuring starts.
            if (ownReportAt == 0f) { ownReportAt = t + 300f; return; }
            if (t < ownReportAt) return;
            ownReportAt = t + 300f;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(
                "[Own cost] last 5 min: frames over 50 ms " + slowFrames + ", over 120 ms " + verySlowFrames + ", worst " + worstFrame.ToString("0") + " ms. StutterFixes work:");
            foreach (KeyValuePair<string, double[]> kv in ownCost)
                sb.Append(" ").Append(kv.Key).Append(" ").Append(kv.Value[0].ToString("0"))
                    .Append(" ms in ").Append(kv.Value[2]).Append(" runs (max ").Append(kv.Value[1].ToString("0.0")).Append(");");
            // -1 means the drop list could not be read as a List<ItemDrop>. If reading throws, the
            // value stays 0.
            int drops = 0; try { var l = fDrops != null ? fDrops.GetValue(null) as System.Collections.Generic.List<ItemDrop> : null; drops = l == null ? -1 : l.Count; } catch { }
            sb.Append(" loaded drops now ").Append(drops).Append(".");
            Logger.LogInfo(sb.ToString());
            // Every report starts a fresh 5-minute window for the label totals and the frame
            // counters.
            ownCost.Clear(); slowFrames = verySlowFrames = 0; worstFrame = 0f;
        }

        // Stack merging: fuse nearby dropped items of the same item+quality+variant into few increasingly
        // large stacks. The merge radius grows with the age of the drops, up to MergeMax.
        private static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Drops of the same item name still differ if quality, variant, world level or crafter
            // differ, and these must all match before custom data is compared.
            if (a.m_quality != b.m_quality || a.m_variant != b.m_variant || a.m_worldLevel != b.m_worldLevel || a.m_crafterID != b.m_crafterID) return false;
            Dictionary<string, string> ca = a.m_customData, cb = b.m_customData;
            int na = ca == null ? 0 : ca.Count, nb = cb == null ? 0 : cb.Count;
            // A null dictionary counts as empty, so null matches {} but one entry does not match
            // none. With equal counts, requiring each key of a to exist in b with the same value
            // is enough for equality.
            if (na != nb) return false;
            if (na == 0) return true;
            foreach (KeyValuePair<string, string> kv in ca)
            {
                string v;
                if (!cb.TryGetValue(kv.Key, out v) || v != kv.Value) return false;
            }
            return true;
        }
        private void MergeDrops()
        {
            List<ItemDrop> drops = fDrops != null ? fDrops.GetValue(null) as List<ItemDrop> : null;
            // Fewer than two loaded drops leaves nothing to merge. ZNetScene is needed to destroy
            // emptied drops.
            if (drops == null || drops.Count < 2 || ZNetScene.instance == null) return;
            // reused buckets, no allocation per check
            foreach (List<ItemDrop> bucket in mergeBuckets.Values) bucket.Clear();
            // One sweep groups merge candidates by item name.
            foreach (ItemDrop d in drops)
            {
                if (d == null || d.m_itemData == null) continue;
                ZNetView nv = fDropNv.GetValue(d) as ZNetView;
                // Only drops whose ZNetView is valid and owned by this client take part, so every
                // stack change and destroy comes from the owner.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                ItemDrop.ItemData.SharedData sd = d.m_itemData.m_shared;
                // Unstackable items and stacks already at their maximum have nothing to give or
                // receive.
                if (sd == null || sd.m_maxStackSize <= 1 || d.m_itemData.m_stack >= sd.m_maxStackSize) continue;
                // Fish are not merged.
                if (d.GetComponent<Fish>() != null) continue;
                if (NeverTouch(d)) continue;
                if (OnPiece(d)) continue;             // sitting on a building: left there, see SkipOnPieces
                string name = sd.m_name;
                List<ItemDrop> bucket;
                // Buckets are keyed by the shared item name and live across calls, being cleared
                // rather than recreated. The full item equality is checked later, pair by pair,
                // with SameData.
                if (!mergeBuckets.TryGetValue(name, out bucket)) { mergeBuckets[name] = bucket = new List<ItemDrop>(); }
                bucket.Add(d);
            }
            foreach (List<ItemDrop> list in mergeBuckets.Values)
            {
                // A single drop of a name has no partner.
                if (list.Count < 2) continue;
                // biggest stacks first: small ones pour into them
                list.Sort((a, b) => b.m_itemData.m_stack.CompareTo(a.m_itemData.m_stack));
                // Because the list is sorted largest first, drop a at index i only pulls from
                // later drops whose stacks are no larger. The inner loop stops once a is full.
                for (int i = 0; i < list.Count; i++)
                {
                    ItemDrop a = list[i];
                    if (a == null) continue;
                    int maxA = a.m_itemData.m_shared.m_maxStackSize;
                    for (int j = i + 1; j < list.Count && a.m_itemData.m_stack < maxA; j++)
                    {
                        ItemDrop b = list[j];
                        if (b == null) continue;
                        // Grows with the age of the older drop; Max stays a cap.
                        float radius = Mathf.Min(cfgMergeMax.Value, cfgMergeBase.Value + cfgMergeGrow.Value * (float)Math.Max(Age(a), Age(b)) / 60f);
                        // Example: base 1 m, grow 0.5 m per minute and max 4 m, with the older
                        // drop 180 s old, gives min(4, 1 + 0.5 × 3) = 2.5 m. Distances are
                        // compared squared.
                        if ((b.transform.position - a.transform.position).sqrMagnitude > radius * radius) continue;
                        if (!SameData(a.m_itemData, b.m_itemData)) continue;
                        // Example: a max stack of 50, a holding 40 and b holding 25 moves 10,
                        // which leaves a at 50 and b at 15, and b is then saved.
                        int move = Math.Min(b.m_itemData.m_stack, maxA - a.m_itemData.m_stack);
                        if (move <= 0) continue;
                        a.m_itemData.m_stack += move;
                        mDropSave.Invoke(a, null); // persistence writes stack, quality and data
                        b.m_itemData.m_stack -= move;
                        if (b.m_itemData.m_stack <= 0)
                        {
                            // An emptied drop is destroyed through ZNetScene and set to null in
                            // the list, so later outer and inner passes skip it.
                            ZNetScene.instance.Destroy(b.gameObject);
                            list[j] = null;
                        }
                        else mDropSave.Invoke(b, null);
                    }
                }
            }
        }

        // True when the drop is sitting on something solid that is not an item pile: a building floor,
        // a table, a container lid. Downward rays only.
        private static bool OnPiece(ItemDrop d)
        {
            // With SkipOnPieces off or no plugin instance, no drop counts as on a piece, and no
            // raycast is made.
            if (inst == null || !inst.cfgSkipOnPieces.Value) return false;
            Vector3 pos = d.transform.position;
            int id = d.GetInstanceID();
            KeyValuePair<Vector3, bool> cached;
            // The result is cached per instance id and reused until the drop has moved 0.1 m or
            // more (0.01 squared).
            if (onPieceCache.TryGetValue(id, out cached) && (cached.Key - pos).sqrMagnitude < 0.01f) return cached.Value;
            // -1 marks the mask as not built yet, so the layer lookup runs once.
            if (onPieceMask == -1)
                onPieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "terrain", "vehicle");
            bool found = false;
            // The ray starts 0.3 m above the drop and travels 1.6 m, so it reaches 1.3 m below it.
            // Triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(pos + Vector3.up * 0.3f, Vector3.down, 1.6f, onPieceMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue; Collider nearestCol = null;
            foreach (RaycastHit h in hits)
                if (h.distance < nearest && h.collider.GetComponentInParent<ItemDrop>() == null) { nearest = h.distance; nearestCol = h.collider; }
            // Hits on other drops are skipped, so items lying on a pile are judged by whatever
            // lies under the pile. The drop counts as on a piece only if the nearest remaining
            // collider has a Piece in its parents.
            if (nearestCol != null && nearestCol.GetComponentInParent<Piece>() != null) found = true;
            // Beyond 5000 entries the whole cache is dropped instead of being pruned.
            if (onPieceCache.Count > 5000) onPieceCache.Clear();
            onPieceCache[id] = new KeyValuePair<Vector3, bool>(pos, found);
            return found;
        }

        // Drops this mod never touches: comma separated name patterns from NeverTouch. Trailing * is
        // a prefix match, otherwise the pattern has to appear inside the name. Empty list, nothing skipped.
        private static bool NeverTouch(ItemDrop d)
        {
            // Without a plugin instance nothing is excluded.
            if (inst == null) return false;
            string raw = inst.cfgNeverTouch.Value;
            // The patterns are re-parsed only when the config value is a different string object,
            // so the split runs once per change, not once per drop.
            if (!ReferenceEquals(raw, neverRaw))
            {
                neverRaw = raw;
                neverPats = raw.Split(',')
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0).ToArray();
            }
            if (neverPats.Length == 0) return false;
            // Matching uses the GameObject name, ignoring case. Example: "Wood*" matches
            // "Wood(Clone)" as a prefix, "Fish" matches anywhere in "Fish1(Clone)", and "*" alone
            // matches every name.
            string n = d.gameObject.name;
            foreach (string p in neverPats)
                if (p.EndsWith("*") ? n.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : n.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The age comes from a reflected method that returns a TimeSpan. If the call fails, the
        /// age is 0, so the merge radius falls back to min(Max, Base).
        /// </summary>
        private static double Age(ItemDrop d)
        {
            try { return ((TimeSpan)mSince.Invoke(d, null)).TotalSeconds; }
            catch { return 0.0; }
        }

        // Cargo crates, tracked as they wake so nearby ones can be merged.
        private static void ContainerAwakePost(Container __instance)
        {
            // Harmony postfix on Container.Awake. Only names that start with "CargoCrate",
            // compared case-sensitively, are added to the set.
            if (__instance != null && __instance.gameObject.name.StartsWith("CargoCrate", StringComparison.Ordinal))
                crates.Add(__instance);
        }
        private void MergeCrates()
        {
            // Destroyed crates are pruned from the set on every call, even when there are too few
            // to merge.
            if (crates.Count < 2 || ZNetScene.instance == null) { crates.RemoveWhere(c => c == null); return; }
            crates.RemoveWhere(c => c == null);
            crateList.Clear();
            foreach (Container c in crates)
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only crates this client owns, that are not open, and that have an inventory are
                // candidates.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                if (c.IsInUse() || c.GetInventory() == null) continue;
                crateList.Add(c);
            }
            float r = cfgCrateRadius.Value * cfgCrateRadius.Value;
            int merged = 0;
            // Crates holding the most items come first, so contents flow into the fullest crate
            // nearby.
            crateList.Sort((a, b) => b.GetInventory().NrOfItems().CompareTo(a.GetInventory().NrOfItems())); // busiest first
            for (int i = 0; i < crateList.Count; i++)
            {
                Container a = crateList[i];
                if (a == null) continue;
                for (int j = i + 1; j < crateList.Count; j++)
                {
                    Container b = crateList[j];
                    if (b == null) continue;
                    if ((b.transform.position - a.transform.position).sqrMagnitude > r) continue;
                    // The target grows before the move so it has room for everything coming in. A
                    // crate that still holds items after MoveAll stays in place and can be merged
                    // again later.
                    GrowCrate(a, b.GetInventory().NrOfItems());
                    a.GetInventory().MoveAll(b.GetInventory());
                    // Only a crate that ends up empty is removed. Its salvage key is dropped
                    // before the destroy because DropSunkKey still reads its ZDO.
                    if (b.GetInventory().NrOfItems() == 0)
                    {
                        DropSunkKey(b); // the emptied crate's key leaves the world key ledger
                        crates.Remove(b);
                        ZNetScene.instance.Destroy(b.gameObject);
                        crateList[j] = null;
                        merged++;
                    }
                }
            }
            if (merged > 0) Logger.LogInfo("Cargo crates merged: " + merged);
        }
        // Make room for what is coming in, up to 8 rows.
        private static void GrowCrate(Container c, int extra)
        {
            Inventory inv = c.GetInventory();
            int w = (int)fInventoryWidth.GetValue(inv), h = (int)fInventoryHeight.GetValue(inv);
            // The row count needed is (items + incoming) divided by the width, rounded up and
            // capped at 8. Example: width 4 with 10 items held and 7 incoming gives ceil(17 / 4) =
            // 5, so a 3-row crate grows to 5 rows. A crate never shrinks.
            int need = Mathf.Min(8, Mathf.CeilToInt((inv.NrOfItems() + extra) / (float)Mathf.Max(1, w)));
            if (need <= h) return;
            fInventoryHeight.SetValue(inv, need);
            // The inventory and the Container's own height field are both set, so they agree on
            // the size.
            fContainerHeight.SetValue(c, need);
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            if (zdo != null) zdo.Set("pt.salvage.h", need); // restored on load, otherwise the items fall out again
        }
        // The emptied crate's salvage key is removed from Path of Valheiman's world keys.
        // Reflection into an optional mod: no crash if it is gone.
        private static void DropSunkKey(Container c)
        {
            try
            {
                // A crate with no ZDO or no stored key is left alone.
                ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
                if (zdo == null) return;
                string key = zdo.GetString("pt.salvage.k", "");
                if (key.Length == 0) return;
                if (mWkRemove == null)
                {
                    Type wk = AccessTools.TypeByName("PassiveTree.WorldKeys");
                    if (wk != null) mWkRemove = AccessTools.Method(wk, "Remove", new Type[] { typeof(string) });
                }
                // The WorldKeys method is looked up once and then cached. If the mod is missing,
                // the handle stays null and the key is simply not removed.
                if (mWkRemove != null) mWkRemove.Invoke(null, new object[] { key });
            }
            catch { }
        }

        private void AddCullLods()
        {
            // Patterns are comma separated and trimmed. A trailing * matches a prefix, a leading *
            // matches a suffix, and anything else matches inside the name, all ignoring case. An
            // empty list or a screen height of 0 or less disables the feature.
            string[] pats = cfgLodNames.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (pats.Length == 0 || cfgLodScreen.Value <= 0f) return;
            int added = 0, tight = 0;
            HashSet<string> comps = new HashSet<string>();
            // This changes the registered prefabs, so objects spawned from them afterwards inherit
            // the LOD setup. ZNetScene must already exist.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                bool hit = false;
                foreach (string p in pats)
                    if (p.EndsWith("*") ? go.name.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase)
                        : p.StartsWith("*") ? go.name.EndsWith(p.Substring(1), StringComparison.OrdinalIgnoreCase)
                        : go.name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
                if (!hit) continue;
                // The component type names found on matched prefabs are gathered only for the log
                // line.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    if (c != null) comps.Add(c.GetType().Name);
                LODGroup lg = go.GetComponent<LODGroup>();
                Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
                // A prefab without renderers has nothing to cull.
                if (rends.Length == 0) continue;
                if (lg != null)
                {
                    // Already has LODs: only the last level gets the distance.
                    LOD[] lods = lg.GetLODs();
                    if (lods.Length == 0) continue;
                    // Unity culls an object once its screen-relative height falls below the last
                    // LOD's transition, so raising that value culls it sooner. Example: [0.04,
                    // 0.02] with a setting of 0.05 becomes [0.051, 0.05], because each earlier
                    // level is kept at least 0.001 above the next.
                    if (lods[lods.Length - 1].screenRelativeTransitionHeight < cfgLodScreen.Value)
                    {
                        lods[lods.Length - 1].screenRelativeTransitionHeight = cfgLodScreen.Value;
                        for (int k = lods.Length - 2; k >= 0; k--)
                            lods[k].screenRelativeTransitionHeight = Mathf.Max(lods[k].screenRelativeTransitionHeight, lods[k + 1].screenRelativeTransitionHeight + 0.001f);
                        lg.SetLODs(lods);
                    }
                    // A prefab that already has LODs counts as tightened even when its last level
                    // was already at or above the setting.
                    tight++; continue;
                }
                // A single LOD level holding all renderers, including inactive children, makes the
                // whole prefab vanish below the configured screen height.
                lg = go.AddComponent<LODGroup>();
                lg.SetLODs(new LOD[] { new LOD(cfgLodScreen.Value, rends) });
                lg.RecalculateBounds();
                added++;
            }
            Logger.LogInfo("Distance cull: " + added + " prefabs got a cull distance, " + tight + " had LODs (tightened). Components on them: " + string.Join(", ", comps.ToArray()));
        }

        // Particle systems already spawned: pause them while out of view.
        private void SweepParticles()
        {
            int n = 0;
            ParticleSystem[] all = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
            foreach (ParticleSystem ps in all)
            {
                // Each instance id is handled only once, so repeated sweeps only look at new
                // systems.
                if (ps == null || !psDone.Add(ps.GetInstanceID())) continue;
                // Particle modules are structs that forward to the native system, so setting a
                // property on the local copy changes the system itself.
                var m = ps.main;
                if (m.cullingMode != ParticleSystemCullingMode.Pause)
                {
                    m.cullingMode = ParticleSystemCullingMode.Pause;
                    n++;
                }
            }
            // Past 200000 ids the set is emptied, and every system is then checked again on the
            // next sweep.
            if (psDone.Count > 200000) psDone.Clear();
            psSwept += n;
            // The log line appears only on the first sweep that changes anything, meaning the
            // running total equals this sweep's count.
            if (n > 0 && psSwept == n) Logger.LogInfo("Particles: " + n + " already spawned systems set to pause off screen.");
        }

        // Particle simplification: shrink and cap how many particles each prefab's system holds,
        // scale its emission, and optionally drop collision and lights and pause it off screen.
        private void SimplifyParticles()
        {
            int systems = 0, prefabs = 0;
            // The scale is kept between 0.05 and 1, so particles are only ever reduced.
            float scale = Mathf.Clamp(cfgPartScale.Value, 0.05f, 1f);
            int capCfg = cfgPartCap.Value;
            HashSet<GameObject> done = new HashSet<GameObject>();
            var lists = new List<System.Collections.Generic.List<GameObject>>();
            // Both prefab lists are walked, and the done set keeps a prefab that appears in both
            // from being processed twice.
            lists.Add(ZNetScene.instance.m_prefabs); lists.Add(ZNetScene.instance.m_nonNetViewPrefabs);
            foreach (var list in lists)
            {
                if (list == null) continue;
                foreach (GameObject go in list)
                {
                    if (go == null || !done.Add(go)) continue;
                    ParticleSystem[] pss = go.GetComponentsInChildren<ParticleSystem>(true);
                    if (pss.Length == 0) continue;
                    prefabs++;
                    foreach (ParticleSystem ps in pss)
                    {
                        try
                        {
                            var m = ps.main;
                            // Example: 1000 max particles at scale 0.25 gives 250, and a cap of
                            // 100 lowers that to 100. The result is never below 1.
                            int max = Mathf.Max(1, Mathf.CeilToInt(m.maxParticles * scale));
                            if (capCfg > 0) max = Mathf.Min(max, capCfg);
                            m.maxParticles = max;

                            var em = ps.emission;
                            // The current rates are multiplied, so each call scales them once
                            // more.
                            em.rateOverTimeMultiplier *= scale;
                            em.rateOverDistanceMultiplier *= scale;

                            // Each option only switches a feature off and never turns one on.
                            if (cfgPartCollision.Value) { var c = ps.collision; c.enabled = false; }
                            if (cfgPartLights.Value) { var l = ps.lights; l.enabled = false; }
                            if (cfgPartPauseOffscreen.Value) m.cullingMode = ParticleSystemCullingMode.Pause;
                            systems++;
                        }
                        catch { }
                    }
                }
            }
            Logger.LogInfo("Particles simplified: " + systems + " systems in " + prefabs + " prefabs (x" + scale + ", cap " + capCfg + ").");
        }

        // Quality settings, then per-layer cull distances on the game camera, so items, small
        // objects and decor stop being drawn beyond their distance.
        private void ApplyGfx()
        {
            // A quality setting is written only when it is configured above 0 and differs from the
            // current value by more than a small tolerance.
            if (cfgLodBias.Value > 0f && Math.Abs(QualitySettings.lodBias - cfgLodBias.Value) > 0.001f)
                QualitySettings.lodBias = cfgLodBias.Value;
            if (cfgMaxLod.Value > 0 && QualitySettings.maximumLODLevel != cfgMaxLod.Value)
                QualitySettings.maximumLODLevel = cfgMaxLod.Value;
            if (cfgShadowDist.Value > 0f && Math.Abs(QualitySettings.shadowDistance - cfgShadowDist.Value) > 0.01f)
                QualitySettings.shadowDistance = cfgShadowDist.Value;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
            if (cam == null) return;
            // All three off: touch nothing.
            if (!(cfgCullItems.Value > 0f || cfgCullSmall.Value > 0f || cfgCullDecor.Value > 0f)) return;
            // layerCullDistances returns an array of 32 entries, where 0 means the camera's far
            // plane is used. Changes only take effect when a full array is assigned back.
            float[] arr = cam.layerCullDistances;
            if (arr == null || arr.Length != 32) return;
            // Starting from the camera's current values keeps the distances of every other layer
            // unchanged.
            for (int i = 0; i < 32; i++) cullArr[i] = arr[i];
            bool changed = SetCull("item", cfgCullItems.Value);
            changed |= SetCull("Default_small", cfgCullSmall.Value);
            changed |= SetCull("piece_nonsolid", cfgCullDecor.Value);
            // The camera is only reassigned when at least one layer actually changed.
            if (changed) cam.layerCullDistances = cullArr;
        }
        private bool SetCull(string layer, float d)
        {
            if (d <= 0f) return false;
            // A layer name that does not exist returns -1 and is skipped.
            int idx = LayerMask.NameToLayer(layer);
            if (idx < 0) return false;
            // Values within 0.01 m of the current distance count as unchanged, which keeps
            // repeated calls from rewriting the array.
            if (Math.Abs(cullArr[idx] - d) < 0.01f) return false;
            cullArr[idx] = d;
            return true;
        }
        // Egg hatches: logs the first 20 with what they spawn and who owns them, then one line
        // every 100.
        private static void EggHatchPre(EggHatch __instance)
        {
            try
            {
                // Harmony prefix on the hatch. Any exception is swallowed so logging can never
                // stop the hatch.
                if (log == null || __instance == null) return;
                eggLogged++;
                // Hatches 1 to 20 are logged, then only hatches 100, 200, 300 and so on.
                if (eggLogged <= 20 || eggLogged % 100 == 0)
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    string spawn = __instance.m_spawnPrefab != null ? __instance.m_spawnPrefab.name : "?";
                    log.LogWarning("[GhostTrace] egg hatch #" + eggLogged + ": " + __instance.gameObject.name + " -> " + spawn + " at "
                        + __instance.transform.position.ToString("F0")
                        + (nv != null && nv.IsValid() ? ", owner " + nv.GetZDO().GetOwner() + (nv.IsOwner() ? " (me)" : "") : ""));
                }
            }
            catch { }
        }

        // Who creates the ghost spawn effect: the first 5 with a stack trace, then a count
        // every 10 seconds.
        private static void ZnvAwakePost(ZNetView __instance)
        {
            try
            {
                // Only objects whose name starts with "vfx_ghost_spawn" are counted, and the name
                // comparison is case-sensitive.
                if (__instance == null || !__instance.gameObject.name.StartsWith("vfx_ghost_spawn", StringComparison.Ordinal)) return;
                ghostCount++;
                // Only the first 5 creations carry a stack trace, which shows the calling code
                // path.
                if (ghostStacks < 5)
                {
                    ghostStacks++;
                    if (log != null) log.LogWarning("[GhostTrace] vfx_ghost_spawn created at " + __instance.transform.position.ToString("F0") + ", stack:\n" + Environment.StackTrace);
                }
                float t = Time.realtimeSinceStartup;
                // The first pass only opens a window and writes no report. After that, a report is
                // written only when a creation arrives after the window has ended, and its count
                // includes that creation.
                if (t >= ghostNext)
                {
                    if (ghostNext > 0f && log != null) log.LogWarning("[GhostTrace] vfx_ghost_spawn created " + ghostCount + " times in the last 10 s");
                    ghostNext = t + 10f;
                    ghostCount = 0;
                }
            }
            catch { }
        }
    }
}
