/*
 * Holds several independent helpers of the plugin that share static state and Harmony patches. One
 * path packs nearby loose drops into tombstone containers: it groups drops and existing marked
 * graves by a square grid cell, merges partly filled graves, then pours each drop into graves.
 * Graves are flagged on their ZDO so later scans, and a TombStone Awake hook, can find them and
 * give them minimap pins. Other parts cache prefab lookups of world objects, hold world saves
 * while the player is in combat, skip re-sending global keys that are already set, and log a count
 * of world objects by prefab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks at the direct children of parent, measured in the coordinate space of space, and
        /// keeps small, active, visible ones that lie to the right of the panel rect. Selectable
        /// parts that stick out of such a child are added to sideSatellites and sideList before the
        /// child's own visibility check, so they are kept even when the child itself is not.
        /// </summary>
        private void Collect(Transform parent, Transform space, Rect panel)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i) as RectTransform;
                if (child == null || child == InventoryGui.instance.m_player) continue;
                if (!child.gameObject.activeInHierarchy) continue;
                var n = child.name.ToLowerInvariant();
                // The name test runs on a lowercased copy, so "DragItem" and "dragitem" are both
                // skipped.
                if (n.Contains("drag") || n.Contains("tooltip") || n.Contains("anchor")) continue;
                if (child == InventoryGui.instance.m_container) continue;
                // The true argument also finds grids on inactive objects, so any child that holds
                // an inventory grid anywhere below it is skipped.
                if (child.GetComponentInChildren<InventoryGrid>(true) != null) continue;
                var r = LocalRect(child, space);
                // Size and position gates. With a 400 x 300 panel, a child wider than 160 or
                // taller than 120 is dropped, and its left edge must lie between half its own
                // width left of the panel's right edge and 200 past it.
                if (r.width < 8f || r.height < 8f) continue;
                if (r.width > 0.4f * panel.width || r.height > 0.4f * panel.height) continue;
                if (r.xMin < panel.xMax - 0.5f * r.width || r.xMin > panel.xMax + 0.5f * panel.width) continue; // only beside the panel
                if (r.yMax > panel.yMax + 0.6f * panel.height || r.yMin < panel.yMin - 0.6f * panel.height) continue;
                foreach (var sel in child.GetComponentsInChildren<Selectable>(false))
                {
                    var part = sel.transform as RectTransform;
                    if (part == null || part == child) continue;
                    var pr = LocalRect(part, space);
                    float ox = Mathf.Max(0f, Mathf.Min(r.xMax, pr.xMax) - Mathf.Max(r.xMin, pr.xMin));
                    float oy = Mathf.Max(0f, Mathf.Min(r.yMax, pr.yMax) - Mathf.Max(r.yMin, pr.yMin));
                    // A part counts as sticking out when less than half its area overlaps the
                    // child. For a 20 x 20 part, an overlap of 10 x 20 (200) is kept inside, while
                    // 10 x 19 (190) is added.
                    if (ox * oy < 0.5f * pr.width * pr.height)
                    {
                        sideSatellites.Add(part);
                        sideList.Add(part);
                    }
                }
                bool visible;
                VisualRect(child, space, out visible);
                if (!visible) continue;
                sideList.Add(child);
            }
        }

        /// <summary>
        /// True only with a local player present, no console, text input, menu, inventory or large
        /// map open, and chat not focused.
        /// </summary>
        private static bool CanUseHotkey()
        {
            if (Player.m_localPlayer == null) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return true;
        }

        // ---- auto-packing of loot ----
        private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => a.m_shared != null && b.m_shared != null && a.m_shared.m_name == b.m_shared.m_name
               && a.m_dropPrefab == b.m_dropPrefab && SameData(a, b);
        // Tries to put the stack into the inventory (fills existing ones, then free cells); returns what is left.
        private static int PutInto(Inventory inv, ItemDrop.ItemData it)
        {
            // Items with a stack limit of 1 or less skip the merge pass and go straight to free
            // cells.
            int max = it.m_shared.m_maxStackSize;
            if (max > 1)
                foreach (var e in inv.GetAllItems())
                {
                    if (it.m_stack <= 0) break;
                    if (e.m_stack >= max || !SameItem(e, it)) continue;
                    // Example: limit 50, existing stack 45, incoming 12 moves 5, which leaves 7 to
                    // place.
                    int move = Math.Min(max - e.m_stack, it.m_stack);
                    e.m_stack += move; it.m_stack -= move;
                }
            int w = inv.GetWidth(), height = inv.GetHeight();
            for (int y = 0; y < height && it.m_stack > 0; y++)
                for (int x = 0; x < w && it.m_stack > 0; x++)
                {
                    if (inv.GetItemAt(x, y) != null) continue;
                    // Math.Max(1, max) makes sure a limit of 0 still places one item per free
                    // cell. The incoming item is mutated in place, so callers pass a clone.
                    int take = Math.Min(it.m_stack, Math.Max(1, max));
                    var nd = it.Clone(); nd.m_stack = take;
                    // When AddItem refuses a cell, the count that is still unplaced is returned at
                    // once.
                    if (!inv.AddItem(nd, new Vector2i(x, y))) return it.m_stack;
                    it.m_stack -= take;
                }
            return it.m_stack;
        }

        // ---------- Cave render switch ----------
        // A render group subscriber without a stored MeshRenderer takes the one on its object;
        // a terrain piece that has none is skipped instead of throwing.
        private static bool RenderGroupPre(RenderGroupSubscriber __instance)
        {
            try
            {
                // Returning false skips the original method. The catch below returns true so that
                // the original runs if anything here throws.
                if (__instance == null) return false;
                var r = fRgRenderer.GetValue(__instance) as MeshRenderer;
                if (r != null) return true;
                r = __instance.GetComponent<MeshRenderer>();
                if (r != null) { fRgRenderer.SetValue(__instance, r); return true; }
                // The post-increment logs only the first skipped piece.
                if (rgSkipped++ == 0 && log != null)
                    log.LogInfo("Cave render switch: skipped a terrain piece without a renderer (" + __instance.name + "), the rest switch normally.");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Notifies the inventory through the reflected method, when it was found. Errors are
        /// swallowed so that packing goes on.
        /// </summary>
        private static void InvChanged(Inventory inv) { try { if (mInvChanged != null) mInvChanged.Invoke(inv, null); } catch { } }

        // Makes a tombstone at the given spot; returns its Inventory or null.
        private Inventory NewGrave(Vector3 pos)
        {
            var pl = Player.m_localPlayer;
            if (pl == null || pl.m_tombstone == null) return null;
            // Spawns the tombstone prefab of the local player with a random yaw.
            var go = Instantiate(pl.m_tombstone, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var ts = go.GetComponent<TombStone>();
            var nv = go.GetComponent<ZNetView>();
            var cont = go.GetComponent<Container>();
            if (ts == null || nv == null || cont == null || !nv.IsValid())
            {
                // A spawned object that lacks any of the needed components, or has an invalid
                // view, is removed through ZNetScene and null is returned.
                if (nv != null) ZNetScene.instance.Destroy(go);
                return null;
            }
            ts.Setup(cfgPackName.Value, 0);
            // The "sf.grave" flag is what the merge scan in PackLoot and the TombStone Awake
            // postfix look for.
            nv.GetZDO().Set("sf.grave", true);
            AttachGravePin(go);
            return cont.GetInventory();
        }

        /// <summary>
        /// Runs in three passes: it buckets owned drops within the radius by grid cell, merges
        /// marked graves that share a cell, then fills each cell's existing graves before spawning
        /// new ones. A center-screen message and a log line report the counts.
        /// </summary>
        private void PackLoot()
        {
            var pl = Player.m_localPlayer;
            var drops = fDrops != null ? fDrops.GetValue(null) as List<ItemDrop> : null;
            if (pl == null || drops == null || ZNetScene.instance == null) return;
            Vector3 me = pl.transform.position;
            // The cell size is clamped to at least 20 m.
            float rad2 = cfgPackRadius.Value * cfgPackRadius.Value, cell = Mathf.Max(20f, cfgPackCell.Value);
            var byCell = new Dictionary<long, List<ItemDrop>>();
            int onPieces = 0;
            // Iterates over a snapshot, so changes to the shared drop list during the pass do not
            // break the loop.
            foreach (var d in drops.ToArray())
            {
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null || !d.m_autoPickup) continue;
                if (d.GetComponent<Fish>() != null || NeverTouch(d)) continue;
                var nv = fDropNv.GetValue(d) as ZNetView;
                // Only drops this client owns are touched.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                Vector3 fp = d.transform.position;
                if ((fp - me).sqrMagnitude > rad2) continue;
                if (OnPiece(d)) { onPieces++; continue; }
                // The floored x cell goes in the high 32 bits and the z cell, as uint, in the low
                // 32. Because the XOR only touches the low half, each (x, z) pair maps to its own
                // key. Example: cell 20, x = 45, z = -5 gives (2 << 32) ^ 0xFFFFFFFF.
                long k = ((long)Mathf.FloorToInt(fp.x / cell) << 32) ^ (uint)Mathf.FloorToInt(fp.z / cell);
                List<ItemDrop> lst;
                if (!byCell.TryGetValue(k, out lst)) byCell[k] = lst = new List<ItemDrop>();
                lst.Add(d);
            }
            // existing graves nearby, merged per cell
            var graves = new Dictionary<long, List<Container>>();
            int merged = 0;
            foreach (var go in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (go == null) continue;
                var nv = go.GetComponent<ZNetView>(); var cont = go.GetComponent<Container>();
                if (nv == null || !nv.IsValid() || cont == null || !nv.GetZDO().GetBool("sf.grave", false)) continue;
                if (cont.IsInUse()) continue;
                Vector3 gp = go.transform.position;
                if ((gp - me).sqrMagnitude > rad2) continue;
                // Ownership is claimed before the grave's inventory is changed.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                long k = ((long)Mathf.FloorToInt(gp.x / cell) << 32) ^ (uint)Mathf.FloorToInt(gp.z / cell);
                List<Container> lst;
                if (!graves.TryGetValue(k, out lst)) graves[k] = lst = new List<Container>();
                lst.Add(cont);
            }
            foreach (var lst in graves.Values)
            {
                if (lst.Count < 2) continue;
                // Graves are sorted fullest first. Each grave from the back is then poured into
                // the fuller ones before it: with counts 10, 6 and 2, the third grave fills the
                // first, then the second.
                lst.Sort((a, b) => b.GetInventory().NrOfItems().CompareTo(a.GetInventory().NrOfItems()));
                for (int j = lst.Count - 1; j > 0; j--)
                {
                    var src = lst[j].GetInventory();
                    foreach (var e in src.GetAllItems().ToList())
                    {
                        // A clone carries the stack through PutInto, and the original entry is
                        // then removed or shrunk to what did not fit.
                        var it = e.Clone(); it.m_stack = e.m_stack;
                        for (int t = 0; t < j && it.m_stack > 0; t++)
                        {
                            PutInto(lst[t].GetInventory(), it);
                            InvChanged(lst[t].GetInventory());
                        }
                        if (it.m_stack <= 0) src.RemoveItem(e); else e.m_stack = it.m_stack;
                    }
                    InvChanged(src);
                    // An emptied grave is destroyed and dropped from the list. Because the loop
                    // runs downward, RemoveAt(j) does not shift any index that is still to be
                    // visited.
                    if (src.NrOfItems() == 0) { ZNetScene.instance.Destroy(lst[j].gameObject); lst.RemoveAt(j); merged++; }
                }
            }
            int gone = 0, graveN = 0, notFit = 0;
            foreach (var kvp in byCell)
            {
                var ds = kvp.Value;
                List<Container> existing;
                graves.TryGetValue(kvp.Key, out existing);
                // spot = the drop nearest the centre of the loot cluster
                Vector3 sum = Vector3.zero; foreach (var d in ds) sum += d.transform.position;
                sum /= ds.Count;
                ItemDrop first = ds[0]; float bestD = float.MaxValue;
                foreach (var d in ds) { float s = (d.transform.position - sum).sqrMagnitude; if (s < bestD) { bestD = s; first = d; } }
                Vector3 spot = first.transform.position + Vector3.up * 0.5f;

                // Sorting by name keeps equal items next to each other, so they stack into the
                // same grave.
                ds.Sort((a, b) => string.CompareOrdinal(a.m_itemData.m_shared.m_name, b.m_itemData.m_shared.m_name));
                Inventory gv = null; int made = 0, eIdx = 0;
                foreach (var d in ds)
                {
                    var it = d.m_itemData.Clone(); it.m_stack = d.m_itemData.m_stack;
                    int guard = 0;
                    // The guard caps a single drop at 24 rounds of picking a grave.
                    while (it.m_stack > 0 && guard++ < 24)
                    {
                        if (gv == null)
                        {
                            // The cell's surviving graves are used first, fullest first, before
                            // any new grave is made.
                            if (existing != null && eIdx < existing.Count) gv = existing[eIdx++].GetInventory();
                            else
                            {
                                // At most 20 new graves per cell, laid out 5 per row 1.3 m apart.
                                // For example, the eighth (made = 7) sits at +2.6 m x and +1.3 m
                                // z.
                                if (made >= 20) break;
                                gv = NewGrave(spot + new Vector3((made % 5) * 1.3f, 0f, (made / 5) * 1.3f));
                                made++; graveN++;
                                if (gv == null) break;
                            }
                        }
                        // A non-zero leftover means this grave is full. It is notified and
                        // released so that the next round picks another.
                        if (PutInto(gv, it) > 0) { InvChanged(gv); gv = null; }
                    }
                    if (gv != null) InvChanged(gv);
                    if (it.m_stack <= 0)
                    {
                        ZNetScene.instance.Destroy(d.gameObject); gone++;
                    }
                    else
                    {
                        // A partly packed drop keeps its remainder and is saved through the
                        // reflected method.
                        d.m_itemData.m_stack = it.m_stack;
                        mDropSave.Invoke(d, null);
                        notFit++;
                    }
                }
            }
            // Builds one summary line from the counters, and leaves out the parts whose count is
            // zero.
            string msg = (gone > 0 ? "Упаковано стаков: " + gone + ", новых могил: " + graveN : "Рядом нечего упаковывать")
                       + (merged > 0 ? ", слито неполных могил: " + merged : "")
                       + (notFit > 0 ? ", не влезло: " + notFit : "")
                       + (onPieces > 0 ? " (на постройках не трогал: " + onPieces + ")" : "");
            pl.Message(MessageHud.MessageType.Center, msg);
            Logger.LogInfo("Pack loot: " + msg + " (radius " + cfgPackRadius.Value + " m, cell " + cell + " m)");
        }
        // ---- graves on the minimap ----
        private static void AttachGravePin(GameObject go)
        {
            // Does nothing when pins are turned off in config, the minimap is absent, or the
            // reflected AddPin was not found.
            if (inst == null || !inst.cfgPackPins.Value || Minimap.instance == null || mAddPin == null) return;
            // The GravePin component marks an object as already pinned, so NewGrave and the Awake
            // postfix do not add a pin twice.
            if (go.GetComponent<GravePin>() != null) return;
            // The arguments are passed by position to the reflected AddPin. An Icon3 pin is placed
            // at the grave with an empty label.
            var pin = mAddPin.Invoke(Minimap.instance, new object[] { go.transform.position, Minimap.PinType.Icon3, "", false, false, 0L, null }) as Minimap.PinData;
            if (pin == null) return;
            gravePins.Add(pin);
            var gp = go.AddComponent<GravePin>();
            gp.pin = pin;
        }
        private static void TombAwakePost(TombStone __instance)
        {
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                // Gives pins to flagged graves as they are created or loaded.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool("sf.grave", false)) AttachGravePin(__instance.gameObject);
            }
            catch { }
        }
        private static void UpdatePinsPost(Minimap __instance)
        {
            if (gravePins.Count == 0) return;
            // Grave pin elements are turned off on the large map and on in other modes. SetActive
            // is called only when the state differs.
            bool show = __instance.m_mode == Minimap.MapMode.Large;
            foreach (var p in gravePins)
                if (p.m_uiElement != null && p.m_uiElement.gameObject.activeSelf == show)
                    p.m_uiElement.gameObject.SetActive(!show);
        }
        private void HookGraves()
        {
            // The flag makes the two patches apply at most once.
            if (graveHooks) return;
            graveHooks = true;
            try
            {
                h.Patch(AccessTools.Method(typeof(TombStone), "Awake"), null, new HarmonyMethod(typeof(Plugin).GetMethod("TombAwakePost", BindingFlags.Static | BindingFlags.NonPublic)));
                h.Patch(AccessTools.Method(typeof(Minimap), "UpdatePins"), null, new HarmonyMethod(typeof(Plugin).GetMethod("UpdatePinsPost", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception ex) { Logger.LogError("Grave hooks: " + ex.Message); }
        }
        // ---- world object lookup cache ----
        private void PatchZdoIndex()
        {
            // The main thread is recorded here. Both cache hooks act only on that thread.
            zdoIdxDone = true;
            mainThread = Thread.CurrentThread;
            // A TTL of zero or less leaves the cache off.
            if (cfgZdoIdxTtl.Value <= 0f) return;
            try
            {
                var mi = AccessTools.Method(typeof(ZDOMan), "GetAllZDOsWithPrefabIterative");
                h.Patch(mi, new HarmonyMethod(typeof(Plugin).GetMethod("ZIdxPre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First },
                            new HarmonyMethod(typeof(Plugin).GetMethod("ZIdxPost", BindingFlags.Static | BindingFlags.NonPublic)));
                // Postfixes on SetPrefab and Deserialize add objects that appear later to the sets
                // that are already cached.
                var seen = new HarmonyMethod(typeof(Plugin).GetMethod("ZIdxSeen", BindingFlags.Static | BindingFlags.NonPublic));
                h.Patch(AccessTools.Method(typeof(ZDO), "SetPrefab"), null, seen);
                h.Patch(AccessTools.Method(typeof(ZDO), "Deserialize"), null, seen);
                Logger.LogInfo("World object lookup cache on (full rescan every " + cfgZdoIdxTtl.Value + " s).");
            }
            catch (Exception ex) { Logger.LogError("World object lookup cache failed: " + ex.Message); }
        }
        private static void ZIdxSeen(ZDO __instance)
        {
            // Only prefabs that already have a cached set are updated, and entries are never
            // removed here.
            if (zdoIdx.Count == 0 || __instance == null) return;
            lock (zdoIdx)
            {
                PrefabSet s;
                if (zdoIdx.TryGetValue(__instance.GetPrefab(), out s)) s.set.Add(__instance);
            }
        }
        private static bool ZIdxPre(string prefab, List<ZDO> zdos, ref int index, ref bool __result)
        {
            // Only the first call of an iterative walk (index 0) on the main thread may be served
            // from the cache.
            if (zdos == null || index != 0 || !ReferenceEquals(Thread.CurrentThread, mainThread)) return true;
            int hash = prefab.GetStableHashCode();
            PrefabSet s;
            if (zdoIdx.TryGetValue(hash, out s) && Time.realtimeSinceStartup < s.until)
            {
                lock (zdoIdx)
                {
                    // Before use, the set drops entries that are null, no longer valid, or now
                    // have another prefab. Skipping the original with __result true marks the walk
                    // as finished.
                    s.set.RemoveWhere(z => z == null || !z.IsValid() || z.GetPrefab() != hash);
                    zdos.AddRange(s.set);
                }
                __result = true;
                zdoIdxHits++;
                ZIdxReport();
                return false;
            }
            // On a miss, the list's current length is stored so the postfix can tell which entries
            // the walk appends.
            zdoFilling[zdos] = zdos.Count;
            zdoIdxScans++;
            return true;
        }
        private static void ZIdxPost(string prefab, List<ZDO> zdos, bool __result)
        {
            int start;
            // The stored start outlives later calls with a non-zero index, so a walk spread over
            // several calls is cached when the call that returns true completes it.
            if (zdos == null || !__result || !ReferenceEquals(mainThread, Thread.CurrentThread) || !zdoFilling.TryGetValue(zdos, out start)) return;
            zdoFilling.Remove(zdos);
            // The new set expires TTL seconds from now and replaces any older set for that prefab.
            var s = new PrefabSet { until = Time.realtimeSinceStartup + inst.cfgZdoIdxTtl.Value };
            for (int i = start; i < zdos.Count; i++) if (zdos[i] != null) s.set.Add(zdos[i]);
            lock (zdoIdx) zdoIdx[prefab.GetStableHashCode()] = s;
            // Clearing past 64 pending lists stops walks that never finish from building up.
            if (zdoFilling.Count > 64) zdoFilling.Clear();
        }
        private static void ZIdxReport()
        {
            // Reports at most once every 300 s. When the stored deadline is not positive, the
            // first call only sets the next deadline and resets the counters.
            if (Time.realtimeSinceStartup < zdoIdxReport || log == null) return;
            if (zdoIdxReport > 0f) log.LogInfo("World object lookups last 5 min: " + (zdoIdxHits + zdoIdxScans) + " asked, " + zdoIdxScans + " full world walks.");
            zdoIdxReport = Time.realtimeSinceStartup + 300f;
            zdoIdxHits = zdoIdxScans = 0;
        }
        // ---- defer world saving while the player is fighting ----
        private void PatchSaves()
        {
            // Marks the hook step as done even when deferral is off in config.
            saveHookDone = true;
            if (!cfgSaveDefer.Value) return;
            try
            {
                var pre = new HarmonyMethod(typeof(Plugin).GetMethod("SavePre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First };
                h.Patch(AccessTools.Method(typeof(ZNet), "Save"), pre);
                h.Patch(AccessTools.Method(typeof(ZNet), "SaveWorld"), pre);
                Logger.LogInfo("World saves are held while you are in combat.");
            }
            catch (Exception ex) { Logger.LogError("Combat save hold failed: " + ex.Message); }
        }
        private static bool SavePre(object[] __args)
        {
            if (saveBypass || inst == null || !inst.cfgSaveDefer.Value) return true;
            // A true first argument counts as a forced save and is never held.
            bool forced = __args != null && __args.Length > 0 && __args[0] is bool && (bool)__args[0];
            if (forced || Menu.IsVisible() || Game.instance == null || Player.m_localPlayer == null) return true;
            if (!InCombat()) return true;
            // Once a hold is older than the max defer setting (minutes times 60; 5 gives 300 s),
            // the next save goes through.
            if (savePending && Time.realtimeSinceStartup - savePendingSince > inst.cfgSaveMaxDefer.Value * 60f) return true; // held long enough, let it through
            if (!savePending)
            {
                savePending = true;
                savePendingSince = Time.realtimeSinceStartup;
                if (log != null) log.LogInfo("World save held: you are in combat.");
            }
            // Returning false skips the save. The first held save records its time.
            return false;
        }
        /// <summary>
        /// In combat means the last combat signal came less than the calm setting ago, in seconds.
        /// </summary>
        private static bool InCombat() => Time.realtimeSinceStartup - lastCombat < inst.cfgSaveCalm.Value;
        private void SaveTick()
        {
            var pl = Player.m_localPlayer;
            if (pl == null) return;
            float now = Time.realtimeSinceStartup;
            float hp = pl.GetHealth();
            // A health drop of more than 0.01 since the previous call counts as combat. A negative
            // lastHp skips the comparison.
            if (lastHp >= 0f && hp < lastHp - 0.01f) lastCombat = now;
            lastHp = hp;
            // Nearby characters are checked at most every 0.5 s. An alerted enemy AI within the
            // radius refreshes the combat time.
            if (now >= nextCombatCheck)
            {
                nextCombatCheck = now + 0.5f;
                Vector3 me = pl.transform.position;
                float r2 = cfgSaveRadius.Value * cfgSaveRadius.Value;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == pl || c.IsPlayer() || c.IsDead() || (c.transform.position - me).sqrMagnitude > r2) continue;
                    var ai = c.GetBaseAI();
                    if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(c, pl)) { lastCombat = now; break; }
                }
            }
            if (savePending && !InCombat() && ZNet.instance != null)
            {
                savePending = false;
                // saveBypass lets this save pass SavePre, and the finally block clears the flag
                // even if Save throws.
                saveBypass = true;
                try
                {
                    Logger.LogInfo("Held world save done now, " + (now - savePendingSince).ToString("0") + " s later, out of combat.");
                    ZNet.instance.Save(false, false, false);
                }
                finally { saveBypass = false; }
            }
        }

        // Swallows "same key" ArgumentExceptions; any other exception is passed on.
        private static Exception CreditFin(Exception __exception)
        {
            // Returning null from a Harmony finalizer suppresses the exception.
            if (__exception is ArgumentException && __exception.Message.Contains("same key")) return null;
            return __exception;
        }
        // ---- do not resend global keys that are already set ----
        private void PatchGlobalKeys()
        {
            gkDone = true;
            // Needs both the config switch and the reflected global key field.
            if (!cfgGkSkip.Value || fGlobalKeys == null) return;
            try
            {
                h.Patch(AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new Type[] { typeof(string) }),
                    new HarmonyMethod(typeof(Plugin).GetMethod("SetGkPre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First });
                Logger.LogInfo("Global keys: already set keys are no longer re-sent.");
            }
            catch (Exception ex) { Logger.LogError("Global key patch failed: " + ex.Message); }
        }
        private static bool SetGkPre(ZoneSystem __instance, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return true;
                var set = fGlobalKeys.GetValue(__instance) as HashSet<string>;
                // The name is lowercased and trimmed before the lookup. A hit skips the original
                // call, so no key is re-sent.
                if (set != null && set.Contains(name.ToLowerInvariant().Trim()))
                {
                    if (++gkSkipped == 1 && log != null)
                        log.LogInfo("Global keys: skipped re-sending '" + name + "' (already set); further skips are not logged.");
                    return false;
                }
            }
            catch { }
            return true;
        }
        // ---- census of world objects (diagnostics) ----
        private void WorldCensus()
        {
            // Counts every ZDO in the reflected id map by prefab hash and logs the 40 most common.
            // The timing shown covers counting and sorting.
            var sw = Stopwatch.StartNew();
            var all = fObjById != null ? fObjById.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
            if (all == null) return;
            var counts = new Dictionary<int, int>();
            foreach (var z in all.Values)
            {
                if (z == null) continue;
                int p = z.GetPrefab();
                int c;
                counts.TryGetValue(p, out c);
                counts[p] = c + 1;
            }
            var list = new List<KeyValuePair<int, int>>(counts);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder("[WorldCensus] " + all.Count + " objects in the world, " + counts.Count + " kinds (counted in " + sw.ElapsedMilliseconds + " ms). Most common:");
            for (int i = 0; i < list.Count && i < 40; i++)
            {
                // A hash with no prefab in ZNetScene is logged as an unknown prefab together with
                // its number.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(list[i].Key) : null;
                sb.Append("\n   ").Append(list[i].Value.ToString().PadLeft(8)).Append("  ").Append(prefab != null ? prefab.name : "unknown prefab " + list[i].Key);
            }
            Logger.LogInfo(sb.ToString());
        }
    }
}
