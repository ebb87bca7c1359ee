/*
 * Patches other mods and game code at runtime through reflection and Harmony. It removes a
 * ghost-spawn effect and throttles repeated cue sounds in a marksman type, logs slow teleports,
 * hides a trash button, and turns off effects on players' "ammo" objects. It also serves
 * translations for a requested language from the game's own localization assets, and replaces a
 * swim check during equipment calls with a depth counter. For the revival mod it sets revive
 * times, prunes finished revive attempts, and moves file saves to a background thread. Shared
 * state ties the pieces together: locCache holds translations, vrPending with vrLock and
 * vrWriteLock links the save prefix, the writer thread and the quit flush, and equipDepth links
 * the equipment hooks to FastIsSwim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Removes the ghost spawn effect from the marksman's effect groups and throttles repeated cue sounds.
        private void TryPatchSpectre()
        {
            // Every loaded assembly is searched by full type name; GetType with false returns null
            // instead of throwing when an assembly lacks the type.
            Type marksman = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                marksman = asm.GetType("PassiveTree.Marksman", false);
                if (marksman != null) break;
            }
            if (marksman == null)
            {
                // Until realtime passes giveUpAfter the method just returns without setting
                // spectreDone, so a later call can find the type once its assembly has loaded.
                if (Time.realtimeSinceStartup > giveUpAfter) spectreDone = true;
                return;
            }
            // The method is marked done before any patching, so a failure inside the try block is
            // logged once and not retried.
            spectreDone = true;
            try
            {
                // recipes is read as a static field; if it is missing or not an IDictionary, no
                // groups change, but the Show throttle is still looked up and patched.
                var recipesField = AccessTools.Field(marksman, "recipes");
                var recipes = recipesField != null ? recipesField.GetValue(null) as IDictionary : null;
                int removed = 0;
                if (recipes != null)
                {
                    var keys = new List<object>();
                    foreach (var key in recipes.Keys) keys.Add(key);
                    foreach (var key in keys)
                    {
                        // Only values that are jagged string arrays are edited. Each matching
                        // inner array is replaced inside the same outer array, e.g.
                        // {"a","vfx_ghost_spawn","b"} becomes {"a","b"}. removed counts groups,
                        // not single occurrences.
                        var groups = recipes[key] as string[][];
                        if (groups == null) continue;
                        for (int i = 0; i < groups.Length; i++)
                        {
                            if (groups[i] == null || Array.IndexOf(groups[i], "vfx_ghost_spawn") < 0) continue;
                            var kept = new List<string>(groups[i]);
                            kept.RemoveAll(x => x == "vfx_ghost_spawn");
                            groups[i] = kept.ToArray();
                            removed++;
                        }
                    }
                }
                MethodInfo show = null;
                foreach (var m in marksman.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // The first static method named Show with seven parameters and an enum first
                    // parameter is taken; overloads of any other shape are ignored.
                    if (m.Name == "Show" && m.GetParameters().Length == 7 && m.GetParameters()[0].ParameterType.IsEnum) { show = m; break; }
                }
                if (show != null)
                    h.Patch(show, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("ShowPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                Logger.LogInfo("Marksman spectre FX fix: removed vfx_ghost_spawn from " + removed + " effect group(s), throttle " + (show != null ? "on" : "not found"));
            }
            catch (Exception ex)
            {
                Logger.LogError("Marksman spectre FX fix failed, nothing changed: " + ex.Message);
            }
        }
        /// <summary>
        /// The original's arguments arrive in __args, and the enum cue is converted to int. Only
        /// cues 7, 9 and 10 are throttled: a call within 0.25 s of the last allowed call of the
        /// same cue returns false and skips Show. For example, cue 9 at 10.00 s plays, at 10.20 s
        /// is skipped, and at 10.30 s plays. Any exception lets the original run.
        /// </summary>
        private static bool ShowPrefix(object[] __args)
        {
            try
            {
                int cue = Convert.ToInt32(__args[0]);
                if (cue != 7 && cue != 9 && cue != 10) return true;
                float now = Time.realtimeSinceStartup;
                if (now - cueLast[cue] < 0.25f) return false;
                // The timestamp moves only on allowed calls, so skipped calls do not stretch the
                // 0.25 s window.
                cueLast[cue] = now;
            }
            catch
            {
            }
            return true;
        }
        // Reports teleports that take long: whether the target zone is loaded and which objects there were not created yet.
        private void TeleportWatch()
        {
            var player = Player.m_localPlayer;
            // fTeleporting is read by reflection and cast to bool; with no local player, the
            // method treats the state as not teleporting.
            bool teleporting = player != null && (bool)fTeleporting.GetValue(player);
            if (!teleporting)
            {
                // A negative tpStart means no teleport is being tracked. When a tracked teleport
                // ends after 5 s or more, one summary is logged. The state is then reset for the
                // next teleport.
                if (tpStart >= 0f)
                {
                    float took = Time.realtimeSinceStartup - tpStart;
                    if (took >= 5f)
                        Logger.LogWarning("[TeleportStall] teleport finished after " + took.ToString("0") + " s (target zone loaded: " + tpZoneLoadedAt + ")");
                }
                tpStart = -1f;
                tpReports = 0;
                tpZoneLoadedAt = "never seen";
                return;
            }
            // The "never seen" sentinel doubles as a flag, so the zone check repeats on each call
            // until the zone first shows as loaded. On the first teleporting call tpStart is still
            // -1, so the check starts on the next call.
            if (tpStart >= 0f && tpZoneLoadedAt == "never seen")
            {
                var targetZone = ZoneSystem.GetZone((Vector3)fTpTarget.GetValue(player));
                if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(targetZone))
                    tpZoneLoadedAt = "after " + (Time.realtimeSinceStartup - tpStart).ToString("0") + " s";
            }
            if (tpStart < 0f) tpStart = Time.realtimeSinceStartup;
            float elapsed = Time.realtimeSinceStartup - tpStart;
            // At most two detailed reports are made per teleport: the first once 10 s have passed,
            // the second once 22 s have passed. For example, at 12 s with no reports the first one
            // fires, then nothing more until 22 s.
            if (!(tpReports == 0 && elapsed >= 10f) && !(tpReports == 1 && elapsed >= 22f)) return;
            tpReports++;
            var target = (Vector3)fTpTarget.GetValue(player);
            var zone = ZoneSystem.GetZone(target);
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zone);
            var objects = new List<ZDO>();
            // Collects the ZDOs in the target zone; objects.Count in the report is the size of
            // this list.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), objects, null);
            var missing = new Dictionary<string, List<Vector3>>();
            int notCreated = 0;
            int invalid = 0;
            foreach (var zdo in objects)
            {
                if (zdo == null) continue;
                // ZDOs whose prefab is not valid are counted apart. Those that already have a
                // scene instance are skipped, and only the rest count as not created.
                if (!ZNetScene.instance.IsPrefabZDOValid(zdo)) { invalid++; continue; }
                if (ZNetScene.instance.FindInstance(zdo) != null) continue;
                notCreated++;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // When the prefab hash has no registered prefab, the raw hash is used as the group
                // name.
                string name = prefab != null ? prefab.name : "hash " + zdo.GetPrefab();
                List<Vector3> positions;
                if (!missing.TryGetValue(name, out positions)) missing[name] = positions = new List<Vector3>();
                // Every missing object adds to its group's count, but only the first three keep
                // their real positions. Later ones add Vector3.zero just to raise the count, and
                // the printing loop shows at most three positions.
                positions.Add(positions.Count < 3 ? zdo.GetPosition() : Vector3.zero);
            }
            var sb = new StringBuilder();
            sb.Append("[TeleportStall] ").Append(elapsed.ToString("0")).Append(" s, target ").Append(target.ToString("F0"))
              .Append(", zone ").Append(zone.ToString()).Append(loaded ? " loaded" : " NOT LOADED")
              .Append(", objects in area ").Append(objects.Count).Append(", invalid prefab ").Append(invalid)
              .Append(", NOT CREATED ").Append(notCreated).Append(":");
            foreach (var entry in missing)
            {
                sb.Append("\n   ").Append(entry.Key).Append(" x").Append(entry.Value.Count).Append(" at");
                for (int i = 0; i < entry.Value.Count && i < 3; i++) sb.Append(' ').Append(entry.Value[i].ToString("F0"));
            }
            Logger.LogWarning(sb.ToString());
        }
        // Hides (or shows again) the Path of Valheiman trash button, depending on the config toggle.
        private void TrashButton()
        {
            // The type lookup runs once; plateSearched stays true even when nothing is found, so
            // the search is never repeated.
            if (!plateSearched)
            {
                plateSearched = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var trashMode = asm.GetType("PassiveTree.UI.TrashMode", false);
                    if (trashMode != null)
                    {
                        fPlate = trashMode.GetField("plate", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        break;
                    }
                }
                if (fPlate == null) Logger.LogInfo("Path of Valheiman trash button not found - nothing to hide.");
            }
            if (fPlate == null)
            {
                nextTrash = float.MaxValue;
                return;
            }
            // plate is read from the static field on each call. While it is null, the call does
            // nothing and a later call tries again.
            var plate = fPlate.GetValue(null) as Component;
            if (plate == null) return;
            bool show = !cfgHideTrash.Value;
            // SetActive is called only when the state differs, so repeated calls with an unchanged
            // config do nothing.
            if (plate.gameObject.activeSelf != show) plate.gameObject.SetActive(show);
        }
        /// <summary>
        /// With cfgQuiverOthers on, every player is scanned; otherwise only the local player is.
        /// dimmed holds the instance IDs already handled. Once it passes 4096 entries it is
        /// cleared, so already-dimmed objects are processed again on the next scan.
        /// </summary>
        private void DimQuivers()
        {
            if (cfgQuiverOthers.Value)
            {
                foreach (var player in Player.GetAllPlayers())
                    if (player != null) DimIn(player);
            }
            else if (Player.m_localPlayer != null)
                DimIn(Player.m_localPlayer);
            if (dimmed.Count > 4096) dimmed.Clear();
        }
        // Switches off particles, lights and trails on the "ammo ..." objects of a player, once per object.
        private void DimIn(Player p)
        {
            // tbuf is reused between calls. Inactive children are included, so hidden ammo objects
            // are dimmed before they appear.
            tbuf.Clear();
            p.GetComponentsInChildren<Transform>(true, tbuf);
            foreach (var t in tbuf)
            {
                if (t == null || !t.name.StartsWith("ammo ", StringComparison.Ordinal)) continue;
                // HashSet.Add returns false for an ID already seen, so each object is handled only
                // once until dimmed is cleared.
                if (!dimmed.Add(t.gameObject.GetInstanceID())) continue;
                foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Stopping with clear removes live particles. Turning off emission and the
                    // renderer keeps the system invisible even if it is played again.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var emission = ps.emission;
                    emission.enabled = false;
                    var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                    if (psRenderer != null) psRenderer.enabled = false;
                }
                foreach (var light in t.GetComponentsInChildren<Light>(true)) light.enabled = false;
                foreach (var trail in t.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;
                foreach (var line in t.GetComponentsInChildren<LineRenderer>(true)) line.enabled = false;
            }
        }
        /// <summary>
        /// Turns null into "", trims, removes one pair of enclosing double quotes, then trims
        /// again. For example, ` "German" ` becomes `German`. A lone `"` is too short to strip and
        /// stays as it is.
        /// </summary>
        private static string Strip(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s.Trim();
        }
        // Column of the language in a translation header: exact name, then its known code, then a name starting with it.
        private static int FindColumn(string[] header, string lang)
        {
            // Column 0 is skipped because GetTable uses it as the key column. For example, header
            // "key,English,German" with lang "German" gives 2. A prefix such as "Germ" would match
            // only in the last pass. The method returns -1 when no pass matches.
            for (int i = 1; i < header.Length; i++)
                if (string.Equals(Strip(header[i]), lang, StringComparison.OrdinalIgnoreCase)) return i;
            string code;
            if (langCodes.TryGetValue(lang, out code))
            {
                for (int i = 1; i < header.Length; i++)
                    if (string.Equals(Strip(header[i]), code, StringComparison.OrdinalIgnoreCase)) return i;
            }
            if (lang.Length >= 2)
            {
                for (int i = 1; i < header.Length; i++)
                    if (Strip(header[i]).StartsWith(lang, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
        /// <summary>
        /// Results are cached per language, null results included, so a missing language is
        /// searched and warned about only once. In each localization asset the header is split on
        /// plain commas, and the remaining lines go to the game's DoQuoteLineSplit. The reader is
        /// already past the header, so the header is not parsed as a row. When several assets have
        /// the column, later assets overwrite earlier keys.
        /// </summary>
        private static Dictionary<string, string> GetTable(Localization loc, string lang)
        {
            Dictionary<string, string> table;
            if (locCache.TryGetValue(lang, out table)) return table;
            table = null;
            try
            {
                // The reflected field and method are looked up lazily and kept in static fields
                // for later languages.
                if (fSettings == null) fSettings = AccessTools.Field(typeof(Localization), "m_localizationSettings");
                if (mSplit == null) mSplit = AccessTools.Method(typeof(Localization), "DoQuoteLineSplit");
                var settings = fSettings.GetValue(null) as LocalizationSettings;
                if (settings != null && settings.Localizations != null)
                {
                    foreach (var asset in settings.Localizations)
                    {
                        if (asset == null) continue;
                        var reader = new StringReader(asset.text);
                        string header = reader.ReadLine();
                        if (header == null) continue;
                        int column = FindColumn(header.Split(','), lang);
                        if (column < 0) continue;
                        var rows = mSplit.Invoke(loc, new object[] { reader }) as List<List<string>>;
                        if (rows == null) continue;
                        if (table == null) table = new Dictionary<string, string>();
                        foreach (var row in rows)
                        {
                            if (row == null || row.Count == 0 || string.IsNullOrEmpty(row[0])) continue;
                            string text = row.Count > column ? row[column] : null;
                            // An empty cell, or one starting with a carriage return, falls back to
                            // column 1. For example, row ["greet","Hello",""] with column 2 yields
                            // "Hello".
                            if (string.IsNullOrEmpty(text) || text[0] == '\r') text = row.Count > 1 ? row[1] : null;
                            if (!string.IsNullOrEmpty(text)) table[row[0]] = text;
                        }
                    }
                }
                if (table == null && log != null)
                    log.LogWarning("Language '" + lang + "' not found in the game's translations; the current game language is used instead.");
            }
            catch (Exception ex)
            {
                // Partial results are discarded on failure. The null is still cached below, so
                // this language is not read again this session.
                table = null;
                if (log != null) log.LogWarning("Could not read translations for '" + lang + "': " + ex.Message);
            }
            locCache[lang] = table;
            return table;
        }
        /// <summary>
        /// Always returns false, so the original method never runs and __result is the only output.
        /// Every '$' is removed from the id, e.g. "$item_sword" becomes key "item_sword". If the
        /// requested language has no text, Localize("$item_sword") in the current language is used.
        /// A result starting with '[' is replaced by the bare key. On an exception the id is
        /// returned unchanged.
        /// </summary>
        private static bool TranslatePrefix(Localization __instance, string locaId, string language, ref string __result)
        {
            try
            {
                string key = (locaId ?? "").Replace("$", "");
                string text = null;
                if (!string.IsNullOrEmpty(language))
                {
                    var table = GetTable(__instance, language.Trim());
                    if (table != null) table.TryGetValue(key, out text);
                }
                if (string.IsNullOrEmpty(text))
                {
                    text = __instance.Localize("$" + key);
                    if (text != null && text.StartsWith("[")) text = key;
                }
                __result = text ?? "";
            }
            catch
            {
                __result = locaId ?? "";
            }
            return false;
        }
        /// <summary>
        /// vrPerfDone is set first, so an exception later in the method is not retried. The prune
        /// hook needs the Engine, Attempts and Phase fields. The save hook needs
        /// Storage.Save(string, object) and JsonConvert.SerializeObject(object). Either hook can be
        /// applied without the other, and the success message is logged even if neither is.
        /// </summary>
        private void HookRevivalPerf()
        {
            vrPerfDone = true;
            try
            {
                var pluginType = AccessTools.TypeByName("VikingRevival.Plugin");
                var storageType = AccessTools.TypeByName("VikingRevival.Storage");
                var engineType = AccessTools.TypeByName("VikingRevival.Core.RevivalEngine");
                var attemptType = AccessTools.TypeByName("VikingRevival.Core.Attempt");
                var playerStateType = AccessTools.TypeByName("VikingRevival.Core.PlayerState");
                var jsonType = AccessTools.TypeByName("Newtonsoft.Json.JsonConvert");
                if (pluginType == null || engineType == null || attemptType == null || playerStateType == null)
                {
                    // While the revival types are absent, vrPerfDone stays false until
                    // giveUpAfter, so a later call can try again.
                    vrPerfDone = Time.realtimeSinceStartup > giveUpAfter;
                    return;
                }
                vrEngineF = AccessTools.Field(pluginType, "Engine");
                vrAttemptsF = AccessTools.Field(engineType, "Attempts");
                vrPlayersF = AccessTools.Field(engineType, "Players");
                vrPhaseF = AccessTools.Field(attemptType, "Phase");
                vrStartedF = AccessTools.Field(attemptType, "Started");
                vrLastHoldF = AccessTools.Field(attemptType, "LastHold");
                vrPsAttemptF = AccessTools.Field(playerStateType, "Attempt");
                var serverTick = AccessTools.Method(pluginType, "ServerTick");
                if (vrEngineF != null && vrAttemptsF != null && vrPhaseF != null && serverTick != null)
                    h.Patch(serverTick, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("VrPrune", BindingFlags.Static | BindingFlags.NonPublic)));
                if (storageType != null && jsonType != null)
                {
                    vrJson = AccessTools.Method(jsonType, "SerializeObject", new[] { typeof(object) });
                    var save = AccessTools.Method(storageType, "Save", new[] { typeof(string), typeof(object) });
                    if (vrJson != null && save != null)
                    {
                        h.Patch(save, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("VrSavePre", BindingFlags.Static | BindingFlags.NonPublic)));
                        // Flushing at quit writes queued JSON synchronously. Otherwise it could be
                        // lost, since the writer is a background thread and does not keep the
                        // process alive.
                        Application.quitting += VrFlushNow;
                    }
                }
                Logger.LogInfo("Viking Revival lag fix on: finished revive attempts are dropped after a minute, its file is written in the background.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Viking Revival lag fix failed, nothing changed: " + ex.Message);
            }
        }
        // At most every 5 s: drops finished attempts that no player refers to and that ended over a minute ago.
        private static void VrPrune(object __instance)
        {
            try
            {
                // Returning early still lets ServerTick run, because this prefix returns void.
                if (Time.realtimeSinceStartup < vrNextPrune) return;
                vrNextPrune = Time.realtimeSinceStartup + 5f;
                var engine = vrEngineF.GetValue(__instance);
                if (engine == null) return;
                var attempts = vrAttemptsF.GetValue(engine) as IDictionary;
                if (attempts == null || attempts.Count == 0) return;
                var inUse = new HashSet<string>();
                // Attempts still named by a player state are kept whatever their phase or age.
                var players = vrPlayersF != null ? vrPlayersF.GetValue(engine) as IDictionary : null;
                if (players != null && vrPsAttemptF != null)
                {
                    foreach (var state in players.Values)
                    {
                        var id = vrPsAttemptF.GetValue(state) as string;
                        if (!string.IsNullOrEmpty(id)) inUse.Add(id);
                    }
                }
                // Now is in Unix seconds, and Started and LastHold are compared on the same scale.
                // For example, phase 2 with last activity at 1000 and now at 1061 gives 61 > 60,
                // so the attempt is dropped.
                double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
                var stale = new List<object>();
                // Stale keys are collected first and removed afterwards, because removing entries
                // while enumerating the IDictionary would break the enumeration.
                foreach (DictionaryEntry entry in attempts)
                {
                    int phase = Convert.ToInt32(vrPhaseF.GetValue(entry.Value));
                    if (phase < 2 || inUse.Contains(entry.Key as string)) continue;
                    double last = Math.Max(Convert.ToDouble(vrStartedF.GetValue(entry.Value)), Convert.ToDouble(vrLastHoldF.GetValue(entry.Value)));
                    if (now - last > 60d) stale.Add(entry.Key);
                }
                foreach (var key in stale) attempts.Remove(key);
                if (stale.Count > 0)
                {
                    vrPruned += stale.Count;
                    if (log != null)
                        log.LogInfo("Viking Revival: dropped " + stale.Count + " finished revive attempts (" + vrPruned + " this session, " + attempts.Count + " left).");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Data is serialized on the calling thread, so the file reflects the state at the time of
        /// the call. Queuing by path means a newer save replaces an unwritten older one for the
        /// same file. The writer thread is started once, on the first save. Returning false skips
        /// the original Save. A null JSON result, an empty path or an exception returns true, so
        /// the original writes the file itself.
        /// </summary>
        private static bool VrSavePre(string path, object data)
        {
            try
            {
                var json = vrJson.Invoke(null, new[] { data }) as string;
                if (json == null || string.IsNullOrEmpty(path)) return true;
                lock (vrLock)
                {
                    vrPending[path] = json;
                    if (vrWriter == null)
                    {
                        vrWriter = new Thread(VrWriterLoop) { IsBackground = true, Name = "VikingRevivalWriter" };
                        vrWriter.Start();
                    }
                    // Wakes the writer if it is waiting for pending saves.
                    Monitor.Pulse(vrLock);
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Waits in a loop until something is pending, which also guards against spurious wakeups.
        /// Taking vrWriteLock before vrLock matches VrFlushNow's order, so the two cannot deadlock.
        /// The one-second sleep after each batch lets repeated saves of one path merge into one
        /// write.
        /// </summary>
        private static void VrWriterLoop()
        {
            while (true)
            {
                KeyValuePair<string, string>[] batch;
                lock (vrLock)
                    while (vrPending.Count == 0) Monitor.Wait(vrLock);
                // vrWriteLock is held from taking a batch to the end of its writes, so a flush at
                // quit waits for them and a newer save of a path is never overwritten by an older one.
                lock (vrWriteLock)
                {
                    lock (vrLock)
                    {
                        batch = vrPending.ToArray();
                        vrPending.Clear();
                    }
                    // Files are written outside vrLock, so savers never wait on disk I/O.
                    foreach (var item in batch) VrWrite(item.Key, item.Value);
                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// JSON goes to path.tmp first. File.Replace then swaps it in and keeps the previous file
        /// as path.bak; on the first save the temp file is simply moved. A failure is only logged,
        /// and the entry has already left vrPending, so it is written again only by a later save of
        /// that path.
        /// </summary>
        private static void VrWrite(string path, string json)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(json));
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Viking Revival: could not write " + path + ": " + e.Message);
            }
        }
        /// <summary>
        /// Holding vrWriteLock waits for any batch the writer is in the middle of, then writes what
        /// is still pending on the calling thread.
        /// </summary>
        private static void VrFlushNow()
        {
            KeyValuePair<string, string>[] batch;
            lock (vrWriteLock)
            {
                lock (vrLock)
                {
                    batch = vrPending.ToArray();
                    vrPending.Clear();
                }
                foreach (var item in batch) VrWrite(item.Key, item.Value);
            }
        }
        /// <summary>
        /// The plugin is found by GUID, or else by its type name; if it is not loaded, the method
        /// returns and the next call tries again. The Seconds patch is tried only once, even when
        /// the method is not found. The three revive-time fields are then set on every call, and
        /// the first real change is logged once. An exception turns cfgVrEnabled off.
        /// </summary>
        private void ApplyRevival()
        {
            try
            {
                if (vrPlugin == null)
                {
                    PluginInfo info;
                    if (!Chainloader.PluginInfos.TryGetValue("com.vikingrevival", out info) || info.Instance == null)
                        foreach (var p in Chainloader.PluginInfos.Values)
                            if (p.Instance != null && p.Instance.GetType().FullName == "VikingRevival.Plugin") { info = p; break; }
                    if (info == null || info.Instance == null) return;
                    vrPlugin = info.Instance;
                    vrRulesField = vrPlugin.GetType().GetField("Rules", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (vrRulesField == null) return;
                var rules = vrRulesField.GetValue(vrPlugin);
                if (rules == null) return;
                if (!vrPatched)
                {
                    vrPatched = true;
                    var seconds = rules.GetType().GetMethod("Seconds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (seconds != null && seconds.ReturnType == typeof(double) && seconds.GetParameters().Length == 1)
                    {
                        h.Patch(seconds, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SecondsPrefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                        Logger.LogInfo("Viking Revival: no-potion revive time = " + cfgVrNoPotion.Value + " s.");
                    }
                    else
                        Logger.LogWarning("Viking Revival: Rules.Seconds not found, no-potion time not changed.");
                }
                var type = rules.GetType();
                bool changed = Set(rules, type, "MinorReviveSeconds", cfgVrMinor.Value);
                changed |= Set(rules, type, "MediumReviveSeconds", cfgVrMedium.Value);
                changed |= Set(rules, type, "MajorReviveSeconds", cfgVrMajor.Value);
                if (changed && !vrLogged)
                {
                    vrLogged = true;
                    Logger.LogInfo($"Viking Revival revive time set: minor {cfgVrMinor.Value}s, medium {cfgVrMedium.Value}s, major {cfgVrMajor.Value}s.");
                }
            }
            catch (Exception ex)
            {
                cfgVrEnabled.Value = false;
                Logger.LogError("Viking Revival tweak failed and was switched off: " + ex.Message);
            }
        }
        // Overrides the revive time of the no-potion case (argument 3) only; every other case keeps the original result.
        private static bool SecondsPrefix(object[] __args, ref double __result)
        {
            try
            {
                // The enum argument is converted to int; a config of 0 yields 0.5 s because of the
                // floor. An exception lets the original result stand.
                if (__args != null && __args.Length == 1 && Convert.ToInt32(__args[0]) == 3)
                {
                    __result = Math.Max(0.5, cfgVrNoPotion.Value);
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// GetField with default flags finds only public fields, and only double fields are set. v
        /// is floored at 0.5 s. The method returns true only when it actually writes: a current
        /// 10.0 with v = 10 returns false, while v = 0.2 writes 0.5.
        /// </summary>
        private static bool Set(object o, Type t, string name, float v)
        {
            var f = t.GetField(name);
            if (f == null || f.FieldType != typeof(double)) return false;
            var seconds = Math.Max(.5d, v);
            if (Math.Abs((double)f.GetValue(o) - seconds) < 0.0001) return false;
            f.SetValue(o, seconds);
            return true;
        }
        private bool Apply()
        {
            var isSwimming = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            // The other mod's IsSwimming prefix is identified by method name and declaring type;
            // if it is absent the method returns false and changes nothing.
            var own = Harmony.GetPatchInfo(isSwimming)?.Prefixes.LastOrDefault(x => x.PatchMethod != null && x.PatchMethod.Name == "patchIsSwim" && x.PatchMethod.DeclaringType?.FullName == "Use_Equipment_in_Water.UseEquipmentInWater");
            if (own == null) return false;
            // Priority 800 is Harmony's Priority.First value, so this prefix runs before prefixes
            // of normal priority.
            var equip = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(EnterEquip), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) { priority = 800 };
            var unequip = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(LeaveEquip), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            // Every overload of UpdateEquipment and EquipItem declared on Humanoid gets the
            // depth-counting prefix and finalizer.
            int hooked = 0; foreach (var m in typeof(Humanoid).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) if (m.Name == "UpdateEquipment" || m.Name == "EquipItem") { h.Patch(m, prefix: equip, finalizer: unequip); hooked++; }
            h.Patch(isSwimming, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FastIsSwim", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            // The fast prefix is added before the old one is removed.
            h.Unpatch(isSwimming, own.PatchMethod);
            Logger.LogInfo($"Replaced UseEquipmentInWater IsSwimming patch (stack-trace based) with fast version; equipment hooks: {hooked}.");
            return true;
        }
        /// <summary>
        /// __state is true only when this prefix ran, so the finalizer decrements only matching
        /// increments. Finalizers also run when the method throws, which keeps the depth balanced.
        /// Nesting is counted, e.g. EquipItem inside UpdateEquipment reaches 2.
        /// </summary>
        private static void EnterEquip(ref bool __state) { equipDepth++; __state = true; }
        private static void LeaveEquip(bool __state) { if (__state && equipDepth > 0) equipDepth--; }
        /// <summary>
        /// Inside any equipment call, a player whose swim timer is under 0.5 is reported as not
        /// swimming and the original is skipped; otherwise the original IsSwimming runs. equipDepth
        /// is one static counter shared by all characters and threads.
        /// </summary>
        private static bool FastIsSwim(ref bool __result, Character __instance, float ___m_swimTimer)
        {
            if (equipDepth > 0 && ___m_swimTimer < 0.5f && __instance.IsPlayer()) { __result = false; return false; }
            return true;
        }
    }
}
