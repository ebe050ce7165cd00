using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SuperBattleGolfChaosMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosMod.Tests
{
    /// <summary>The process-wide game: the plugins load once (Harmony patches once), and each test
    /// hosts a fresh match with every cfg value back at its default.</summary>
    public static class World
    {
        public const string OldHoleScale = "7.5";
        public static string ConfigDir { get; private set; }
        static int Seed = 1;
        public static GameObject Plugins { get; private set; }
        /// <summary>The log of the plugins' start, and the hole scale they started with.</summary>
        public static string StartLog { get; private set; }
        public static float StartHoleScale { get; private set; }

        public static void Load()
        {
            if (Plugins != null) return;
            Debug.Echo = false;
            ConfigDir = Path.Combine(Path.GetTempPath(), "chaosmod-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            // The standalone hole mod's settings, for the carry-over at start.
            File.WriteAllText(Path.Combine(ConfigDir, "com.yourname.holesizemod.cfg"), "[General]\nHoleScale = " + OldHoleScale + "\n");
            Paths.ConfigPath = ConfigDir;
            Plugins = Chainloader.LoadPlugins(typeof(StartUpName).Assembly);
            StartLog = string.Join("\n", Debug.Lines);
            StartHoleScale = HoleSizeMod.Plugin.HoleScale.Value;
        }

        /// <summary>Loads the plugins if needed, sets every cfg entry to its default, hosts a
        /// match and runs one frame.</summary>
        public static void Host()
        {
            Load();
            foreach (var plugin in Chainloader.Plugins)
                foreach (var entry in plugin.Config.Values.ToList()) entry.BoxedValue = entry.DefaultValue;
            Debug.Lines.Clear();
            UnityEngine.Random.InitState(Seed++);
            Match.Host();
            Engine.Step();
        }

        public static T Plugin<T>() where T : BaseUnityPlugin => Chainloader.Plugins.OfType<T>().Single();

        /// <summary>Runs frames until the condition holds or the simulated seconds run out.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f)
            {
                if (condition()) return true;
                Engine.Step(1f / 30f);
            }
            return condition();
        }

        /// <summary>Acts as the guest of the host's lobby (a client, not the server), then as the
        /// host again.</summary>
        public static void AsGuest(Action body)
        {
            BEosLobby.CurrentUserId = Match.GuestUser;
            Mirror.NetworkServer.active = false;
            try { body(); }
            finally { BEosLobby.CurrentUserId = Match.HostUser; Mirror.NetworkServer.active = true; LobbySync.RefreshNow(); }
        }

        /// <summary>Starts an event the way the scheduler does (RandomEvents.StartEvent).</summary>
        public static RandomEvent StartEvent(string id)
        {
            var e = RandomEvents.Find(id);
            HarmonyLib.AccessTools.Method(typeof(RandomEvents), "StartEvent").Invoke(Plugins.GetComponent<RandomEvents>(), new object[] { e });
            return e;
        }

        public static bool Logged(string text) => Debug.Lines.Any(l => l != null && l.Contains(text));
    }
}
