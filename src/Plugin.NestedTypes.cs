/*
 * Supplies Plugin's nested log-limiting types, a few small helper types, and the static
 * constructor that fills shared reflection handles and collections. Unity log calls pass through
 * FilterHandler and BepInEx log events through DedupListener; both ask LogDedup.Allow whether a
 * line may be written. Allow counts each digit-normalised message during the current window, and
 * LogDedup.Tick, called with a log source, ends the window, resets the counts and writes a summary
 * of what was held back. The static constructor runs before any static member of Plugin is used,
 * so the handles and caches it sets are ready for every patch.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace StutterFixes
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ------------------------------------------------------------------
        // Unity log filter: drops lines starting with a known noisy prefix
        // (errors, asserts and exceptions always pass) and runs the rest
        // through the repeat limiter.
        // ------------------------------------------------------------------
        class FilterHandler : ILogHandler
        {
            public ILogHandler Inner;
            public string[] Prefixes;
            public long Dropped;

            /// <summary>
            /// Only non-error levels can be dropped by prefix, but every level, errors included,
            /// still goes through the repeat limiter below.
            /// </summary>
            public void LogFormat(LogType t, UnityEngine.Object ctx, string format, params object[] args)
            {
                // For a plain "{0}" call with one string argument the argument is tested;
                // otherwise the format string itself is tested. A non-string single argument gives
                // null text, which skips both the prefix test and the limiter.
                string text = format == "{0}" && args != null && args.Length == 1 ? args[0] as string : format;
                if (t != LogType.Error && t != LogType.Exception && t != LogType.Assert && text != null)
                {
                    for (int i = 0; i < Prefixes.Length; i++)
                    {
                        if (text.StartsWith(Prefixes[i], StringComparison.Ordinal))
                        {
                            // Counts only prefix drops; lines held back by LogDedup are not added
                            // here.
                            Dropped++;
                            return;
                        }
                    }
                }
                // The log type name is part of the key, so identical text at different levels is
                // counted separately. The "U" and "X" prefixes keep these keys apart from
                // exception keys.
                if (text != null && !LogDedup.Allow("U" + t + text, null))
                    return;
                // The original format and arguments are forwarded unchanged.
                Inner.LogFormat(t, ctx, format, args);
            }

            public void LogException(Exception e, UnityEngine.Object ctx)
            {
                // Keyed on exception type name and message only, so the same exception thrown from
                // different places shares one count. A null exception is always forwarded.
                if (e != null && !LogDedup.Allow("X" + e.GetType().Name + e.Message, null))
                    return;
                Inner.LogException(e, ctx);
            }
        }

        // ------------------------------------------------------------------
        // Repeat limiter: a message (digits collapsed) passes Keep times per
        // window; the rest are counted and summarised when the window ends.
        // ------------------------------------------------------------------
        internal static class LogDedup
        {
            /// <summary>
            /// While false, Allow lets everything through and Tick does nothing.
            /// </summary>
            public static bool On;
            /// <summary>
            /// Set only while Tick writes its summary, so that summary line is never counted or
            /// hidden.
            /// </summary>
            public static bool Flushing;
            public static int Keep = 3;
            public static float Window = 60f;

            /// <summary>
            /// The last event object and its verdict, so one event handed over again (for example
            /// to several listeners) gets the same answer without raising its count.
            /// </summary>
            static object lastArgs;
            static bool lastAllow;
            /// <summary>
            /// Starts at zero, so the first Tick call ends the window at once and schedules the
            /// next one.
            /// </summary>
            static double windowEnd;
            static readonly object gate = new object();
            static Dictionary<string, int> seen = new Dictionary<string, int>();
            /// <summary>
            /// Per key: how many lines were hidden this window and the latest hidden text, cut to
            /// 200 characters.
            /// </summary>
            static readonly Dictionary<string, KeyValuePair<int, string>> hidden = new Dictionary<string, KeyValuePair<int, string>>();
            static readonly Stopwatch clock = Stopwatch.StartNew();

            /// <summary>
            /// Cuts to 300 characters, then turns each run of digits into one '#': "Took 125 ms for
            /// 3 items" becomes "Took # ms for # items". Messages that match in their first 300
            /// characters share a key.
            /// </summary>
            static string Norm(string m)
            {
                if (m.Length > 300)
                    m = m.Substring(0, 300);
                var sb = new StringBuilder(m.Length);
                bool inDigits = false;
                foreach (char c in m)
                {
                    if (c >= '0' && c <= '9')
                    {
                        if (!inDigits)
                            sb.Append('#');
                        inDigits = true;
                    }
                    else
                    {
                        inDigits = false;
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }

            public static bool Allow(string raw, object args)
            {
                if (!On || Flushing || raw == null)
                    return true;
                lock (gate)
                {
                    // Only a non-null args object is cached; calls with null args are always
                    // counted.
                    if (args != null && ReferenceEquals(args, lastArgs))
                        return lastAllow;
                    string key = Norm(raw);
                    int count;
                    seen.TryGetValue(key, out count);
                    // The count keeps rising past Keep. With Keep = 3, the first three matching
                    // lines pass and the fourth onward are hidden until the window resets.
                    seen[key] = count = count + 1;
                    bool allow = count <= Keep;
                    if (!allow)
                    {
                        KeyValuePair<int, string> prev;
                        hidden.TryGetValue(key, out prev);
                        hidden[key] = new KeyValuePair<int, string>(prev.Key + 1, raw.Length > 200 ? raw.Substring(0, 200) : raw);
                    }
                    if (args != null)
                    {
                        lastArgs = args;
                        lastAllow = allow;
                    }
                    return allow;
                }
            }

            /// <summary>
            /// Meant to be called often; it returns early until the window has elapsed.
            /// </summary>
            public static void Tick(BepInEx.Logging.ManualLogSource lg)
            {
                if (!On)
                    return;
                double now = clock.Elapsed.TotalSeconds;
                if (now < windowEnd)
                    return;
                // The next deadline is set before the lock, and a new window begins even when
                // nothing was hidden.
                windowEnd = now + Window;
                List<KeyValuePair<int, string>> list;
                lock (gate)
                {
                    // Hidden entries are copied and cleared under the lock, so the summary is
                    // built and written outside it.
                    list = new List<KeyValuePair<int, string>>(hidden.Values);
                    hidden.Clear();
                    seen = new Dictionary<string, int>();
                    // Cleared so a cached verdict from the old window is not reused in the new
                    // one.
                    lastArgs = null;
                }
                if (list.Count == 0)
                    return;
                // Most-repeated lines first; only the top 15 are listed and the rest are reported
                // as a count.
                list.Sort((a, b) => b.Key.CompareTo(a.Key));
                var sb = new StringBuilder("[LogDedup] repeated lines not written in the last " + Window.ToString("0") + " s:");
                for (int i = 0; i < list.Count && i < 15; i++)
                    sb.Append("\n   x").Append(list[i].Key).Append("  ").Append(list[i].Value);
                if (list.Count > 15)
                    sb.Append("\n   ... and ").Append(list.Count - 15).Append(" more kinds");
                // Flushing makes Allow pass every line while LogInfo runs, even if the summary
                // returns through DedupListener; finally clears it even if logging throws.
                Flushing = true;
                try
                {
                    lg.LogInfo(sb.ToString());
                }
                finally
                {
                    Flushing = false;
                }
            }
        }

        // BepInEx listener wrapper: fatal lines always pass, the rest go
        // through the repeat limiter.
        class DedupListener : BepInEx.Logging.ILogListener, IDisposable
        {
            public BepInEx.Logging.ILogListener Inner;

            public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e)
            {
                // Fatal lines bypass the limiter. Other lines are keyed by source name, level and
                // the message, joined by "|".
                if (e != null && e.Data != null && (e.Level & BepInEx.Logging.LogLevel.Fatal) == 0)
                {
                    // The event object is passed as args, so the same event seen twice is counted
                    // once.
                    if (!LogDedup.Allow((e.Source != null ? e.Source.SourceName : "") + "|" + e.Level + "|" + e.Data, e))
                        return;
                }
                Inner.LogEvent(sender, e);
            }

            public void Dispose()
            {
                // Disposes the wrapped listener as well.
                Inner.Dispose();
            }
        }

        class SideRow
        {
            public float top, bot;
            public List<RectTransform> items = new List<RectTransform>();
            public List<Rect> rects = new List<Rect>();
        }

        class GravePin : MonoBehaviour
        {
            public Minimap.PinData pin;
            /// <summary>
            /// When its object is destroyed, removes its pin from the minimap and from gravePins;
            /// does nothing if no pin was set or the minimap is gone.
            /// </summary>
            void OnDestroy()
            {
                if (pin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(pin);
                    gravePins.Remove(pin);
                }
            }
        }

        class PrefabSet
        {
            public float until;
            public HashSet<ZDO> set = new HashSet<ZDO>();
        }

        static Plugin()
        {
            // Private members of game types are looked up by name once here and stored for reuse
            // by the patches.
            fDrops  = AccessTools.Field(typeof(ItemDrop), "s_instances");
            fDropNv = AccessTools.Field(typeof(ItemDrop), "m_nview");
            mDropSave = AccessTools.Method(typeof(ItemDrop), "Save");
            mSince    = AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned");
            crates = new HashSet<Container>();
            shieldSeen = new HashSet<int>();
            fShieldNview = AccessTools.Field(typeof(ShieldGenerator), "m_nview");
            ownSw = new Stopwatch();
            onPieceCache = new Dictionary<int, KeyValuePair<Vector3, bool>>();
            onPieceMask = -1;
            fContainerHeight = AccessTools.Field(typeof(Container), "m_height");
            fInventoryHeight = AccessTools.Field(typeof(Inventory), "m_height");
            fInventoryWidth = AccessTools.Field(typeof(Inventory), "m_width");
            afCache = new Dictionary<long, KeyValuePair<float, List<Container>>>();
            wc = new Vector3[4];
            gtmp = new List<Graphic>();
            sideSatellites = new HashSet<Transform>();
            fRgRenderer = AccessTools.Field(typeof(RenderGroupSubscriber), "m_renderer");
            mInvChanged = AccessTools.Method(typeof(Inventory), "Changed");
            mAddPin     = AccessTools.Method(typeof(Minimap), "AddPin");
            gravePins = new HashSet<Minimap.PinData>();
            zdoIdx = new Dictionary<int, PrefabSet>();
            zdoFilling = new Dictionary<List<ZDO>, int>();
            lastCombat = -999f;
            lastHp = -1f;
            fGlobalKeys = AccessTools.Field(typeof(ZoneSystem), "m_globalKeys");
            fObjById  = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            cueLast = new float[64];
            fTeleporting = AccessTools.Field(typeof(Player), "m_teleporting");
            fTpTarget    = AccessTools.Field(typeof(Player), "m_teleportTargetPos");
            // Outer keys ignore case.
            locCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Maps two-letter codes, in any case, to language names; "pt" maps to the Brazilian
            // Portuguese name.
            langCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "en", "English" },
                { "ru", "Russian" },
                { "de", "German" },
                { "fr", "French" },
                { "es", "Spanish" },
                { "pl", "Polish" },
                { "sv", "Swedish" },
                { "uk", "Ukrainian" },
                { "it", "Italian" },
                { "nl", "Dutch" },
                { "ja", "Japanese" },
                { "ko", "Korean" },
                { "tr", "Turkish" },
                { "cs", "Czech" },
                { "fi", "Finnish" },
                { "no", "Norwegian" },
                { "da", "Danish" },
                { "hu", "Hungarian" },
                { "pt", "Portuguese_Brazilian" },
                { "zh", "Chinese" },
            };
            // vrLock is created together with vrPending.
            vrPending = new Dictionary<string, string>();
            vrLock = new object();
        }
    }
}
