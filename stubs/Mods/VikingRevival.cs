// Stand-in for the Viking Revival plug-in (namespace VikingRevival): the host's revive engine (attempts and
// each player's state), the revive rules that give the hold time, and its save file. The host ticks 20
// times a second: the whole state is turned into text and saved, with a flush, whenever it changed.
// Finished attempts are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using VikingRevival.Core;

namespace VikingRevival
{
    [BepInPlugin("com.vikingrevival", "Viking Revival", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public RevivalEngine Engine = new RevivalEngine();
        public ReviveRules Rules = new ReviveRules();
        string file, lastState;
        float nextTick;

        void Awake()
        {
            file = Path.Combine(Paths.ConfigPath, "vikingrevival.json");
            if (File.Exists(file)) Engine = JsonConvert.DeserializeObject<RevivalEngine>(File.ReadAllText(file));
        }

        void Update()
        {
            if (Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 0.05f;
            ServerTick();
        }

        /// <summary>
        /// A player holds Revive on a downed one (mead 0 minor, 1 medium, 2 major, 3 none). The attempt
        /// is revived once it has been held for the rules' time; the player then refers to none.
        /// </summary>
        public void Hold(string player, string attempt, int mead)
        {
            double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
            if (!Engine.Attempts.TryGetValue(attempt, out Attempt a))
                Engine.Attempts[attempt] = a = new Attempt { Phase = 1, Started = now };
            if (a.Phase >= 2) return;
            a.LastHold = now;
            var state = Engine.Players[player] = new PlayerState { Attempt = attempt };
            if (now - a.Started >= Rules.Seconds(mead))
            {
                a.Phase = 2;
                state.Attempt = null;
            }
        }

        public void ServerTick()
        {
            string state = JsonConvert.SerializeObject(Engine);
            if (state == lastState) return;
            lastState = state;
            Storage.Save(file, Engine);
        }
    }

    public static class Storage
    {
        public static void Save(string path, object data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            using (var s = new FileStream(path, FileMode.Create))
            {
                s.Write(bytes, 0, bytes.Length);
                s.Flush(true);
            }
        }
    }
}

namespace VikingRevival.Core
{
    public class RevivalEngine
    {
        public Dictionary<string, Attempt> Attempts = new Dictionary<string, Attempt>();
        public Dictionary<string, PlayerState> Players = new Dictionary<string, PlayerState>();
    }

    /// <summary>Phase 1 while held, 2 once revived; times are Unix seconds.</summary>
    public class Attempt
    {
        public int Phase;
        public double Started;
        public double LastHold;
    }

    public class PlayerState
    {
        public string Attempt;
    }

    public class ReviveRules
    {
        public double MinorReviveSeconds = 8, MediumReviveSeconds = 5, MajorReviveSeconds = 3;

        /// <summary>Hold time for a mead (0 minor, 1 medium, 2 major); without one (3) twice the minor time.</summary>
        public double Seconds(int mead)
        {
            switch (mead)
            {
                case 0: return MinorReviveSeconds;
                case 1: return MediumReviveSeconds;
                case 2: return MajorReviveSeconds;
                default: return 2 * MinorReviveSeconds;
            }
        }
    }
}
