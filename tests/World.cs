// Test helpers: starts the plug-in the way the loader does (through the example host) in a fresh game
// folder with chosen settings, and records what reaches the logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using UnityEngine;

namespace Tests
{
    public static class World
    {
        public static string Dir;
        /// <summary>Every loader log line (as the loader's listeners get them) and every Unity log line.</summary>
        public static readonly List<string> Lines = new List<string>(), UnityLines = new List<string>();

        class Recorder : ILogListener, ILogHandler
        {
            public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Data?.ToString());
            public void LogFormat(LogType t, UnityEngine.Object ctx, string format, params object[] args) =>
                UnityLines.Add(t + ": " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
            public void LogException(Exception e, UnityEngine.Object ctx) => UnityLines.Add("Exception: " + e.Message);
            public void Dispose() { }
        }

        /// <summary>
        /// Loads the plug-ins into a new game folder. Settings are "Section/Key=value"; files are
        /// (name, text) pairs put into BepInEx/config first.
        /// </summary>
        public static StutterFixes.Plugin Start(bool withMods, params string[] settings)
        {
            Dir = Path.Combine(Path.GetTempPath(), "sf-test-" + Guid.NewGuid().ToString("N"));
            var rec = new Recorder();
            BepInEx.Logging.Logger.Listeners.Add(rec);
            UnityEngine.Debug.unityLogger.logHandler = rec;
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
                File.WriteAllText(Cfg("stutterfixes.cfg"), CfgText(settings));
            }
            Host.Boot(Dir, withMods);
            return Plugin;
        }
        public static StutterFixes.Plugin Start(params string[] settings) => Start(true, settings);

        /// <summary>Starts the plug-in, then opens the main menu and enters a world.</summary>
        public static Player Play(params string[] settings)
        {
            Start(settings);
            Host.OpenMainMenu();
            return Host.EnterWorld();
        }

        public static string Cfg(string name) => Path.Combine(Dir, "BepInEx", "config", name);

        public static string CfgText(params string[] settings) =>
            string.Join("\n", settings.Select(s => s.Split(new[] { '/' }, 2)).GroupBy(p => p[0])
                .Select(g => "[" + g.Key + "]\n" + string.Join("\n", g.Select(p => p[1].Replace("=", " = ")))));

        public static StutterFixes.Plugin Plugin => (StutterFixes.Plugin)Chainloader.PluginInfos["stutterfixes"].Instance;

        public static ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Plugin.Config[new ConfigDefinition(section, key)];

        public static int Count(string part) => Lines.Count(l => l != null && l.Contains(part));
    }
}
