/*
 * Runs a BepInEx plugin that changes the game and other loaded mods at runtime; this part of the
 * class holds the shared state and the startup path. Awake first copies an older settings file
 * into place when none exists yet. It then binds the settings, installs Harmony prefixes on a few
 * game methods, and wraps logging in two places. Unity's log handler is replaced by a filter that
 * keeps the previous handler as its inner one, and each BepInEx log listener is replaced by a
 * deduplicating wrapper. Static reflection handles further down are resolved once, when the type
 * initializes, and are null when their target type, field or method is absent. The settings each
 * install method reads are bound before that method runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StutterFixes
{
    [BepInPlugin("stutterfixes", "StutterFixes", "1.8.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        private static int equipDepth;

        /// <summary>
        /// Harmony instance with id "stutterfixes", created in Awake. The startup-screen prefix
        /// uses its own id "stutterfixes.mdi", so unpatching by one id leaves the other's patches
        /// in place.
        /// </summary>
        private Harmony h;
        private ConfigEntry<bool> cfgUewFix;
        private ConfigEntry<bool> cfgLogFilter;
        private ConfigEntry<string> cfgPatterns;
        private ConfigEntry<bool> cfgDedup;
        private ConfigEntry<bool> cfgAfClean;
        private ConfigEntry<int> cfgDedupKeep;
        private ConfigEntry<float> cfgDedupWindow;

        private bool uewDone;
        private float nextTry;

        private ConfigEntry<bool> cfgTmapFix;
        private bool tmapDone;
        private static MethodInfo mLidTop;
        private static int terrainMask;

        private ConfigEntry<bool> cfgMerge;
        private ConfigEntry<bool> cfgCrates;
        private ConfigEntry<bool> cfgParticles;
        private ConfigEntry<bool> cfgPartCollision;
        private ConfigEntry<bool> cfgPartLights;
        private ConfigEntry<float> cfgMergeBase;
        private ConfigEntry<float> cfgMergeGrow;
        private ConfigEntry<float> cfgMergeMax;
        private ConfigEntry<float> cfgCrateRadius;
        private ConfigEntry<float> cfgPartScale;
        private ConfigEntry<int> cfgPartCap;
        private ConfigEntry<float> cfgLodBias;
        private ConfigEntry<float> cfgShadowDist;
        private ConfigEntry<float> cfgCullItems;
        private ConfigEntry<float> cfgCullSmall;
        private ConfigEntry<float> cfgCullDecor;
        private ConfigEntry<int> cfgMaxLod;
        private bool perfBroken;
        private bool particlesDone;
        private bool afMissing;
        private readonly Dictionary<string, double[]> ownCost = new Dictionary<string, double[]>();

        private float nextMerge;
        private readonly Dictionary<string, List<ItemDrop>> mergeBuckets =
            new Dictionary<string, List<ItemDrop>>();
        private float nextCrates;
        private readonly List<Container> crateList = new List<Container>();
        private readonly HashSet<int> psDone = new HashSet<int>();
        private float nextGfx;
        private float nextAf;
        private readonly float[] cullArr = new float[32];

        private FieldInfo fAfList;
        private int afRemovedTotal;
        private static FieldInfo fDrops, fDropNv;
        private static MethodInfo mDropSave, mSince;

        private static readonly HashSet<Container> crates = new HashSet<Container>();
        private bool crateHook;

        private ConfigEntry<bool> cfgShieldFuel;
        private bool shieldHook;
        private static readonly HashSet<int> shieldSeen = new HashSet<int>();
        /// <summary>
        /// Resolved during type initialization. If WearNTear has no m_nview field, AccessTools
        /// returns null, so any reader has to allow for null.
        /// </summary>
        private static readonly FieldInfo fShieldNview = AccessTools.Field(typeof(WearNTear), "m_nview");
        private ConfigEntry<bool> cfgShieldProbe;
        private float nextShieldProbe;
        private static MethodInfo mAfNear;
        private static FieldInfo fAfRange;
        private static FieldInfo fAfTracked;

        private ConfigEntry<bool> cfgOwnCost;
        private ConfigEntry<bool> cfgMdi;
        private bool mdiDone;
        private ConfigEntry<bool> cfgMenuFit;
        private float nextMenuFit;
        private ConfigEntry<bool> cfgPpbFold;
        private bool ppbFoldDone;
        private float ppbFoldLast;
        private ConfigEntry<bool> cfgMcPov;
        private bool mcPovDone;
        private static MethodInfo mPovChests;
        private static MethodInfo mPovEverywhere;
        private ConfigEntry<bool> cfgChestDiag;
        private float nextChestDiag;
        private MethodInfo mChestReport;
        private FieldInfo fPovChests;
        private bool chestDiagMissing;
        private static readonly Stopwatch ownSw = new Stopwatch();
        private int slowFrames;
        private int verySlowFrames;
        private float worstFrame;
        private float ownReportAt;

        private ConfigEntry<bool> cfgGhostTrace;
        private bool ghostTraceDone;
        private static int ghostCount, ghostStacks, eggLogged;
        private static float ghostNext;

        private ConfigEntry<float> cfgAfCache;
        private bool afCacheDone;
        private static readonly Dictionary<long, KeyValuePair<float, List<Container>>> afCache =
            new Dictionary<long, KeyValuePair<float, List<Container>>>();
        private static int afHits, afMiss;
        private static float afNextReport;

        private ConfigEntry<int> cfgSmokeMax;
        private ConfigEntry<float> cfgSmokeTtl;
        private bool smokeDone;

        private ConfigEntry<bool> cfgSidePanels;
        private ConfigEntry<float> cfgSideGap;
        private float sideNextScan;
        private readonly List<RectTransform> sideList = new List<RectTransform>();
        private static readonly List<Graphic> gtmp = new List<Graphic>();
        private static readonly HashSet<Transform> sideSatellites = new HashSet<Transform>();
        private static readonly Vector3[] wc = new Vector3[4];
        private bool sideHooked, sideDumped;

        private ConfigEntry<bool> cfgSkipOnPieces, cfgPartPauseOffscreen;
        private ConfigEntry<string> cfgNeverTouch;
        private static readonly Dictionary<int, KeyValuePair<Vector3, bool>> onPieceCache =
            new Dictionary<int, KeyValuePair<Vector3, bool>>();
        private static int onPieceMask;
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated before any settings
        /// are read.
        /// </summary>
        private static string[] neverPats = new string[0];
        private static string neverRaw = "";
        private static FieldInfo fContainerHeight;
        private static FieldInfo fInventoryHeight;
        private static FieldInfo fInventoryWidth;
        private static MethodInfo mWkRemove;

        private ConfigEntry<string> cfgLodNames;
        private ConfigEntry<float> cfgLodScreen;
        private bool lodDone;
        private float nextPsSweep;
        private int psSwept;

        private ConfigEntry<bool> cfgGkSkip, cfgCensus;
        private bool gkDone, censusDone;
        private float censusAt;
        private static FieldInfo fGlobalKeys;
        private static int gkSkipped;
        private static FieldInfo fObjById;

        private bool creditDone;
        private ConfigEntry<KeyboardShortcut> cfgPackKey;
        private ConfigEntry<float> cfgPackRadius, cfgPackCell;
        private ConfigEntry<string> cfgPackName;
        private ConfigEntry<bool> cfgPackPins;
        private bool graveHooks;
        private ConfigEntry<bool> cfgSafeRenderGroups;
        /// <summary>
        /// Resolved at type load in the same way as fShieldNview; it is null if
        /// RenderGroupSubscriber has no m_renderer field.
        /// </summary>
        private static readonly FieldInfo fRgRenderer = AccessTools.Field(typeof(RenderGroupSubscriber), "m_renderer");
        private static int rgSkipped;
        /// <summary>
        /// Tries three method names on Player in order and keeps the first that exists. For
        /// example, if InventoryChanged is missing but OnInventoryChanged exists, the second name
        /// wins; the field is null when none of the three exists.
        /// </summary>
        private static readonly MethodInfo mInvChanged =
            AccessTools.Method(typeof(Player), "InventoryChanged") ??
            AccessTools.Method(typeof(Player), "OnInventoryChanged") ??
            AccessTools.Method(typeof(Player), "UpdateInventory");
        /// <summary>
        /// Two AddPin overloads are tried by exact parameter list: first the five-parameter one,
        /// then the same list with a trailing long. The field is null when neither matches, and
        /// unlike its neighbours it is not readonly.
        /// </summary>
        private static MethodInfo mAddPin =
            AccessTools.Method(typeof(Minimap), "AddPin", new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool) }) ??
            AccessTools.Method(typeof(Minimap), "AddPin", new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool), typeof(long) });
        private static readonly HashSet<Minimap.PinData> gravePins = new HashSet<Minimap.PinData>();

        private ConfigEntry<float> cfgZdoIdxTtl;
        private bool zdoIdxDone;
        private static readonly Dictionary<int, PrefabSet> zdoIdx = new Dictionary<int, PrefabSet>();
        /// <summary>
        /// Keys are List&lt;ZDO&gt; objects, and List&lt;T&gt; does not override Equals. Two
        /// different lists with the same contents are therefore separate keys, and a lookup only
        /// hits with the very list object that was stored.
        /// </summary>
        private static readonly Dictionary<List<ZDO>, int> zdoFilling = new Dictionary<List<ZDO>, int>();
        private static int zdoIdxHits, zdoIdxScans;
        private static float zdoIdxReport;
        private static Thread mainThread;

        private ConfigEntry<bool> cfgSaveDefer;
        private ConfigEntry<float> cfgSaveCalm, cfgSaveMaxDefer, cfgSaveRadius;
        private bool saveHookDone;
        private static bool savePending, saveBypass;
        private static float savePendingSince;
        private static float lastCombat, nextCombatCheck;
        private static float lastHp = 1f;

        private readonly HashSet<int> dimmed = new HashSet<int>();
        private readonly List<Transform> tbuf = new List<Transform>();

        private ConfigEntry<bool> cfgSpectreFx;
        private bool spectreDone;
        private static readonly float[] cueLast = { -1f, -1f, -1f, -1f };

        private ConfigEntry<bool> cfgTpReport;
        private float tpStart = -1f, nextTp;
        private int tpReports;
        /// <summary>
        /// Private ZoneSystem fields read through reflection and resolved at type load; each is
        /// null if the game has no field of that name.
        /// </summary>
        private static readonly FieldInfo fTeleporting =
            AccessTools.Field(typeof(ZoneSystem), "m_teleporting");
        private static readonly FieldInfo fTpTarget =
            AccessTools.Field(typeof(ZoneSystem), "m_teleportTargetPos");
        private string tpZoneLoadedAt = "never seen";

        private ConfigEntry<bool> cfgHideTrash;
        private float nextTrash;
        private FieldInfo fPlate;
        private bool plateSearched;

        private ConfigEntry<bool> cfgQuiverGlow, cfgQuiverOthers;
        private float nextQuiver;

        private ConfigEntry<bool> cfgLocFix;
        /// <summary>
        /// Assigned only after the translation patch in Awake has been applied. It stays null when
        /// that fix is turned off or the patch throws, so readers have to tolerate null.
        /// </summary>
        private static ManualLogSource log;
        private static readonly Dictionary<string, Dictionary<string, string>> locCache =
            new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Maps language names to short codes, mostly two letters, with a region suffix where two
        /// variants exist: "Portuguese_Brazil" gives "pt-br" and "Portuguese_European" gives
        /// "pt-pt". The dictionary uses the default ordinal string comparer, so lookups are
        /// case-sensitive and "english" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, string> langCodes =
            new Dictionary<string, string> {
            { "Albanian", "sq" }, { "Arabic", "ar" }, { "Bulgarian", "bg" }, { "Chinese", "zh-cn" },
            { "Czech", "cs" }, { "Danish", "da" }, { "Dutch", "nl" }, { "English", "en" },
            { "Estonian", "et" }, { "Finnish", "fi" }, { "French", "fr" }, { "German", "de" },
            { "Hungarian", "hu" }, { "Icelandic", "is" }, { "Italian", "it" }, { "Japanese", "ja" },
            { "Korean", "ko" }, { "Mexican", "es-mx" }, { "Norwegian", "no" }, { "Polish", "pl" },
            { "Portuguese_Brazil", "pt-br" }, { "Portuguese_European", "pt-pt" }, { "Romanian", "ro" },
            { "Russian", "ru" }, { "Serbian", "sr" }, { "Spanish", "es" }, { "Swedish", "sv" },
            { "Thai", "th" }, { "Turkish", "tr" }, { "Ukrainian", "uk" }, { "Vietnamese", "vi" }
        };
        private static FieldInfo fSettings;
        private static MethodInfo mSplit;

        /// <summary>
        /// Static, like cfgVrNoPotion and unlike the other revive settings, so static members can
        /// read it without going through inst.
        /// </summary>
        private static ConfigEntry<bool> cfgVrPerf;
        private bool vrPerfDone;
        private static FieldInfo vrEngineF;
        private static FieldInfo vrAttemptsF;
        private static FieldInfo vrPlayersF;
        private static FieldInfo vrPhaseF;
        private static FieldInfo vrStartedF;
        private static FieldInfo vrLastHoldF;
        private static FieldInfo vrPsAttemptF;
        private static MethodInfo vrJson;
        private static object vrPluginStatic;
        private static float vrNextPrune;
        private static int vrPruned;
        private static readonly Dictionary<string, string> vrPending = new Dictionary<string, string>();
        private static Thread vrWriter;
        /// <summary>
        /// Two separate lock objects: code holding one does not block code that takes only the
        /// other.
        /// </summary>
        private static readonly object vrLock = new object();
        private static readonly object vrWriteLock = new object();
        private ConfigEntry<bool> cfgVrEnabled;
        private ConfigEntry<float> cfgVrMinor;
        private ConfigEntry<float> cfgVrMedium;
        private ConfigEntry<float> cfgVrMajor;
        private static ConfigEntry<float> cfgVrNoPotion;
        private bool vrPatched;
        private object vrPlugin;
        private FieldInfo vrRulesField;
        private bool vrLogged;

        /// <summary>
        /// Set in Awake before any hook is installed. The patch methods are looked up as static
        /// methods, and this is the static route from them to the instance; it is null until Awake
        /// runs.
        /// </summary>
        private static Plugin inst;

        /// <summary>
        /// Full type names resolved at type load, where the '+' names a nested type (PotfList
        /// inside BossListPatch). Each field is null when the assembly that defines the type is not
        /// loaded.
        /// </summary>
        private static Type tPotfList = AccessTools.TypeByName("VikingRevival.BossListPatch+PotfList");
        private static Type tPotfPlug = AccessTools.TypeByName("VikingRevival.VikingRevivalPlugin");
        private static Type tPotfLoc = AccessTools.TypeByName("VikingRevival.Localization");
        /// <summary>
        /// When tPotfList is null, the lookup runs against object, which has none of these methods,
        /// so the handle comes out null instead of a null type being passed in; the handles below
        /// use the same fallback. They rely on the type fields above being set first, which holds
        /// because static initializers within one file run in textual order, so the type fields
        /// must stay above these lines.
        /// </summary>
        private static MethodInfo mTgtLvl = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "TargetLevel", new Type[] { typeof(string) });
        private static MethodInfo mBossKey = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "TryExtractBossKeyFromComponent", new Type[] { typeof(Component) });
        private static MethodInfo mBossPrefab = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "GetBossPrefab", new Type[] { typeof(string) });
        private static MethodInfo mFindInv = AccessTools.Method(tPotfPlug == null ? typeof(object) : tPotfPlug, "FindUpgradedBossInventory", new Type[] { typeof(string) });
        private static MethodInfo mBossAttrs = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "GetBossAttributes", new Type[] { typeof(string) });
        /// <summary>
        /// Looked up by name only, unlike its neighbours, so its parameter types are not checked.
        /// </summary>
        private static MethodInfo mDmgPerAttr = AccessTools.Method(tPotfPlug == null ? typeof(object) : tPotfPlug, "GetBossDamagePerAttribute");
        private static MethodInfo mFmtVal = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "FormatAttributeValue", new Type[] { typeof(float) });
        private static MethodInfo mAttrName = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "AttributeDisplayName", new Type[] { typeof(float) });
        private static MethodInfo mLoc = AccessTools.Method(tPotfLoc == null ? typeof(object) : tPotfLoc, "Get", new Type[] { typeof(string), typeof(string) });
        private static MethodInfo mPureSummon = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "HasMinionBossSummonMasterEffect", new Type[] { typeof(string) });
        private static MethodInfo mHybridSummon = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "HasHybridBossMinionSummonEffect", new Type[] { typeof(string) });
        private static MethodInfo mElApply = AccessTools.Method(tPotfList == null ? typeof(object) : tPotfList, "ApplyElitePotionTooltip", new Type[] { typeof(string), typeof(List<string>) });
        private static MethodInfo mCreateTip;
        private static FieldInfo fBossMap;
        private static PropertyInfo pPairItem;
        private static PropertyInfo pPairRecipe;

        private ConfigEntry<bool> cfgAscEnch;
        private bool ascEnchDone;
        private ConfigEntry<bool> cfgEnchPreview;
        private ConfigEntry<bool> cfgElBg;
        private bool gridUiDone;
        private static Transform gridCache;
        private static float gridNextLook;
        private float giveUpAfter = 180f;

        /// <summary>
        /// Turns on the shared log deduplication and puts a DedupListener in front of each BepInEx
        /// log listener that is not already one.
        /// </summary>
        private void InstallDedup()
        {
            // LogDedup is set through its type name, so these values apply to every DedupListener
            // at once, including wrappers made by an earlier call.
            LogDedup.On = true;
            // Clamped so that a setting of 0 or less still writes one copy per window: 0 becomes
            // 1, while 3 stays 3.
            LogDedup.Keep = Math.Max(1, cfgDedupKeep.Value);
            // Windows shorter than 5 s are raised to 5: a setting of 2 becomes 5, while 60 stays
            // 60.
            LogDedup.Window = Mathf.Max(5f, cfgDedupWindow.Value);
            // wrap every listener
            var ls = BepInEx.Logging.Logger.Listeners;
            // Counts only the wrappers made in this call, so listeners that were already wrapped
            // are left out of the logged total.
            int n = 0;
            // Enumerates a copy because the loop removes and adds entries, and changing the live
            // collection while iterating over it could throw. Each wrapped listener is re-added at
            // the end, so the listener order changes, but every original ends up inside exactly
            // one wrapper.
            foreach (var l in new List<ILogListener>(ls))
            {
                // Skipping existing wrappers keeps a second call from nesting one DedupListener
                // inside another.
                if (l is DedupListener) continue;
                ls.Remove(l);
                ls.Add(new DedupListener { Inner = l });
                n++;
            }
            // This line already goes out through the wrappers installed just above.
            Logger.LogInfo("Log dedup on: " + n + " outputs, first " + LogDedup.Keep +
                " of each repeated line per " + LogDedup.Window + " s.");
        }

        /// <summary>
        /// Replaces Unity's log handler with a FilterHandler that holds the trimmed prefixes and
        /// keeps the replaced handler as Inner, so the previous handler stays in the chain.
        /// </summary>
        private void InstallLogFilter()
        {
            // Splits on '|', trims the pieces and drops those left empty. For example, "A | B| |" gives
            // "A" and "B".
            string[] pats = cfgPatterns.Value.Split(new char[] { '|' },
                StringSplitOptions.RemoveEmptyEntries);
            pats = pats.Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            // Awake also calls this when only deduplication is on. In that case the pattern list
            // is emptied and the handler is still installed, with zero prefixes.
            if (!cfgLogFilter.Value) pats = new string[0];
            // Inner is read before the assignment below, so the new handler wraps whichever
            // handler was active at that moment, including one set by another mod.
            var f = new FilterHandler { Inner = UnityEngine.Debug.unityLogger.logHandler, Prefixes = pats };
            UnityEngine.Debug.unityLogger.logHandler = f;
            // The count is taken after trimming and after the on/off check. With the two default
            // patterns it reads 2, and it reads 0 when only deduplication is on.
            Logger.LogInfo("Log spam filter installed: " + pats.Length + " patterns.");
        }

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Each patch is installed inside its own try, so
        /// a hook that fails is logged and the hooks after it are still installed.
        /// </summary>
        private void Awake()
        {
            // upgrading keeps settings: BepInEx creates a fresh config under the new id,
            // so the old file is copied across once.
            try
            {
                // BepInEx names ConfigFilePath after the plugin GUID. Once that file exists, which
                // is true after settings have been saved once, the migration below does nothing.
                if (!File.Exists(Config.ConfigFilePath))
                {
                    // The older file names are checked in this order, and only the first one that
                    // exists is copied.
                    string[] olds = { "legacyone.stutterfixes.cfg", "legacytwo.stutterfixes.cfg" };
                    foreach (var old in olds)
                    {
                        string src = Path.Combine(Paths.ConfigPath, old);
                        if (!File.Exists(src)) continue;
                        // File.Copy without overwrite throws if the target already exists; the
                        // outer existence check and the break below limit it to a single copy. Any
                        // failure in this block is logged as a warning, and startup continues with
                        // default values.
                        File.Copy(src, Config.ConfigFilePath);
                        // Reloading before any Bind call lets the Bind calls below pick up the
                        // copied values instead of the defaults.
                        Config.Reload();
                        Logger.LogInfo("Settings carried over from " + old + ".");
                        break;
                    }
                }
            }
            catch (Exception e) { Logger.LogWarning("Could not carry over old settings: " + e.Message); }
            // Set before any hook is installed, so a hook that fires during the rest of Awake can
            // already reach the instance.
            inst = this;
            // Bind returns the value stored in the file, which may be the one just copied, or the
            // default given here when the key is absent.
            cfgMcPov = Config.Bind("MultiCraft", "CountPathOfValheimanChests", true,
                "MultiCraft rewrites every requirement label as 'needed/in your bag', over Path of Valheiman's count that includes nearby chests, so with PoV's 'craft from nearby chests' node things kept in chests show as 0. Make MultiCraft count what Path of Valheiman counts (bag + nearby chests).");
            cfgPpbFold = Config.Bind("Path of Valheiman", "PerformanceBoostsFoldedPortraitFix", true,
                "Path of Valheiman Performance Boosts 2.3.7 skips the equipment window's update when nothing changed, but looks up 'is the window folded' as an instance method while Path of Valheiman has it static, so it always thinks the window is unfolded and keeps showing the character preview in the folded (narrow) panel. Give it the right lookup.");
            cfgMenuFit = Config.Bind("Interface", "FitMainMenu", true,
                "Mods add buttons to the main menu (Mods settings, Benchmark...) until the last ones, Exit included, fall below the screen. Lift the main menu list just enough that every button stays on screen.");
            cfgMdi = Config.Bind("Valheim Performance Optimizations", "InstallGfxPluginMDI", true,
                "VPO 2.4+ wants GfxPluginMDI.dll (native multi-draw plugin, MIT, github.com/saivs/com.saivs.plugin.mdi) in the game's valheim_Data/Plugins/x86_64 folder, which a mod manager cannot put there. If it is missing, StutterFixes copies its bundled copy there; Unity loads it from the next game start. Nothing is overwritten.");
            try
            {
                // This prefix is installed before most settings are bound, whatever value cfgMdi
                // holds here. It is found by name as a private static method, so renaming it or
                // making it an instance method breaks this lookup. Priority.First places it ahead
                // of other prefixes on FejdStartup.Start that have a lower priority.
                new Harmony("stutterfixes.mdi").Patch(AccessTools.Method(typeof(FejdStartup), "Start"),
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FejdStartPre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First });
            }
            catch (Exception e) { Logger.LogError("GfxPluginMDI hook failed: " + e.Message); }
            cfgUewFix = Config.Bind("General", "ReplaceUseEquipmentInWaterPatch", true,
                "Replace UseEquipmentInWater's very slow IsSwimming patch with an equivalent fast one.");
            // Created after the startup-screen patch; the later patches in Awake go through this
            // instance.
            h = new Harmony("stutterfixes");
            cfgChestDiag = Config.Bind("Diagnostics", "PovChestReport", false,
                "While a crafting or build menu is open, at most once per 20 s: one log line with Path of Valheiman's own report of which chests near you count for crafting, plus how many chests it knows of and how many exist nearby. For finding why chests count as 0; turn off when done.");
            cfgOwnCost = Config.Bind("Diagnostics", "OwnCostReport", false,
                "Every 5 minutes one log line: how many frames were slow and how long StutterFixes' own periodic work (drop merging, particle sweep, AutomaticFuel cleanup) took. Costs nothing noticeable; for telling whether StutterFixes causes hitches.");
            cfgSafeRenderGroups = Config.Bind("General", "SafeCaveRenderSwitch", true,
                "Entering a cave the game hides the overworld terrain and shows it again when you leave, piece by piece. If one terrain piece has lost its renderer (another mod draws the terrain itself), the game errors on it and the remaining pieces stay hidden: black screen at the cave, missing ground after leaving. Skip such a piece instead.");
            // Read only once, here, so switching this setting on or off changes whether the patch
            // is installed only from the next start.
            if (cfgSafeRenderGroups.Value)
                try
                {
                    h.Patch(AccessTools.Method(typeof(RenderGroupSubscriber), "OnGroupChanged"),
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("RenderGroupPre", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch (Exception e) { Logger.LogError("Cave render switch fix failed: " + e.Message); }
            cfgLogFilter = Config.Bind("Log spam", "Enabled", true,
                "Drop known log spam before Unity captures a stack trace for it.");
            cfgPatterns = Config.Bind("Log spam", "MessagesStartingWith",
                "Boss Spirits: No recognized selected Forsaken Power|The character used for Ellipsis is not available in font asset",
                "Warnings/logs starting with any of these texts (separated by |) are dropped.");
            BindPerf();
            // The dedup entries are bound before the install calls below because InstallDedup
            // reads cfgDedupKeep and cfgDedupWindow, and those are still null until bound.
            cfgDedup = Config.Bind("Log spam", "DedupRepeatedLines", true,
                "Repeated log lines (errors included; numbers are ignored when comparing) are written only a few times per time window; the rest are counted and summarised once per window as [LogDedup]. Applies to everything going to Player.log / LogOutput.log / console.");
            cfgDedupKeep = Config.Bind("Log spam", "DedupKeepPerWindow", 3,
                "How many copies of the same line are still written per window.");
            cfgDedupWindow = Config.Bind("Log spam", "DedupWindowSeconds", 60f,
                "Window length in seconds.");
            // Either setting installs the Unity handler; InstallLogFilter drops the patterns
            // itself when the filter setting is off.
            if (cfgLogFilter.Value || cfgDedup.Value) InstallLogFilter();
            // If wrapping the listeners fails, the error is logged and the Unity handler installed
            // just above stays in place.
            if (cfgDedup.Value)
                try { InstallDedup(); }
                catch (Exception e) { Logger.LogError("Log dedup failed: " + e.Message); }
            cfgLocFix = Config.Bind("Localization", "FixTranslateSingleId", true,
                "Fix vanilla Localization.TranslateSingleId (used by Rich Discord Presence): no crash when the language is given as a code like 'en' or is unknown, parsed once and cached instead of re-reading the whole translation file on every biome change.");
            // If this setting is off, no patch is made and log stays null.
            if (cfgLocFix.Value)
            try
            {
                h.Patch(AccessTools.Method(typeof(Localization), "TranslateSingleId"),
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod("TranslatePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                log = Logger;
                Logger.LogInfo("Localization.TranslateSingleId fixed (Rich Discord Presence).");
            }
            catch (Exception e) { Logger.LogError("TranslateSingleId fix failed, nothing changed: " + e.Message); }

            // The bindings from here on only register settings. Nothing in Awake reads their
            // values; they take effect only in code that reads them later.
            cfgQuiverGlow = Config.Bind("Quiver", "HideArrowGlow", true,
                "Turn off particles, lights and trails of the arrows shown in the Path of Valheiman quiver on your back (e.g. the poison arrow glow). Arrow models stay; arrows in flight and their hit effects are not touched.");
            cfgHideTrash = Config.Bind("Path of Valheiman", "HideTrashButton", true,
                "Hide Path of Valheiman's 'Delete items' (trash) button next to the inventory. Turn off to get it back (restart not needed).");
            cfgTpReport = Config.Bind("Diagnostics", "TeleportStallReport", false,
                "When a teleport (portal, dungeon entrance/exit) is still loading after 10 s, write to the log which objects of the destination area were never created - the game waits for all of them.");

            cfgTmapFix = Config.Bind("Path of Valheiman", "BuriedChestTerraformFix", true,
                "Path of Valheiman's buried treasure-map chest checks the ground height map to see if its lid is dug free. Terraform digs voxels without lowering that map, so the chest stays 'buried'. With this on, the chest also counts as dug out when the real ground surface (terrain collision) above the lid is gone.");

            cfgSpectreFx = Config.Bind("Path of Valheiman", "SpectreFxThrottle", true,
                "Path of Valheiman's Marksman effects (spectral archer appearing/leaving, descend) can be sent hundreds of times per second - by you or by another player with the Spectral Archer - and each one spawns the networked 'vfx_ghost_spawn' object. That is a heavy FPS drop. With this on: those effects show at most a few times per second and use no networked object. Damage and the archer itself are not touched.");
            cfgGhostTrace = Config.Bind("Diagnostics", "GhostSpawnTrace", false,
                "Write to the log who creates 'vfx_ghost_spawn' objects (first 5 call stacks, then a count every 10 s while it keeps happening). Changes nothing in the game.");

            cfgQuiverOthers = Config.Bind("Quiver", "AlsoOtherPlayers", false,
                "Also hide the glow of arrows in other players' quivers.");

            // Static, so the value is reachable from static members, as described at its
            // declaration.
            cfgVrPerf = Config.Bind("Viking Revival", "LagFix", true,
                "Viking Revival keeps every finished revive attempt forever. The host turns all of them into text 20 times a second, sends that to every player 4 times a second (each of them parses it), and writes it to disk with a forced flush in the middle of the frame whenever anything changes: hitches that get worse with every revive and with every player. Finished attempts older than a minute are dropped, and the file is written in the background.");

            // The revive times below are in seconds, and their defaults fall as the mead gets
            // stronger: 16 with no mead, then 8, 5 and 3.
            cfgVrEnabled = Config.Bind("Viking Revival", "Enabled", true,
                "Override how long holding Revive takes. Set the same values for everyone in the group (host included).");
            cfgVrNoPotion = Config.Bind("Viking Revival", "NoPotionSeconds", 16f,
                "Revive time WITHOUT a mead (manual revive). Viking Revival default: 16 (always 2 x minor mead time).");
            cfgVrMinor = Config.Bind("Viking Revival", "MinorMeadSeconds", 8f,
                "Revive time with a minor healing mead. Viking Revival default: 8.");
            cfgVrMedium = Config.Bind("Viking Revival", "MediumMeadSeconds", 5f,
                "Revive time with a medium healing mead. Viking Revival default: 5.");
            cfgVrMajor = Config.Bind("Viking Revival", "MajorMeadSeconds", 3f,
                "Revive time with a major healing mead. Viking Revival default: 3.");
        }
    }
}
