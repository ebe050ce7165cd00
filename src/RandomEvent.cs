/*
 * Defines the base that every random event fills in (an id, display texts, Begin and End), plus
 * several events that act only on the local game. Low Gravity saves the physics gravity and scales
 * it down until End puts it back. Tipsy and Huh only raise static flags; a Harmony prefix and
 * postfix around the player's movement-input step rewrite the local player's move vectors for that
 * call and restore them afterwards. Look Over There negates the rotate axis in prefixes on both
 * camera modules. Where's My Glasses sets a target that a MonoBehaviour eases a lazily built
 * depth-of-field volume toward.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuperBattleGolfChaosMod
{
    /// <summary>Base for a random event: an id, display texts, and what to do when it starts and ends.</summary>
    public abstract class RandomEvent
    {
        /// <summary>
        /// Filled in by RandomEvents.Bind. Until then it is null, and the host's pool skips any
        /// event whose entry is null.
        /// </summary>
        public ConfigEntry<bool> Enabled;

        public abstract string Id { get; }
        public abstract string Name { get; }
        public abstract string Banner { get; }
        public abstract string Subtitle { get; }

        public abstract void Begin();
        public abstract void End();

        /// <summary>
        /// When true and SubtitleFor returns the plain Subtitle, the banner adds " for 30 seconds".
        /// </summary>
        public virtual bool Timed { get { return true; } }

        /// <summary>
        /// Overrides can return other text. RandomEvents treats any result that differs from
        /// Subtitle as custom and then leaves off the duration suffix.
        /// </summary>
        public virtual string SubtitleFor()
        {
            return Subtitle;
        }

        /// <summary>
        /// Looked up by Id on each access, so an Id missing from the category table lands in Other.
        /// </summary>
        public EffectCategory Category { get { return RandomEvents.CategoryOf(Id); } }
    }

    /// <summary>
    /// The more flavourful random events: Low Gravity, Tipsy, Huh?,
    /// Look Over There and Where's My Glasses. All applied locally;
    /// ending them restores what was there before.
    /// </summary>
    public class LowGravityEvent : RandomEvent
    {
        /// <summary>
        /// Multiplies the saved gravity, so a gravity of (0, -9.81, 0) becomes about (0, -3.43, 0).
        /// </summary>
        const float Factor = 0.35f;
        Vector3 normal;
        bool active;

        public override string Id { get { return "LowGravity"; } }
        public override string Name { get { return "Low Gravity"; } }
        public override string Banner { get { return "LOW GRAVITY!"; } }
        public override string Subtitle { get { return "Everything floats"; } }

        public override void Begin()
        {
            // Without this guard a second Begin would save the already reduced gravity as normal,
            // and End could never restore the real value.
            if (active) return;
            normal = Physics.gravity;
            Physics.gravity = normal * Factor;
            active = true;
        }

        public override void End()
        {
            // End without a matching Begin does nothing, so gravity is not overwritten with a
            // stale or default vector.
            if (!active) return;
            Physics.gravity = normal;
            active = false;
        }
    }

    /// <summary>
    /// Wraps the movement-input step so that the changed vectors exist only while the original
    /// method runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "ProcessMovementInput")]
    internal static class TipsyMovementPatch
    {
        /// <summary>
        /// Carries the untouched vectors from Prefix to Postfix through Harmony's __state.
        /// </summary>
        struct Saved { public bool Applied; public Vector2 Move, Raw; }

        [HarmonyLib.HarmonyPrefix]
        static void Prefix(PlayerMovement __instance, out Saved __state)
        {
            __state = default(Saved);
            // Leaves Applied false for remote players and when neither event is on, and the
            // Postfix then does nothing.
            if ((!TipsyEvent.On && !HuhEvent.On) || __instance == null || !__instance.isLocalPlayer) return;
            __state.Applied = true;
            __state.Move = __instance.moveVector2d;
            __state.Raw = __instance.rawMoveVector2d;

            Vector2 move = __state.Move, raw = __state.Raw;
            // Reversal is applied before sway is added, so the Tipsy lean keeps its own direction
            // while HUH? is also running.
            if (HuhEvent.On) { move = -move; raw = -raw; }
            if (TipsyEvent.On)
            {
                Vector2 sway = TipsyEvent.Sway();
                // The clamp keeps input inside the unit circle. Full right (1, 0) plus a sway of
                // (0.3, 0.3) gives length about 1.33, which is scaled back to about (0.97, 0.23).
                move = Vector2.ClampMagnitude(move + sway, 1f);
                raw = Vector2.ClampMagnitude(raw + sway, 1f);
            }
            // The original method then reads these altered fields in place of the player's real
            // input.
            __instance.moveVector2d = move;
            __instance.rawMoveVector2d = raw;
        }

        [HarmonyLib.HarmonyPostfix]
        static void Postfix(PlayerMovement __instance, Saved __state)
        {
            // Put the original direction back afterwards.
            if (!__state.Applied || __instance == null) return;
            // Puts back the vectors saved in Prefix, so the altered values do not outlive the
            // original call.
            __instance.moveVector2d = __state.Move;
            __instance.rawMoveVector2d = __state.Raw;
        }
    }

    public class TipsyEvent : RandomEvent
    {
        /// <summary>
        /// The longest sway Sway can return, since its vector is capped at length 1 before scaling.
        /// </summary>
        public const float Strength = 0.42f;
        public static bool On;
        static float seedX, seedY;

        public override string Id { get { return "Tipsy"; } }
        public override string Name { get { return "Tipsy"; } }
        public override string Banner { get { return "TIPSY!"; } }
        public override string Subtitle { get { return "Nobody can stand up straight"; } }

        public override void Begin()
        {
            // New noise coordinates on each start, so each run samples a different part of the
            // Perlin field.
            seedX = Random.Range(0f, 1000f);
            seedY = Random.Range(0f, 1000f);
            On = true;
        }

        public override void End() { On = false; }

        /// <summary>
        /// A slowly-drifting, slightly random lean (a slow wave plus a
        /// faster tremor), seeded fresh each time the event starts so
        /// the wobble isn't the same every time.
        /// </summary>
        public static Vector2 Sway()
        {
            // Uses scaled Time.time. Each axis is a slow term (noise mostly 0 to 1, centred, times
            // 2.4, about ±1.2) plus a faster term (about ±0.45). The +50 offset reads a separate
            // noise row so the two terms do not move together.
            float t = Time.time;
            float x = (Mathf.PerlinNoise(seedX, t * 0.45f) - 0.5f) * 2.4f
                    + (Mathf.PerlinNoise(seedX + 50f, t * 1.3f) - 0.5f) * 0.9f;
            float y = (Mathf.PerlinNoise(seedY, t * 0.4f) - 0.5f) * 2.4f
                    + (Mathf.PerlinNoise(seedY + 50f, t * 1.2f) - 0.5f) * 0.9f;
            Vector2 v = new Vector2(x, y);
            // Only vectors longer than 1 are shortened, so small leans keep their size and the
            // result never exceeds Strength.
            if (v.magnitude > 1f) v.Normalize();
            return v * Strength;
        }
    }

    /// <summary>
    /// Sets a flag only; TipsyMovementPatch does the reversing.
    /// </summary>
    public class HuhEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "Huh"; } }
        public override string Name { get { return "HUH?"; } }
        public override string Banner { get { return "HUH?"; } }
        public override string Subtitle { get { return "Your movement controls are reversed"; } }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>
    /// Sets a flag only; the orbit and first-person Rotate prefixes below read it.
    /// </summary>
    public class LookOverThereEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "LookOverThere"; } }
        public override string Name { get { return "Look Over There"; } }
        public override string Banner { get { return "LOOK OVER THERE!"; } }
        public override string Subtitle { get { return "Your camera controls are reversed"; } }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    [HarmonyLib.HarmonyPatch(typeof(OrbitCameraModule), "Rotate")]
    internal static class LookOverThereOrbitPatch
    {
        [HarmonyLib.HarmonyPrefix]
        static void Prefix(ref Vector2 axis)
        {
            // Negates both components, so horizontal and vertical look are both reversed.
            if (LookOverThereEvent.On) axis = -axis;
        }
    }

    /// <summary>
    /// Same flip for the first-person camera, so the event holds whichever camera is in use.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(FirstPersonCameraModule), "Rotate")]
    internal static class LookOverThereFirstPersonPatch
    {
        [HarmonyLib.HarmonyPrefix]
        static void Prefix(ref Vector2 axis)
        {
            if (LookOverThereEvent.On) axis = -axis;
        }
    }

    /// <summary>
    /// Blurs the view while the event runs; <see cref="GlassesBlur"/> does the work.
    /// </summary>
    public class GlassesEvent : RandomEvent
    {
        public override string Id { get { return "Glasses"; } }
        public override string Name { get { return "Where's My Glasses"; } }
        public override string Banner { get { return "WHERE'S MY GLASSES?!"; } }
        public override string Subtitle { get { return "Everything's a little blurry"; } }

        public override void Begin()
        {
            // Sets only the target; GlassesBlur.Update eases toward it and builds the volume on
            // first need.
            GlassesBlur.Target = 1f;
        }

        public override void End()
        {
            GlassesBlur.Target = 0f;
        }
    }

    /// <summary>
    /// Blur-per-frame driver: lazily creates a Volume with a DepthOfField
    /// override the first time it's needed, matches the base Volume's layer
    /// (so it's sampled by whichever camera renders it), then eases its
    /// weight in/out.
    /// </summary>
    public class GlassesBlur : MonoBehaviour
    {
        /// <summary>
        /// Time in unscaled seconds for a full fade between 0 and 1.
        /// </summary>
        const float FadeSeconds = 0.8f;
        /// <summary>
        /// Static, so the event can drive the single GlassesBlur component without a reference to
        /// it.
        /// </summary>
        public static float Target;

        Volume volume;
        VolumeProfile profile;
        float weight;

        void Update()
        {
            // Steps by unscaled time so pauses or time-scale changes do not stall the fade. At 60
            // fps each step is about 0.021, so a full fade takes about 48 frames.
            weight = Mathf.MoveTowards(weight, Target, Time.unscaledDeltaTime / FadeSeconds);
            // At zero weight the volume is disabled and nothing is built, so no volume exists
            // until the blur is first wanted.
            if (weight <= 0f)
            {
                if (volume != null) volume.enabled = false;
                return;
            }

            // If building fails, Build sets Target to 0, so the weight fades down and attempts
            // stop until an event raises Target again.
            if (volume == null && !Build()) return;

            if (SingletonBehaviour<PostProcessingManager>.HasInstance)
            {
                try
                {
                    // Reads the manager's private baseVolume field by reflection. Any failure is
                    // swallowed and the volume is still enabled on its current layer.
                    Volume baseVol = Traverse.Create(SingletonBehaviour<PostProcessingManager>.Instance)
                        .Field("baseVolume").GetValue<Volume>();
                    if (baseVol != null && volume.gameObject.layer != baseVol.gameObject.layer)
                        volume.gameObject.layer = baseVol.gameObject.layer;
                }
                catch { }
            }

            volume.enabled = true;
            volume.weight = weight;
        }

        bool Build()
        {
            try
            {
                GameObject go = new GameObject("ChaosModGlassesVolume");
                go.transform.SetParent(transform, false);
                volume = go.AddComponent<Volume>();
                // A global volume applies wherever the camera is. The high priority lets its
                // depth-of-field override win over lower-priority volumes.
                volume.isGlobal = true;
                volume.priority = 9500f;

                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Gaussian blur from 0 to 4 units out, so nearly everything past arm's length is
                // softened.
                var dof = profile.Add<DepthOfField>(true);
                dof.mode.Override(DepthOfFieldMode.Gaussian);
                dof.gaussianStart.Override(0f);
                dof.gaussianEnd.Override(4f);
                dof.gaussianMaxRadius.Override(1.1f);
                dof.highQualitySampling.Override(true);

                // The profile is created and owned here, which is why OnDestroy destroys it.
                volume.sharedProfile = profile;
                // Left off until Update enables it and sets the weight.
                volume.enabled = false;
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[ChaosMod] Couldn't set up the Where's My Glasses blur: " + ex.Message);
                // Clearing the target makes Update fade out rather than retry every frame.
                Target = 0f;
                return false;
            }
        }

        void OnDestroy()
        {
            // Only the profile is destroyed here; the child volume object goes with this
            // GameObject.
            if (profile != null) Destroy(profile);
        }
    }
}
