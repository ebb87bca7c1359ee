/*
 * Runs this plugin's per-frame scheduling and config binding: Update checks the features each
 * frame, each gated by its config entry, its own "done" flag or a timestamp, and turns off or
 * marks done a feature whose step throws so the error is not repeated each frame. Below the
 * one-second gate it installs Harmony patches lazily, retrying each second until the target type
 * appears or giveUpAfter passes. ShieldFuelPre and ExposedPostfix are two of the hooks installed
 * this way, both keeping state in static fields. BindPerf creates many of the config entries that
 * Update reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony prefix that Update installs on ShieldGenerator.UpdateShield. It marks a
        /// generator in shieldSeen only after the ownership check passes, so a generator this
        /// client does not own is checked again on later calls until it becomes the owner.
        /// </summary>
        static void ShieldFuelPre(ShieldGenerator __instance)
        {
            try {
                // Instance IDs identify the generator within this session, so each generator gets
                // at most one settle check per session.
                if (__instance == null || shieldSeen.Contains(__instance.GetInstanceID())) return;
                ZNetView nv = fShieldNview.GetValue(__instance) as ZNetView;
                // Only the owner writes the ZDO; returning here leaves the generator unmarked.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                shieldSeen.Add(__instance.GetInstanceID());   // settle check runs once per generator
                ZDO z = nv.GetZDO();
                // The -1 fallback is only returned when no fuel key exists, so any stored value,
                // including 0, is left untouched.
                if (z.GetFloat(ZDOVars.s_fuel, -1f) >= 0f) return;   // has a saved value
                z.Set(ZDOVars.s_fuel, (float)__instance.m_defaultFuel);
                // log is a static field that may still be null; Update assigns it from Logger when
                // the ZNetView Awake hook is installed, and without it this message is dropped.
                if (log != null)
                    log.LogInfo("Shield generator at " + __instance.transform.position.ToString("F0")
                        + ": fuel value written (" + __instance.m_defaultFuel
                        + ") so AutomaticFuel refuels it.");
            } catch { }
        }

        /// <summary>
        /// Called by Unity every frame. The feature blocks above the nextTry gate each keep their
        /// own next-run time in real seconds; everything after the gate runs at most once per
        /// second.
        /// </summary>
        void Update()
        {
            if (InventoryGui.instance != null && Time.realtimeSinceStartup >= nextTrash)
            {
                // The next run is scheduled before the call: at t = 10.0 the next check is at
                // 10.25, giving four checks per second.
                nextTrash = Time.realtimeSinceStartup + 0.25f;
                try { TrashButton(); }
                catch (Exception e) { nextTrash = float.MaxValue;
                    Logger.LogError("Trash button hide failed and is now off: " + e.Message); }
            }
            if (cfgTpReport.Value && Time.realtimeSinceStartup >= nextTp)
            {
                nextTp = Time.realtimeSinceStartup + 1f;
                try { TeleportWatch(); }
                catch (Exception e) { cfgTpReport.Value = false;
                    Logger.LogError("Teleport stall report failed and is now off: " + e.Message); }
            }
            if (cfgMenuFit.Value && Time.realtimeSinceStartup >= nextMenuFit)
            {
                nextMenuFit = Time.realtimeSinceStartup + 0.5f;
                try { FitMainMenu(); }
                catch (Exception e)
                {
                    cfgMenuFit.Value = false;
                    Logger.LogError("Main menu fit failed and is now off: " + e.Message);
                }
            }
            // ppbFoldLast holds the next allowed run time, one second ahead; the step stops once
            // ppbFoldDone is true, which the catch also sets.
            if (!ppbFoldDone && cfgPpbFold.Value && Time.realtimeSinceStartup >= ppbFoldLast)
            {
                ppbFoldLast = Time.realtimeSinceStartup + 1f;
                try { FixPpbFold(); }
                catch (Exception e) { ppbFoldDone = true; Logger.LogError("Performance Boosts folded-panel fix failed: " + e.Message); }
            }
            // No timer of its own: once 5 s of real time have passed this runs every frame while
            // mcPovDone stays false.
            if (!mcPovDone && cfgMcPov.Value && Time.realtimeSinceStartup > 5f)
            {
                try { HookMultiCraftPov(); }
                catch (Exception e) { Logger.LogError("MultiCraft/PoV chest count fix failed: " + e.Message); }
            }
            // ChestDiag runs every frame while enabled; an exception switches the entry off.
            if (cfgChestDiag.Value)
            {
                try { ChestDiag(); }
                catch (Exception e) { cfgChestDiag.Value = false;
                    Logger.LogError("[ChestDiag] failed and is now off: " + e); }
            }
            // PerfTick runs every frame and its failure is recorded in perfBroken instead of
            // switching a setting off.
            try { PerfTick(); } catch (Exception e) { Logger.LogError("Perf tick: " + e); perfBroken = true; }
            if (cfgQuiverGlow.Value && Time.realtimeSinceStartup >= nextQuiver)
            {
                nextQuiver = Time.realtimeSinceStartup + 0.5f;
                try { DimQuivers(); }
                catch (Exception e) { cfgQuiverGlow.Value = false;
                    Logger.LogError("Quiver glow fix failed and is now off: " + e); }
            }

            // Example: a frame at 3.2 s passes and sets nextTry to 4.2, so frames between 3.2 and
            // 4.2 return here.
            if (Time.realtimeSinceStartup < nextTry) return;
            nextTry = Time.realtimeSinceStartup + 1f;

            // Apply returns whether the replacement was done; false means the target is not there
            // yet, so it is retried each second until giveUpAfter.
            if (!uewDone && cfgUewFix.Value)
            {
                try { uewDone = Apply(); }
                catch (Exception e) { uewDone = true;
                    // An exception marks the step done so it is not retried.
                    Logger.LogError("UseEquipmentInWater fix failed, nothing changed: " + e); }
                if (!uewDone && Time.realtimeSinceStartup > giveUpAfter)
                {
                    uewDone = true;
                    Logger.LogInfo("UseEquipmentInWater is not installed - nothing to replace.");
                }
            }
            // ApplyRevival has no done flag here and is called once per second while enabled.
            if (cfgVrEnabled.Value) ApplyRevival();
            if (!vrPerfDone && cfgVrPerf.Value) HookRevivalPerf();
            // shieldHook is set before patching so a failed patch is not attempted again.
            // ShieldFuelPre does not read cfgShieldFuel itself, so switching the entry off after
            // the hook is installed does not stop it.
            if (!shieldHook && cfgShieldFuel.Value)
            {
                shieldHook = true;
                try
                {
                    // Static | NonPublic is needed because ShieldFuelPre is a private static
                    // method.
                    h.Patch(AccessTools.Method(typeof(ShieldGenerator), "UpdateShield"),
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("ShieldFuelPre",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch (Exception e) { Logger.LogError("Shield fuel hook failed: " + e.Message); }
            }

            if (!crateHook && cfgCrates.Value)
            {
                crateHook = true;
                try
                {
                    h.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(
                        typeof(Plugin).GetMethod("ContainerAwakePost", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch (Exception e) { Logger.LogError("Crate hook failed: " + e.Message); }
            }
            // The two patches sit in separate try blocks so a failure of one does not skip the
            // other.
            if (!ghostTraceDone && cfgGhostTrace.Value)
            {
                ghostTraceDone = true;
                try
                {
                    h.Patch(AccessTools.Method(typeof(ZNetView), "Awake"), postfix: new HarmonyMethod(
                        typeof(Plugin).GetMethod("ZnvAwakePost", BindingFlags.Static | BindingFlags.NonPublic)));
                    // Reached only if the ZNetView patch succeeded, so the static log used by
                    // ShieldFuelPre stays null when it fails.
                    log = Logger;
                }
                catch (Exception e) { Logger.LogError("Ghost spawn trace failed: " + e.Message); }
                try
                {
                    h.Patch(AccessTools.Method(typeof(EggHatch), "Hatch"), prefix: new HarmonyMethod(
                        typeof(Plugin).GetMethod("EggHatchPre", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch (Exception e) { Logger.LogError("Ghost spawn trace failed: " + e.Message); }
            }
            // Each TryPatch/Patch helper below is called every second until it sets its own done
            // flag.
            if (!tmapDone && cfgTmapFix.Value) TryPatchTmap();
            if (!spectreDone && cfgSpectreFx.Value) TryPatchSpectre();
            if (!ascEnchDone && cfgAscEnch.Value) TryPatchAscEnch();
            if (!gridUiDone && (cfgEnchPreview.Value || cfgElBg.Value)) TryPatchGridUi();
            // A cache time of 0 means off, matching the setting's description.
            if (!afCacheDone && cfgAfCache.Value > 0f) TryPatchAfCache();
            if (!smokeDone) PatchSmoke();
            if (!zdoIdxDone) PatchZdoIndex();
            if (!gkDone) PatchGlobalKeys();
            // The Credit type may load later than this plugin; the step ends as soon as the type
            // is found or giveUpAfter has passed. After a timeout credit is null, so listen is
            // null and nothing is patched.
            if (!creditDone)
            {
                Type credit = AccessTools.TypeByName("PassiveTree.Credit");
                if (credit != null || Time.realtimeSinceStartup > giveUpAfter)
                {
                    creditDone = true;
                    MethodInfo listen = credit == null ? null : AccessTools.Method(credit, "Listen");
                    if (listen != null)
                    {
                        // A finalizer runs after Listen even when it throws and can act on the
                        // exception.
                        try { h.Patch(listen, finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("CreditFin",
                            BindingFlags.Static | BindingFlags.NonPublic))); }
                        catch (Exception e) { Logger.LogWarning("PoV cooking credit fix: " + e.Message); }
                    }
                }
            }
            if (!saveHookDone) PatchSaves();
            // SaveTick runs once per second; its errors are logged as warnings and do not disable
            // it.
            try { SaveTick(); } catch (Exception e) { Logger.LogWarning("Combat save: " + e.Message); }
            // censusAt == 0 means not yet scheduled. Example: the player appears at 120.4 s,
            // censusAt becomes 150.4, and the census runs on the first one-second pass at or after
            // that. censusDone is set before the call, so a failing census is not retried.
            if (cfgCensus.Value && !censusDone && Player.m_localPlayer != null && ZDOMan.instance != null)
            {
                if (censusAt == 0f) censusAt = Time.realtimeSinceStartup + 30f;
                else if (Time.realtimeSinceStartup >= censusAt)
                { censusDone = true; try { WorldCensus(); } catch (Exception e) { Logger.LogWarning("World census: " + e.Message); } }
            }
            // HookGraves is called each second with no flag or setting checked here.
            HookGraves();
        }

        /// <summary>
        /// Searches every loaded assembly for the buried-chest type by its full name; the false
        /// argument makes GetType return null instead of throwing when it is absent.
        /// </summary>
        void TryPatchTmap()
        {
            Type chest = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                chest = a.GetType("PassiveTree.Encounters.TreasureMapCache", false);
                if (chest != null) break;
            }
            // The type is not loaded yet: retry next second, or stop and log once giveUpAfter has
            // passed.
            if (chest == null)
            {
                if (Time.realtimeSinceStartup > giveUpAfter)
                {
                    tmapDone = true;
                    Logger.LogInfo("Path of Valheiman buried chests not found - nothing to fix.");
                }
                return;
            }
            // Set before validating and patching so that a mismatch or exception still ends the
            // retries.
            tmapDone = true;
            try
            {
                // Type.EmptyTypes selects the parameterless overload of Exposed.
                MethodInfo exposed = AccessTools.Method(chest, "Exposed", Type.EmptyTypes);
                mLidTop = AccessTools.PropertyGetter(chest, "LidTop");
                // mLidTop is stored in a static field because ExposedPostfix needs it. The patch
                // is skipped unless both members exist and Exposed returns bool, since the postfix
                // takes a ref bool result.
                if (exposed == null || mLidTop == null || exposed.ReturnType != typeof(bool))
                {
                    Logger.LogWarning("Buried chest fix: Path of Valheiman changed, nothing patched.");
                    return;
                }
                // Restricts the postfix's raycast to the "terrain" layer, so other colliders above
                // the lid are ignored.
                terrainMask = LayerMask.GetMask("terrain");
                h.Patch(exposed, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("ExposedPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic)));
                Logger.LogInfo("Buried chest fix for Terraform applied.");
            }
            catch (Exception e) { Logger.LogError("Buried chest fix failed, nothing changed: " + e.Message); }
        }

        // A chest reported as not exposed is checked again by casting a ray down onto its lid from above:
        // no terrain above the lid, or terrain hit at lid height, means the chest is exposed.
        static void ExposedPostfix(object __instance, ref bool __result)
        {
            // A true result is kept; only chests reported as buried are re-checked.
            if (__result) return;
            try
            {
                // Invokes the LidTop getter on the chest instance and unboxes the returned
                // Vector3.
                Vector3 lid = (Vector3)mLidTop.Invoke(__instance, null);
                // The ray starts 8 m above the lid and is 8.4 m long, so it reaches 0.4 m below
                // the lid.
                RaycastHit down;
                // no terrain hit above the lid: exposed
                if (!Physics.Raycast(lid + Vector3.up * 8f, Vector3.down, out down, 8.4f, terrainMask,
                        QueryTriggerInteraction.Ignore)) { __result = true; return; }
                // Example with lid.y = 10: a hit at 10.1 is within 0.12 m and counts as exposed, a
                // hit at 10.5 means soil is still on top, so the result stays false. The empty
                // catch keeps the original false on any error.
                if (down.point.y <= lid.y + 0.12f) __result = true; // terrain at lid height = open
            }
            catch { }
        }

        /// <summary>
        /// Update reads several of these entries (shield fuel, ascended items, craft grid,
        /// AutomaticFuel cache, census), so they must be bound before the first Update. Bind
        /// returns the stored value when the config file already has the key, otherwise the default
        /// shown here.
        /// </summary>
        void BindPerf()
        {
            cfgAscEnch = Config.Bind("Path of Valheiman", "AscendedItemsOnEnchantTable", true,
                "Path of Valheiman hides ascended (branded) weapons from every crafting row except their own "
                + "ascension upgrade, so they vanish from the Path of the Fallen enchanting table. "
                + "Let the enchanting table rows through again (the enchant is applied to the item in place, "
                + "the brand is kept).");
            // Together with EpicLootBackgroundsInCraftGrid, this entry decides whether Update
            // calls TryPatchGridUi; either one being on is enough.
            cfgEnchPreview = Config.Bind("Path of Valheiman", "EnchantPreviewInCraftGrid", true,
                "Path of the Fallen enchanting table in the Path of Valheiman craft grid: the cell tooltip "
                + "shows the actual weapon as it will be after the enchant (name, stats) plus what the enchant "
                + "adds, instead of the bare base weapon.");
            cfgElBg = Config.Bind("Path of Valheiman", "EpicLootBackgroundsInCraftGrid", true,
                "Epic Loot rarity backgrounds in the Path of Valheiman craft grid: draw them on the cells of "
                + "your own items (upgrade / enchant rows) and hide the stray one Epic Loot puts behind the "
                + "grid.");
            // Update only tries the cache patch when this value is above 0.
            cfgAfCache = Config.Bind("AutomaticFuel", "ContainerSearchCacheSeconds", 5f,
                "Reuse AutomaticFuel's 'which chests are near this fire/smelter' answer for this many "
                + "seconds instead of rescanning on every update of every fuelable. 0 = off.");
            cfgSmokeMax = Config.Bind("Smoke", "MaxSmokePuffs", 40,
                "Max live smoke puffs in the world (vanilla 100). Each puff is a physics body and a large "
                + "transparent sprite; under roofs they pile up. Oldest fade first.");
            cfgSmokeTtl = Config.Bind("Smoke", "LifetimeScale", 1f,
                "Multiply smoke puff lifetime (e.g. 0.5 = half as long). 1 = vanilla.");
            cfgSidePanels = Config.Bind("Inventory", "AlignSidePanels", true,
                "Stack the small panels and buttons right of the inventory (armor, weight, mod buttons) from "
                + "the top of the inventory frame with even gaps, so added/removed mod buttons don't push "
                + "others off the frame.");
            cfgSideGap = Config.Bind("Inventory", "SidePanelGap", 8f,
                "Gap between those panels (UI units). Shrinks automatically if they would not fit.");
            // Patterns are comma separated with a trailing * wildcard; the default matches seaweed
            // item names.
            cfgNeverTouch = Config.Bind("World drops", "NeverTouch", "SeaWeed*",
                "Items (comma separated, * at the end as wildcard) that are part of the world and are never "
                + "merged or packed into graves. RtD Ocean places its seaweed in the sea as items.");
            cfgSkipOnPieces = Config.Bind("World drops", "SkipItemsOnBuildings", true,
                "Items lying on any building piece (tables, shelves, floors, ships) are treated as placed by "
                + "hand: never merged and never packed into graves. Only items on the ground are touched.");
            cfgPartPauseOffscreen = Config.Bind("Particles", "PauseOffscreen", true,
                "Particle systems that are off screen stop simulating (Unity culling mode Pause). Normally "
                + "most of them keep simulating even when nobody can see them.");
            cfgZdoIdxTtl = Config.Bind("World objects", "LookupCacheSeconds", 300f,
                "Mods ask 'where are all objects of type X in the world' by walking every object of the world "
                + "(1.8 million in your world, ~0.4 s each time). Remember the answer, keep it up to date as "
                + "such objects appear, and do the full walk only this often. 0 = off.");
            cfgGkSkip = Config.Bind("World objects", "SkipResendingGlobalKeys", true,
                "Don't re-send a global key (e.g. 'killed troll') that the world already has. Vanilla re-sends "
                + "all keys to every player on each such kill because of a letter-case mismatch.");
            // Update uses this entry with the 30 s delay and the censusDone flag, giving one
            // census per session.
            cfgCensus = Config.Bind("Diagnostics", "WorldCensus", false,
                "Once per session, 30 s after you spawn, write to the log what kinds of objects the world "
                + "holds and how many (short pause while counting).");
            cfgSaveDefer = Config.Bind("Saving", "HoldSavesInCombat", true,
                "Don't autosave the world (or let mods save it) while you fight: hold the save until you are "
                + "out of combat. Logout, quit and manual saves are never held.");
            cfgSaveCalm = Config.Bind("Saving", "CalmSeconds", 8f,
                "Out of combat = no alerted enemy near you and no damage taken for this many seconds.");
            cfgSaveRadius = Config.Bind("Saving", "EnemyRadius", 40f,
                "An alerted enemy closer than this (metres) means combat.");
            cfgSaveMaxDefer = Config.Bind("Saving", "MaxHoldMinutes", 20f,
                "Never hold a save longer than this (so endless fights at the base don't stop saving "
                + "altogether).");
            cfgLodNames = Config.Bind("Graphics", "CullSmallDecor", "SeaWeed*",
                "Prefabs (comma separated, * at the start or end as wildcard) that are drawn only while they "
                + "take up enough of the screen (small decor far away is skipped by the GPU culling). "
                + "Empty = off. Restart to undo.");
            cfgLodScreen = Config.Bind("Graphics", "CullSmallDecorScreenSize", 0.02f,
                "Below this share of the screen height those objects are not drawn (0.02 = 2 %).");
            // KeyboardShortcut takes the main key first and then its modifiers, so the default is
            // G while LeftControl is held.
            cfgPackKey = Config.Bind("Pack loot", "Hotkey", new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl),
                "Pack all loot lying on the ground around you into graves (stacks merged). Only items loaded "
                + "around you, only by this key, never automatically.");
            cfgPackRadius = Config.Bind("Pack loot", "Radius", 200f,
                "How far from you to collect (metres). Only loaded areas have items to collect.");
            cfgPackCell = Config.Bind("Pack loot", "AreaPerGrave", 120f,
                "Items within one square area of this size go to one grave (more graves next to it if it fills up).");
            cfgPackName = Config.Bind("Pack loot", "GraveName", "Лут",
                "Name shown on the packed graves.");
            cfgPackPins = Config.Bind("Pack loot", "MinimapMarks", true,
                "Mark packed graves on the minimap (not saved, not shown on the big map).");
            // Read by Update once per second until the ShieldFuelPre hook is installed; after that
            // the value no longer matters this session.
            cfgShieldFuel = Config.Bind("AutomaticFuel", "FixNewShieldGenerators", true,
                "A shield generator that never had fuel put in by hand has no fuel value saved (the game "
                + "shows its default), and AutomaticFuel skips any generator without one, so new generators "
                + "never take bones from chests. Write the default fuel value into such generators so "
                + "AutomaticFuel sees them.");
            cfgShieldProbe = Config.Bind("AutomaticFuel", "ShieldGeneratorReport", false,
                "Every 20 s, one log line per shield generator within 40 m that is not full: its fuel, what "
                + "it burns, and which chests AutomaticFuel finds for it and what fuel they hold. For finding "
                + "why it isn't refuelled; turn off when done.");
            cfgAfClean = Config.Bind("AutomaticFuel", "CleanContainerList", true,
                "AutomaticFuel adds every chest that loads to its list and never removes unloaded ones, so "
                + "the list (walked many times per second) grows all session. Remove unloaded and duplicate "
                + "entries every 10 s.");
            cfgMerge = Config.Bind("World drops", "MergeDrops", true,
                "Merge identical item stacks lying on the ground (yours to manage, i.e. you own them). The "
                + "longer they lie, the wider the pull radius. Items with any difference (quality, enchant, "
                + "Path of Valheiman data) never merge.");
            cfgMergeBase = Config.Bind("World drops", "RadiusStart", 1.5f, "Merge radius in metres for freshly dropped items.");
            cfgMergeGrow = Config.Bind("World drops", "RadiusGrowPerMinute", 1f, "Radius added per minute the item has been lying.");
            cfgMergeMax = Config.Bind("World drops", "RadiusMax", 30f, "Largest merge radius.");
            cfgCrates = Config.Bind("World drops", "MergeSunkCrates", true,
                "Merge floating cargo crates (Path of Valheiman Salvage Float, ship wrecks) that are close to "
                + "each other into one crate. Empty crates are removed. A crate someone has open is left alone.");
            // Distance in metres, like the other radius settings in this section.
            cfgCrateRadius = Config.Bind("World drops", "CrateMergeRadius", 6f,
                "Crates closer than this are merged.");
            cfgParticles = Config.Bind("Particles", "Simplify", true,
                "Simplify particle effects of all registered prefabs once per world load (fewer particles, "
                + "cheaper modules). Restart to fully undo.");
            // 0.6 cuts emission and particle limits to 60 %; together with MaxParticlesCap it
            // limits particles per system.
            cfgPartScale = Config.Bind("Particles", "AmountScale", 0.6f,
                "Multiplier for particle emission and particle limits (1 = unchanged).");
            cfgPartCap = Config.Bind("Particles", "MaxParticlesCap", 400,
                "Upper limit of particles per particle system (0 = no limit).");
            cfgPartCollision = Config.Bind("Particles", "NoCollision", false,
                "Turn off particle collision with the world. WARNING: debris that normally dies on hitting the "
                + "ground then flies on (brown squares).");
            cfgPartLights = Config.Bind("Particles", "NoParticleLights", true,
                "Turn off lights spawned by particles (each one is a real-time light).");
            // For LodBias, ShadowDistance and the CullDistance entries, 0 means the game's value
            // is kept or the feature is off.
            cfgLodBias = Config.Bind("Graphics", "LodBias", 0f,
                "Unity LOD bias. Lower = simpler models sooner (e.g. 0.8). 0 = keep the game's value.");
            cfgMaxLod = Config.Bind("Graphics", "MaximumLodLevel", 0,
                "Skip the most detailed LOD levels: 1 = never use LOD0. 0 = keep.");
            cfgShadowDist = Config.Bind("Graphics", "ShadowDistance", 0f,
                "Shadow draw distance in metres (e.g. 60). 0 = keep the game's value.");
            cfgCullItems = Config.Bind("Graphics", "CullDistanceItems", 0f,
                "Do not draw dropped items farther than this (metres). 0 = off.");
            cfgCullSmall = Config.Bind("Graphics", "CullDistanceSmallObjects", 0f,
                "Do not draw small world objects (layer Default_small: small rocks, bushes, debris) farther "
                + "than this. 0 = off. Try 90.");
            cfgCullDecor = Config.Bind("Graphics", "CullDistanceDecor", 0f,
                "Do not draw non-solid build pieces (layer piece_nonsolid: decor, banners, items on walls) "
                + "farther than this. 0 = off. Try 80.");
        }
    }
}
