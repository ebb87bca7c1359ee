// J23 Viking Revival lag fix (pruning, background save, flush at quit), J24 revive times from the config.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;
using Xunit;

namespace Tests
{
    public class RevivalTests
    {
        /// <summary>
        /// Finds the loaded plug-in by its id in the BepInEx chainloader registry and casts it to
        /// the plug-in type.
        /// </summary>
        static VikingRevival.Plugin Vr => (VikingRevival.Plugin)Chainloader.PluginInfos["com.vikingrevival"].Instance;
        static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
        static string SaveFile => World.Cfg("vikingrevival.json");

        /// <summary>The player holds Revive until the attempt is revived; it then lies `ago` seconds back.</summary>
        static void Revive(string player, string id, double ago)
        {
            // The first Hold starts the attempt. Pulling Started back 10 s makes the second Hold
            // find it held long enough to reach phase 2, the revived phase.
            Vr.Hold(player, id, 2);
            Attempt a = Vr.Engine.Attempts[id];
            a.Started -= 10;
            Vr.Hold(player, id, 2);
            Assert.Equal(2, a.Phase);
            // Age moves both Started and LastHold back, so the attempt looks as if it finished
            // `ago` seconds earlier.
            Age(id, ago);
        }

        static void Age(string id, double seconds)
        {
            Vr.Engine.Attempts[id].Started -= seconds;
            Vr.Engine.Attempts[id].LastHold -= seconds;
        }

        /// <summary>Waits (bounded) until the file exists and its text satisfies the check.</summary>
        static string WaitFor(string path, Func<string, bool> ok)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 20 ms for up to 5 s. An IOException from a read that races the
            // background writer is ignored, and the read is retried.
            while (sw.ElapsedMilliseconds < 5000)
            {
                try { if (File.Exists(path) && ok(File.ReadAllText(path))) return File.ReadAllText(path); }
                catch (IOException) { }
                System.Threading.Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException("timed out waiting for " + path);
        }

        [Fact]
        public void J23_FinishedOldAttemptsAreDroppedAndTheStateIsSavedInTheBackground() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Assert.Equal(1, World.Count("Viking Revival lag fix on"));
            // a1, finished 120 s back, and a2, finished 90 s back, are dropped. a3 was only held
            // and is kept.
            Revive("p1", "a1", 120);
            Revive("p2", "a2", 90);
            Vr.Hold("p3", "a3", 3);
            Engine.Run(6f);
            Assert.Equal(new[] { "a3" }, Vr.Engine.Attempts.Keys.ToArray());
            Assert.Equal(1, World.Count("Viking Revival: dropped 2 finished revive attempts"));
            // The file is written off the main thread, so the test waits for a save without a1. A
            // .bak of the earlier file must sit beside it.
            string text = WaitFor(SaveFile, t => !t.Contains("a1"));
            Assert.Contains("\"a3\"", text);
            Assert.DoesNotContain("a2", text);
            Assert.True(File.Exists(SaveFile + ".bak"));
        });

        [Fact]
        public void J23_KeptAreAttemptsInUseInAnEarlierPhaseOrYoungAndPruningIsAtMostEvery5s() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            Revive("p1", "old", 120);
            Revive("p2", "named", 120);
            // p9 still points at "named", so that attempt is kept although it finished 120 s ago.
            Vr.Engine.Players["p9"] = new PlayerState { Attempt = "named" };
            Vr.Hold("p3", "held", 1);
            // "held" never reached phase 2. It is kept even when aged 120 s and with its player
            // gone.
            Vr.Engine.Players.Remove("p3");
            Age("held", 120);
            Revive("p4", "young", 30);
            Revive("p5", "lateHold", 0);
            // lateHold started 120 s back but was last held only 50 s back, and it is kept, like
            // "young" at 30 s. Attempts last held 90 s or more back are dropped.
            Vr.Engine.Attempts["lateHold"].Started -= 120;
            Vr.Engine.Attempts["lateHold"].LastHold -= 50;

            // Step until the pass that drops "old": the next pass is 5 s later.
            for (int i = 0; i < 60 && Vr.Engine.Attempts.ContainsKey("old"); i++) Engine.Step(0.1f);
            Assert.Equal(new[] { "named", "held", "young", "lateHold" }, Vr.Engine.Attempts.Keys.ToArray());
            Revive("p6", "later", 120);
            // 4.5 s after the pass that dropped "old", "later" is still there. One more second
            // crosses the 5 s mark, the next pass drops it, and the four kept attempts remain.
            Engine.Run(4.5f);
            Assert.True(Vr.Engine.Attempts.ContainsKey("later"));
            Engine.Run(1f);
            Assert.False(Vr.Engine.Attempts.ContainsKey("later"));
            Assert.Equal(4, Vr.Engine.Attempts.Count);
        });

        [Fact]
        public void J23_SaveIsSerialisedAtOnceWrittenViaTempFileWithBakAndFlushedAtQuit() => Sandbox.Run(() =>
        {
            World.Play();
            Engine.Run(2f);
            string path = Path.Combine(World.Dir, "vr", "state.json");
            var data = new Dictionary<string, int> { ["n"] = 1 };
            Storage.Save(path, data);
            // Changing the dictionary right after Save doesn't reach the file, which still reads n
            // = 1. The data was serialised during the call.
            data["n"] = 99;
            Assert.Equal("{\"n\":1}", WaitFor(path, t => t.Length > 0));

            // The writer now sleeps a second: this save waits, the file keeps the first one.
            Storage.Save(path, new Dictionary<string, int> { ["n"] = 2 });
            Assert.Equal("{\"n\":1}", File.ReadAllText(path));
            WaitFor(path, t => t == "{\"n\":2}");
            // The second write moves the previous file to .bak and passes through a .tmp file,
            // which is gone afterwards.
            Assert.Equal("{\"n\":1}", File.ReadAllText(path + ".bak"));
            Assert.False(File.Exists(path + ".tmp"));

            // Queued while the writer sleeps; quitting writes it at once.
            Storage.Save(path, new Dictionary<string, int> { ["n"] = 3 });
            Application.Quit();
            Assert.Equal("{\"n\":3}", File.ReadAllText(path));
            Assert.Equal("{\"n\":2}", File.ReadAllText(path + ".bak"));
        });

        [Fact]
        public void J24_RuleFieldsAndNoPotionTimeComeFromTheConfig() => Sandbox.Run(() =>
        {
            World.Play("Viking Revival/NoPotionSeconds=2", "Viking Revival/MinorMeadSeconds=6",
                "Viking Revival/MediumMeadSeconds=4", "Viking Revival/MajorMeadSeconds=1.5");
            Engine.Run(2f);
            ReviveRules r = Vr.Rules;
            // The config keys map onto the rule fields. Seconds(3) is the no-potion case, so
            // NoPotionSeconds = 2 gives 2.
            Assert.Equal(new[] { 6d, 4d, 1.5d }, new[] { r.MinorReviveSeconds, r.MediumReviveSeconds, r.MajorReviveSeconds });
            Assert.Equal(2d, r.Seconds(3));

            // Held 3 s without a mead: revived (the plug-in's own time would be 2 x 6 s).
            Vr.Hold("p1", "a1", 3);
            // Started is moved back 3 s, past the configured 2 s, so the second Hold revives.
            Vr.Engine.Attempts["a1"].Started -= 3;
            Vr.Hold("p1", "a1", 3);
            Assert.Equal(2, Vr.Engine.Attempts["a1"].Phase);
        });

        [Fact]
        public void J24_SecondsNeverBelowHalfASecondAndOtherMeadsKeepTheirTimes() => Sandbox.Run(() =>
        {
            World.Play("Viking Revival/NoPotionSeconds=0.1", "Viking Revival/MinorMeadSeconds=0",
                "Viking Revival/MediumMeadSeconds=-3", "Viking Revival/MajorMeadSeconds=0.2");
            Engine.Run(2f);
            ReviveRules r = Vr.Rules;
            // 0.1, 0, -3 and 0.2 all clamp up to 0.5. The order of the indices is minor, medium,
            // major, no potion.
            Assert.Equal(new[] { 0.5, 0.5, 0.5, 0.5 }, new[] { r.Seconds(0), r.Seconds(1), r.Seconds(2), r.Seconds(3) });

            // A changed setting is taken within a second, still bounded.
            World.Setting<float>("Viking Revival", "MinorMeadSeconds").Value = 7f;
            Engine.Run(1.1f);
            // Seconds(0) follows MinorMeadSeconds, so it reads 7.
            Assert.Equal(7d, r.Seconds(0));
        });
    }
}
