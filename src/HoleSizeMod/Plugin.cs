using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SuperBattleGolfChaosMod;
using UnityEngine;

namespace HoleSizeMod
{
    [BepInPlugin(Guid, "TellaVo Chaos Mod - Hole Size", "1.37.4")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.tellavo.chaosmod.holesize";
        private const string OldConfigName = "com.yourname.holesizemod.cfg";     // settings from the standalone mod
        public static ConfigEntry<float> HoleScale;
        public static ConfigEntry<bool> Enabled;         // master switch (General > Enabled)
        public static ConfigEntry<bool> Random;          // ignore HoleScale: each hole gets a random size (General > Random)
        public static ConfigEntry<bool> Limited;          // with Random: cap random sizes at 5x (General > Limited)
        public const float LimitedMax = 5f;              // the cap used when Limited is on
        public static Plugin Instance;

        public const float MinScale = 0.25f;             // the smallest real hole
        public const float MaxScale = 15f;               // the biggest

        // --- Ball sized ----------------------------------------------------------------
        // At this scale the hole is "ball sized": just big enough for the ball. Anything
        // below the midpoint between 0.25x and 0.5x counts as ball sized.
        public const float BallSized = 0.25f;
        public static bool IsBallSized(float scale) => scale < 0.375f;

        /// <summary>What a scale should be called in log lines and the on-screen notice.</summary>
        public static string Describe(float scale, string format = "0.00") =>
            IsBallSized(scale) ? "Ball sized" : scale.ToString(format) + "x";

        // --- Random mode ------------------------------------------------------------
        // Every hole gets its own random size, picked from a fixed list: ball size,
        // 0.5x, then 1x to 15x one step at a time. Each new size has to be more than
        // RandomMinJump away from the one before (see NextRandomScale below).
        public const float RandomMinJump = 2f;
        public static readonly float[] RandomSizes =
            { 0.25f, 0.5f, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 13f, 14f, 15f };
        /// <summary>The biggest hole Random mode can roll: 5 with Limited on, otherwise 15, and no
        /// more than the wandering hole's MaxHoleScale while it is on.</summary>
        public static float RandomMax => Mathf.Min(LobbySync.EffectiveHolesLimited ? LimitedMax : MaxScale,
            SuperBattleGolfChaosMod.WanderingHole.EffectiveOn ? SuperBattleGolfChaosMod.WanderingHole.MaxHoleScale : MaxScale);
        /// <summary>
        /// Fully qualified because the Random config field shadows the System.Random type name
        /// inside this class.
        /// </summary>
        private static readonly System.Random rng = new System.Random();
        private static float lastRandom = -1f;
        /// <summary>A random size from the list above, no bigger than maxScale. It is more than
        /// RandomMinJump away from the last size rolled; when no such size exists, any different
        /// size is used, and when there is none of those either, 1x (or maxScale if smaller).</summary>
        public static float NextRandomScale(float maxScale = MaxScale)
        {
            var candidates = new List<float>();
            foreach (float f in RandomSizes)
            {
                // The 0.001 margins keep float rounding from wrongly excluding a size that sits
                // exactly on the cap or exactly RandomMinJump away.
                if (f > maxScale + 0.001f) continue; // above the Limited cap
                // A lastRandom below zero means nothing has been rolled yet, so every size under
                // the cap qualifies. The gap must be strictly more than 2. After a 5, sizes 3
                // through 7 are all excluded, and with Limited on only 0.25, 0.5, 1 and 2 remain.
                if (lastRandom < 0f || Mathf.Abs(f - lastRandom) > RandomMinJump + 0.001f) candidates.Add(f);
            }
            if (candidates.Count == 0)
            {
                // Nothing is far enough -- bend that rule back: any different size.
                foreach (float f in RandomSizes)
                    if (f <= maxScale + 0.001f && !Mathf.Approximately(f, lastRandom)) candidates.Add(f);
            }
            // This is reached only when no listed size fits under maxScale, or the single one that
            // fits was just rolled. With maxScale 0.25 and a last roll of 0.25, it yields 0.25
            // again.
            if (candidates.Count == 0) candidates.Add(Mathf.Min(1f, maxScale));

            float result = candidates[rng.Next(candidates.Count)];
            // lastRandom is static, so the spacing rule carries across holes for the whole
            // session.
            lastRandom = result;
            return result;
        }

        public static GolfHole SharedHole;

        private void Awake()
        {
            Instance = this;
            // Must run before any Bind, so the entries load their values from the copied file
            // after Reload.
            CarryOverOldSettings();

            Enabled = Config.Bind("General", "Enabled", true,
                "Turn Variable Holes on or off. Takes effect on the next hole that loads.");
            Random = Config.Bind("General", "Random", false,
                "When Variable Holes is on: give every hole a random size instead of using HoleScale.");
            Limited = Config.Bind("General", "Limited", false,
                "With Random on: random sizes only go up to " + LimitedMax.ToString() + "x.");
            // The range limits the setting to 0.25 through 15.
            HoleScale = Config.Bind("General", "HoleScale", 4.0f,
                new ConfigDescription(
                    "Multiplier for hole width. 1 = normal, 0.5 = half width, up to 15. " +
                    "0.25 = ball sized (just big enough for the ball). " +
                    "Takes effect on the next hole that loads.",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));

            var harmony = new Harmony(Guid);
            PatchEachSeparately(harmony);

            Logger.LogInfo("Chaos Mod hole size loaded. Scale = " + HoleScale.Value);
        }

        /// <summary>Every two seconds the host shares the current hole's scene and the
        /// lobby-wide scale again.</summary>
        private float nextShareCheck;
        private void Update()
        {
            // Unscaled time keeps the two-second share going even when the game's time scale is
            // changed or zero.
            if (Time.unscaledTime < nextShareCheck) return;
            nextShareCheck = Time.unscaledTime + 2f;
            try
            {
                // Only the host shares, and only once a hole has been recorded.
                if (SharedHole != null && LobbySync.CurrentRole == LobbySync.Role.Host)
                    LobbySync.HostEnsureHoleShared(SharedHole.gameObject.scene.name, SharedScale);
            }
            catch { /* best effort */ }
        }

        private void PatchEachSeparately(Harmony harmony)
        {
            int ok = 0;
            int failed = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    // Types without a HarmonyPatch attribute are skipped and not counted.
                    if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                    // Patching each class on its own means one failed patch does not stop the rest
                    // from applying.
                    harmony.CreateClassProcessor(t).Patch();
                    ok++;
                }
                catch (Exception e)
                {
                    failed++;
                    // Harmony wraps errors, so the innermost message is the one that explains the
                    // failure.
                    var inner = e;
                    while (inner.InnerException != null) inner = inner.InnerException;
                    Logger.LogWarning("Couldn't apply " + t.FullName +
                                      " (the game may have changed): " + inner.Message);
                }
            }
            if (failed == 0)
                Logger.LogInfo("All " + ok + " Chaos Mod patches applied.");
            else
                Logger.LogWarning(ok + " Chaos Mod patches applied, " + failed + " failed (see above).");
        }

        /// <summary>Copies the standalone mod's settings into this mod's config, once.</summary>
        private void CarryOverOldSettings()
        {
            try
            {
                string oldPath = Path.Combine(Paths.ConfigPath, OldConfigName);
                // Copies only while this mod has no config file yet. Existing settings are never
                // overwritten, so the carry-over happens once.
                if (!File.Exists(oldPath) || File.Exists(Config.ConfigFilePath)) return;
                File.Copy(oldPath, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo("Copied hole settings from " + OldConfigName);
            }
            catch (Exception e) { Logger.LogWarning("Couldn't copy old hole settings: " + e.Message); }
        }

        // SharedScale = one value for the whole lobby, shared by the host in Update.
        public static float CurrentHoleScale = 1f;
        public static float SharedScale = 1f;
    }
}
