// J01 settings carried over from an older config file, J04 log spam filter, J05 log dedup.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void J01_OlderConfigIsCarriedOverAndTheFirstFoundWins() => Sandbox.Run(() =>
        {
            World.Dir = null;
            // Each test gets its own GUID-named temp tree ending in BepInEx/config. Boot receives
            // the directory two levels up.
            string dir = Path.Combine(Path.GetTempPath(), "sf-test-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "legacyone.stutterfixes.cfg"), "[Log spam]\nDedupKeepPerWindow = 7\n");
            File.WriteAllText(Path.Combine(dir, "legacytwo.stutterfixes.cfg"), "[Log spam]\nDedupKeepPerWindow = 9\n[Smoke]\nMaxSmokePuffs = 12\n");
            Host.Boot(Path.GetFullPath(Path.Combine(dir, "..", "..")));
            // Both legacy files exist, and legacyone wins as a whole. Its value of 7 is taken, and
            // legacytwo's MaxSmokePuffs of 12 is ignored, so that setting stays 40. The chosen
            // value is written into stutterfixes.cfg.
            Assert.Equal(7, World.Setting<int>("Log spam", "DedupKeepPerWindow").Value);
            Assert.Equal(40, World.Setting<int>("Smoke", "MaxSmokePuffs").Value);
            Assert.Contains("DedupKeepPerWindow = 7", File.ReadAllText(Path.Combine(dir, "stutterfixes.cfg")));
        });

        [Fact]
        public void J01_SecondLegacyFileIsUsedAloneAndAnExistingConfigIsKept() => Sandbox.Run(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "sf-test-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "legacytwo.stutterfixes.cfg"), "[Smoke]\nMaxSmokePuffs = 12\n");
            Host.Boot(Path.GetFullPath(Path.Combine(dir, "..", "..")));
            // With only legacytwo present, its value of 12 is carried over.
            Assert.Equal(12, World.Setting<int>("Smoke", "MaxSmokePuffs").Value);

            // A second start finds stutterfixes.cfg beside a legacy file and leaves it as it is.
            File.WriteAllText(Path.Combine(dir, "legacyone.stutterfixes.cfg"), "[Smoke]\nMaxSmokePuffs = 5\n");
            Host.Boot(Path.GetFullPath(Path.Combine(dir, "..", "..")), false);
            // The second boot keeps 12 and ignores legacyone's 5.
            Assert.Equal(12, World.Setting<int>("Smoke", "MaxSmokePuffs").Value);
        });

        [Fact]
        public void J04_KnownSpamIsDroppedButErrorsAndExceptionsNeverAre() => Sandbox.Run(() =>
        {
            // A blank entry between two bars is dropped like an empty one.
            World.Start("Log spam/MessagesStartingWith=Boss Spirits: No recognized selected Forsaken Power | | The character used for Ellipsis");
            // The setting has three pieces between bars. The blank middle piece isn't counted, so
            // the filter reports 2 patterns.
            Assert.Contains("Log spam filter installed: 2 patterns.", World.Lines);
            UnityEngine.Debug.Log("Boss Spirits: No recognized selected Forsaken Power for Bonemass");
            UnityEngine.Debug.LogWarning("The character used for Ellipsis is not available in font asset X");
            UnityEngine.Debug.Log("Something worth reading");
            UnityEngine.Debug.LogError("Boss Spirits: No recognized selected Forsaken Power (error)");
            UnityEngine.Debug.unityLogger.LogFormat(LogType.Assert, null, "Boss Spirits: No recognized selected Forsaken Power {0}", "assert");
            UnityEngine.Debug.LogException(new InvalidOperationException("Boss Spirits: No recognized selected Forsaken Power"));
            // Only the Log and Warning lines that match a prefix vanish. The matching Error,
            // Assert and Exception lines pass, as does the unmatched Log.
            Assert.Equal(new[] { "Log: Something worth reading", "Error: Boss Spirits: No recognized selected Forsaken Power (error)",
                "Assert: Boss Spirits: No recognized selected Forsaken Power assert", "Exception: Boss Spirits: No recognized selected Forsaken Power" },
                World.UnityLines);
        });

        [Fact]
        public void J04_FilterOffDropsNothingByPrefix() => Sandbox.Run(() =>
        {
            World.Start("Log spam/Enabled=false");
            UnityEngine.Debug.Log("Boss Spirits: No recognized selected Forsaken Power");
            // With the filter off, the matching line passes, so exactly one Unity line arrives.
            Assert.Single(World.UnityLines);
        });

        [Fact]
        public void J05_RepeatedLinesPassKeepTimesDigitsIgnoredFatalAlwaysAndAreSummarised() => Sandbox.Run(() =>
        {
            World.Play("Log spam/DedupKeepPerWindow=2", "Log spam/DedupWindowSeconds=1");
            // The test expects the startup line to report a 5 s window with the window setting at
            // 1. It later waits 5.2 s for the summary.
            Assert.Contains(World.Lines, l => l.StartsWith("Log dedup on: 2 outputs, first 2 of each repeated line per 5 s."));
            var other = BepInEx.Logging.Logger.CreateLogSource("Other");
            // Digits are ignored when lines are compared, so "Took 100 ms" to "Took 104 ms" count
            // as one line and only the first 2 pass. All 4 fatal "Crash 1" lines pass. "Took 1 s"
            // differs in its words and passes.
            for (int i = 0; i < 5; i++) other.LogWarning("Took " + (100 + i) + " ms");
            for (int i = 0; i < 4; i++) other.LogFatal("Crash 1");
            other.LogInfo("Took 1 s");
            Assert.Equal(2, World.Count("Took 10"));
            Assert.Equal(4, World.Count("Crash 1"));
            Assert.Equal(1, World.Count("Took 1 s"));
            // Unity lines too; the same text at two levels is counted apart.
            for (int i = 0; i < 3; i++) UnityEngine.Debug.LogWarning("Missing sound sfx_drum");
            for (int i = 0; i < 3; i++) UnityEngine.Debug.LogError("Missing sound sfx_drum");
            Assert.Equal(new[] { "Warning", "Warning", "Error", "Error" },
                World.UnityLines.Where(l => l.EndsWith("sfx_drum")).Select(l => l.Split(':')[0]));

            // Waiting past the 5 s window and then stepping once emits one summary. It records the
            // 3 dropped lines under the last text seen, "Took 104 ms".
            Thread.Sleep(5200);
            Engine.Step();
            string summary = World.Lines.Single(l => l.StartsWith("[LogDedup]"));
            Assert.Contains("x3  Other|Warning|Took 104 ms", summary);
            // After the summary, the window starts anew: 2 of the 3 new "Took 7 ms" lines pass.
            for (int i = 0; i < 3; i++) other.LogWarning("Took 7 ms");
            Assert.Equal(2, World.Count("Took 7 ms"));
        });
    }
}
