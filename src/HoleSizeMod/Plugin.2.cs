using System;
using System.IO;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HoleSizeMod
{
    [BepInPlugin(Guid, "TellaVo Chaos Mod - Hole Size", "1.37.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.tellavo.chaosmod.holesize";

        // Config file name used by older installs; its settings are carried over once.
        private const string OldConfigName = "com.yourname.holesizemod.cfg";

        public static ConfigEntry<float> HoleScale;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> Random;
        public static ConfigEntry<bool> Limited;

        // "Random: Limited" caps sizes at this.
        public const float LimitedMax = 5f;

        // Random mode: 0.25 ("ball sized") and 0.5, then whole sizes up to the active cap (5/15).
        public static readonly float[] RandomSizes = {
            0.25f, 0.5f, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f, 11f,
            12f, 13f, 14f, 15f
        };
        // A pick whose CHANGE from last time is 2 or less is dropped, so you don't get two sizes in a row
        // that barely change anything.
        public const float RandomMinJump = 2f;
        /// <summary>
        /// Limited mode caps at 5, otherwise 15; the choice follows the lobby's effective setting,
        /// not only the local one.
        /// </summary>
        public static float RandomMax => SuperBattleGolfChaosMod.LobbySync.EffectiveHolesLimited ? LimitedMax : MaxScale;
        // Holes are "ball sized" at scales this small or smaller.
        public static bool IsBallSized(float scale) => scale < 0.375f;
        private static readonly System.Random rng = new System.Random();
        private static float lastRandom = -1f;

        public static Plugin Instance;
        public const float MinScale = 0.25f;
        public const float MaxScale = 15f;
        public const float BallSized = 0.25f;

        public static float CurrentHoleScale = 1f;
        public static float SharedScale = 1f;

        // multiplayer: the lobby host's size is shared through LobbySync
        public static GolfHole SharedHole;

        /// <summary>
        /// Picks a size from RandomSizes up to maxScale, preferring a jump of more than
        /// RandomMinJump from the last pick. If none qualifies, any different size is allowed; if
        /// still none, it falls back to the smaller of 1 and maxScale.
        /// </summary>
        public static float NextRandomScale(float maxScale = MaxScale)
        {
            var cand = new System.Collections.Generic.List<float>();
            foreach (float s in RandomSizes)
            {
                // The 0.001 margin keeps float rounding from dropping a size equal to the cap,
                // e.g. 5 with maxScale 5.
                if (s > maxScale + 0.001f) continue;
                // lastRandom below zero means nothing has been picked yet, so every size under the
                // cap counts.
                if (lastRandom < 0f || Mathf.Abs(s - lastRandom) > RandomMinJump + 0.001f) cand.Add(s);
            }
            if (cand.Count == 0)
                foreach (float s in RandomSizes) if (s <= maxScale + 0.001f && !UnityEngine.Mathf.Approximately(s, lastRandom)) cand.Add(s);
            if (cand.Count == 0) cand.Add(UnityEngine.Mathf.Min(1f, maxScale));
            float pick = cand[rng.Next(cand.Count)];
            // Remembered across calls, so the jump rule applies between consecutive holes whatever
            // cap was used.
            lastRandom = pick;
            return pick;
        }

        // How the size is written for people: ball sized below 0.375x, otherwise e.g. "1.50x".
        public static string Describe(float scale, string format = "0.00") =>
            IsBallSized(scale) ? "Ball sized" : scale.ToString(format) + "x";

        private float nextShareCheck;
        private void Update()
        {
            // Host only: make sure late arrivals (who join the running course) also get the current hole's size.
            if (Time.unscaledTime < nextShareCheck) return;
            // Checks at most every 2 seconds of unscaled time, so pausing or slowing game time
            // doesn't stop sharing.
            nextShareCheck = Time.unscaledTime + 2f;
            try
            {
                // Clients never send; only the host pushes the size, keyed by the hole's scene
                // name.
                if (SharedHole != null && SuperBattleGolfChaosMod.LobbySync.CurrentRole == SuperBattleGolfChaosMod.LobbySync.Role.Host)
                    SuperBattleGolfChaosMod.LobbySync.HostEnsureHoleShared(SharedHole.gameObject.scene.name, SharedScale);
            }
            catch { }
        }
        private void Awake()
        {
            Instance = this;
            // Must run before the bindings so they read the copied values instead of writing
            // defaults.
            CarryOverOldSettings();

            Enabled = Config.Bind("General", "Enabled", true,
                "Turn Variable Holes on or off. Takes effect on the next hole that loads.");
            Random = Config.Bind("General", "Random", false,
                "When Variable Holes is on: give every hole a random size instead of using HoleScale.");
            Limited = Config.Bind("General", "Limited", false,
                $"With Random on: random sizes only go up to {LimitedMax}x.");
            HoleScale = Config.Bind("General", "HoleScale", 4f,
                new ConfigDescription(
                    "Multiplier for hole width. 1 = normal, 0.5 = half width, up to 15. " +
                    "0.25 = ball sized (just big enough for the ball). Takes effect on the next hole that loads.",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));

            // Patches every Harmony patch class in this assembly under the plugin's Guid.
            new Harmony(Guid).PatchAll();
            Logger.LogInfo($"Chaos Mod hole size loaded. Scale = {HoleScale.Value}");
        }

        // Copies settings written by the old build to this mod's config file. Runs before the bindings
        // are created, so they load the carried-over values.
        private void CarryOverOldSettings()
        {
            try
            {
                string oldFile = Path.Combine(Paths.ConfigPath, OldConfigName);
                // Copies only when the new file doesn't exist yet, so existing settings are never
                // overwritten and the carry-over happens once.
                if (!File.Exists(oldFile) || File.Exists(Config.ConfigFilePath)) return;
                File.Copy(oldFile, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo($"Copied hole settings from {OldConfigName}");
            }
            catch (Exception e) { Logger.LogWarning("Couldn't copy old hole settings: " + e.Message); }
        }
    }
}
