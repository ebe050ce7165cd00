/*
 * Implements three chaos events through Harmony patches and Unity behaviours: a featherweight
 * air-drag override for golf balls, a shrink ray that multiplies the local player's size, and a
 * night lighting mode. ShrinkRay.Update eases a shared multiplier Mult toward the product of the
 * active size events' scales and re-sends the raw size through the NetworkcharacterScale setter,
 * where SizeMultiplierPatch multiplies it in. The camera, bounds, shield and stomp code all read
 * Mult and Raw from there. The camera prefixes remember the game's base offset and distance, so
 * Refresh and GiantAimCamera can re-call the setters and have the extra recomputed without
 * stacking. NightGolf saves scene lighting once on the way into darkness and restores it when its
 * fade weight returns to zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    [HarmonyPatch(typeof(Hittable), "ApplyAirDamping")]
    internal static class FeatherweightPatch
    {
        /// <summary>
        /// reads the private settings of a Hittable, whose Wind block supplies the along-wind and
        /// cross-wind factors used below
        /// </summary>
        static readonly AccessTools.FieldRef<Hittable, HittableSettings> settingsRef =
            AccessTools.FieldRefAccess<Hittable, HittableSettings>("settings");
        /// <summary>
        /// reads which swing last launched the object, which picks one of the three drag factors
        /// passed to the original method
        /// </summary>
        static readonly AccessTools.FieldRef<Hittable, SwingType> swungRef =
            AccessTools.FieldRefAccess<Hittable, SwingType>("currentlySwungSwingType");

        [HarmonyPrefix]
        static bool Prefix(Hittable __instance, float defaultLinearAirDragFactor,
            float rocketDriverSwingLinearAirDragFactor, float jumboBurgerGiantSwingLinearAirDragFactor,
            bool shouldApplyWind)
        {
            if (!FeatherweightEvent.On || shouldApplyWind == false || __instance == null || __instance.AsEntity == null || !__instance.AsEntity.IsGolfBall) return true;
            try
            {
                var rb = __instance.AsEntity.Rigidbody;
                var hs = settingsRef(__instance);
                var wind = WindManager.Wind * FeatherweightEvent.WindMultiplier;
                // splits the scaled wind into the part along the ball's current velocity and the
                // sideways rest, weighted separately by the settings; a ball moving along x with
                // wind (2,0,1) gets along (2,0,0) and cross (0,0,1)
                var alongW = Vector3.Project(wind, rb.linearVelocity);
                var crossW = wind - alongW;
                var windForce = alongW * hs.Wind.WindFactor + crossW * hs.Wind.CrossWindFactor;
                float drag;
                switch (swungRef(__instance))
                {
                    case SwingType.JumboBurger: drag = jumboBurgerGiantSwingLinearAirDragFactor; break;
                    case SwingType.RocketDriver: drag = rocketDriverSwingLinearAirDragFactor; break;
                    default: drag = defaultLinearAirDragFactor; break;
                }
                // drag acts on the velocity relative to the wind force, so the ball is pulled
                // toward moving with the wind
                var relative = rb.linearVelocity - windForce;
                // quadratic drag: with drag 0.01, a relative speed of 20 and a 0.02 s step, k is
                // 0.004 and the ball loses 0.08 of speed this step; clamping at zero keeps a
                // negative factor from pushing the ball forward
                var k = Mathf.Max(0f, drag * relative.magnitude * Time.fixedDeltaTime);
                rb.linearVelocity -= relative * k;
                // skipping the original keeps damping from being applied twice in the same step
                return false;
            }
            catch { return true; }
        }
    }

    public class ShrinkRayEvent : RandomEvent
    {
        /// <summary>
        /// multiplies the size target in ShrinkRay.Update, so the ray alone halves the local player
        /// </summary>
        public const float Scale = 0.5f;
        /// <summary>
        /// read each frame by ShrinkRay and GiantStomp; Begin and End only flip it
        /// </summary>
        public static bool On;
        public override string Id { get { return "ShrinkRay"; } }
        public override string Name { get { return "Shrink Ray"; } }
        public override string Banner { get { return "SHRINK RAY!"; } }
        public override string Subtitle { get { return "Everyone is tiny. Giants send you flying"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // keeps the shrink across respawns (they reset the size) and drives the
    // smooth steps; no game field is touched while the ray is off
    public class ShrinkRay : MonoBehaviour
    {
        /// <summary>
        /// Mult moves 2 units per second, so going from 1 to 0.5 takes a quarter second
        /// </summary>
        const float Speed = 2f;
        /// <summary>
        /// the factor currently applied on top of the game's own size for the local player; 1 means
        /// no change
        /// </summary>
        public static float Mult = 1f;
        /// <summary>
        /// the size the game last asked for, before Mult; SizeMultiplierPatch records it on every
        /// local setter call
        /// </summary>
        public static float Raw = 1f;
        /// <summary>
        /// the PlayerMovement that Raw belongs to; a new one after a respawn triggers a fresh Raw
        /// </summary>
        public static PlayerMovement Local;

        void Update()
        {
            var me = Wild.Me();
            if (me == null || me.Movement == null) return;
            if (Local != me.Movement)
            {
                Local = me.Movement;
                // the new body already carries the multiplier, so dividing it out recovers the
                // game's size; a scale of 0.5 seen while Mult is 0.5 gives Raw 1
                Raw = me.Movement.CharacterScale / Mult;
            }
            // both size events multiply together, and outside a game the target falls back to 1
            float target = 1f;
            if (!RandomEvents.OutOfGame())
            {
                if (ShrinkRayEvent.On) target *= ShrinkRayEvent.Scale;
                if (GiantGolfersEvent.On) target *= GiantGolfersEvent.Scale;
            }
            // once Mult has reached its target nothing is written, so the game's size is left
            // alone between changes
            if (Mathf.Approximately(Mult, target)) return;
            Mult = Mathf.MoveTowards(Mult, target, Speed * Time.deltaTime);
            // writing Raw goes through the patched setter, which stores Raw * Mult as the
            // networked size
            me.Movement.NetworkcharacterScale = Raw;
            // the camera distance extra depends on Mult, so it is re-applied after every step
            GiantCamera.Refresh();
        }
    }

    // the extra orbit distance scales with the real size
    static class GiantCamera
    {
        /// <summary>
        /// the distance addition the game last set, captured by GiantCameraDistancePatch so Refresh
        /// can replay it and have the current extra added fresh
        /// </summary>
        public static float BaseDistance;
        /// <summary>
        /// cached on first Refresh
        /// </summary>
        static System.Reflection.MethodInfo updateSubject;

        public static float Extra()
        {
            // only growth pushes the camera out; shrinking adds nothing
            if (ShrinkRay.Mult <= 1.001f) return 0f;
            var scale = Mathf.Max(1.5f, GameManager.ItemSettings.JumboBurgerGiantFormScale);
            // spreads the game's giant-form camera addition over the scale that form gains; with a
            // giant scale of 3 and an addition of 4 that is 2 per unit, so Mult 2 with Raw 1 adds
            // 2; the 1.5 floor keeps the divisor at 0.5 or more
            var perStep = GameManager.ItemSettings.JumboBurgerCameraDistanceAddition / (scale - 1f);
            return perStep * (ShrinkRay.Mult - 1f) * Mathf.Max(1f, ShrinkRay.Raw);
        }

        /// <summary>
        /// replays the base distance through the patched setter and then asks the game to recompute
        /// its orbit subject, so both the distance extra and the bounds postfix take effect;
        /// failures are only logged
        /// </summary>
        public static void Refresh()
        {
            try
            {
                OrbitCameraModule orbit;
                if (CameraModuleController.TryGetOrbitModule(out orbit)) orbit.SetDistanceAddition(BaseDistance);
                if (!SingletonBehaviour<GameplayCameraManager>.HasInstance) return;
                if (updateSubject == null) updateSubject = AccessTools.Method(typeof(GameplayCameraManager),
                    "UpdateOrbitCameraSubject", new[] { typeof(bool), typeof(bool) });
                // both flags are passed as false to the game's private method, found by reflection
                updateSubject.Invoke(GameplayCameraManager.Instance, new object[] { false, false });
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Giant camera refresh failed: " + e.Message); }
        }
    }

    // while a grown player aims an item, the camera's tracking offset is
    // pushed out with the size; the orbit is re-synced whenever that changes
    public class GiantAimCamera : MonoBehaviour
    {
        /// <summary>
        /// the offset the game last set, captured by GiantAimCameraPatch before the extra is added
        /// </summary>
        public static Vector3 BaseOffset;
        /// <summary>
        /// the extra last pushed into the orbit module, so Update only re-syncs when it moves more
        /// than 0.01 units
        /// </summary>
        static Vector3 applied;

        public static Vector3 Extra()
        {
            var me = Wild.Me();
            if (ShrinkRay.Mult <= 1.001f || me == null || me.Inventory == null || !me.Inventory.IsAimingItem) return Vector3.zero;
            // growth beyond normal size, scaled by the raw size; Mult 2 with Raw 1 gives 1, so the
            // offset grows by (0.75, 0.3, 0)
            var extra = (ShrinkRay.Mult - 1f) * Mathf.Max(1f, ShrinkRay.Raw);
            return new Vector3(0.75f * extra, 0.3f * extra, 0f);
        }

        void Update()
        {
            var extra = Extra();
            if ((extra - applied).sqrMagnitude < 0.0001f) return;
            applied = extra;
            OrbitCameraModule orbit;
            try
            {
                // passing the base offset lets the prefix add the current extra once, rather than
                // piling extras on the already shifted value
                if (CameraModuleController.TryGetOrbitModule(out orbit))
                    orbit.SetCameraSpaceTrackingOffset(BaseOffset);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(OrbitCameraModule), "SetCameraSpaceTrackingOffset")]
    internal static class GiantAimCameraPatch
    {
        [HarmonyPrefix]
        static void Prefix(ref Vector3 offset)
        {
            // remembering the incoming value before adding keeps replays from GiantAimCamera from
            // accumulating
            GiantAimCamera.BaseOffset = offset;
            offset += GiantAimCamera.Extra();
        }
    }

    [HarmonyPatch(typeof(OrbitCameraModule), "SetDistanceAddition")]
    internal static class GiantCameraDistancePatch
    {
        [HarmonyPrefix]
        static void Prefix(ref float distanceAddition)
        {
            // the same capture-then-add pattern as the aim offset, used by GiantCamera.Refresh
            GiantCamera.BaseDistance = distanceAddition;
            distanceAddition += GiantCamera.Extra();
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "GetOrbitCameraSubjectLocalBounds")]
    internal static class GiantCameraBoundsPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerMovement __instance, ref Bounds __result)
        {
            // only the local player is enlarged and only while grown; the orbit camera then frames
            // a box as big as the scaled body
            if (__instance == null || !__instance.isLocalPlayer || ShrinkRay.Mult <= 1.001f) return;
            // center and size are both scaled, so a box centered 1 unit up with height 2 becomes 2
            // up and 4 tall at Mult 2
            __result = new Bounds(__result.center * ShrinkRay.Mult, __result.size * ShrinkRay.Mult);
        }
    }

    // the shield collider and its bubble vfx follow the player's size
    internal static class ShieldScale
    {
        /// <summary>
        /// shield measurements reduced to a player size of 1, captured the first time each collider
        /// is seen
        /// </summary>
        class Base
        {
            public float Radius;
            public Vector3 LocalPos;
            public Vector3 Center;
            public float ParentAt;
        }
        /// <summary>
        /// keyed by collider, so each shield's base is captured once and every later size is
        /// derived from it rather than from already scaled values
        /// </summary>
        static readonly Dictionary<SphereCollider, Base> bases = new Dictionary<SphereCollider, Base>();
        /// <summary>
        /// each shield collider is logged at most once
        /// </summary>
        static readonly HashSet<SphereCollider> logged = new HashSet<SphereCollider>();
        static readonly AccessTools.FieldRef<PlayerInfo, PoolableParticleSystem> vfxRef =
            AccessTools.FieldRefAccess<PlayerInfo, PoolableParticleSystem>("electromagnetShieldVfx");

        /// <summary>
        /// largest absolute axis of the world scale, treating a missing transform as 1
        /// </summary>
        static float Scale(Transform t)
        {
            if (t == null) return 1f;
            var s = t.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        /// <summary>
        /// sizes the shield for the player's current scale from the captured base, dividing by the
        /// transform's own scale so the world-space result is base times player size; errors are
        /// logged and ignored
        /// </summary>
        public static void Apply(PlayerInfo p)
        {
            try
            {
                if (p == null || p.Movement == null || p.ElectromagnetShieldCollider == null) return;
                var col = p.ElectromagnetShieldCollider;
                // sizes below 0.2 are treated as 0.2
                float player = Mathf.Max(0.2f, p.Movement.CharacterScale);
                var parent = col.transform.parent;
                float parentScale = Scale(parent);
                float ownScale = Scale(col.transform);

                Base b;
                if (!bases.TryGetValue(col, out b))
                {
                    // a parent that already carries the player's size is
                    // divided out of the captured base
                    float carried = Mathf.Abs(parentScale - player) < 0.05f * player ? player : 1f;
                    b = new Base { Radius = col.radius * ownScale / carried,
                                   Center = col.center * ownScale / carried,
                                   LocalPos = col.transform.localPosition * parentScale / carried,
                                   ParentAt = carried };
                    bases[col] = b;
                }
                // a base radius of 1 with player 2 and own scale 2 gives a local radius of 1,
                // which is 2 in world space; the 0.01 floor avoids dividing by zero
                col.radius = b.Radius * player / Mathf.Max(0.01f, ownScale);
                col.center = b.Center * player / Mathf.Max(0.01f, ownScale);
                // the collider is moved only when it sits on its own child object, never when it
                // shares the player's transform
                if (col.transform != p.transform && col.transform != p.Movement.transform && parent != null)
                    col.transform.localPosition = b.LocalPos * player / Mathf.Max(0.01f, parentScale);

                var vfx = vfxRef(p);
                int systems = 0;
                // the bubble is only resized when it hangs under the collider, since its local
                // scale is computed against the collider's scale
                if (vfx != null && vfx.transform.parent == col.transform)
                {
                    vfx.transform.localScale = Vector3.one * player / Mathf.Max(0.01f, ownScale);
                    // the particle type is looked up by name once and cached in psType
                    if (psType == null) psType = AccessTools.TypeByName("UnityEngine.ParticleSystem");
                    if (psType != null)
                        foreach (var ps in vfx.GetComponentsInChildren(psType, true))
                        {
                            var main = AccessTools.Property(psType, "main").GetValue(ps, null);
                            var sc = AccessTools.Property(main.GetType(), "scalingMode");
                            // sets each system's scalingMode to the enum's zero value through
                            // reflection on the main module
                            sc.SetValue(main, Enum.ToObject(sc.PropertyType, 0), null);
                            systems++;
                        }
                }

                // logs once per collider, only when the player is clearly enlarged
                if (player > 1.2f && logged.Add(col))
                    Debug.Log("[ChaosMod] Shield size: player scale " + player.ToString("0.00")
                        + ", parent '" + (parent != null ? parent.name : "none") + "' scale " + parentScale.ToString("0.00")
                        + ", own scale " + ownScale.ToString("0.00")
                        + ", radius " + col.radius.ToString("0.00") + " (world " + (col.radius * Scale(col.transform)).ToString("0.00") + ")"
                        + ", bubble vfx " + (vfx == null ? "none" : vfx.transform.parent == col.transform ? "attached" : "elsewhere")
                        + ", particle systems " + systems);
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Shield size failed: " + e.Message); }
        }

        static Type psType;
    }

    [HarmonyPatch(typeof(PlayerMovement), "OnCharacterScaleChanged")]
    internal static class ShieldScaleOnSizePatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerMovement __instance)
        {
            // every size change, local or remote, re-fits that player's shield
            if (__instance != null) ShieldScale.Apply(__instance.PlayerInfo);
        }
    }

    [HarmonyPatch(typeof(PlayerInfo), "OnIsElectromagnetShieldActiveChanged")]
    internal static class ShieldScaleOnActivatePatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerInfo __instance)
        {
            // the shield is also re-fitted when it switches on or off, since its collider may not
            // have been sized yet
            ShieldScale.Apply(__instance);
        }
    }

    // every size change applied to YOUR player is multiplied
    [HarmonyPatch(typeof(PlayerMovement), "NetworkcharacterScale", MethodType.Setter)]
    internal static class SizeMultiplierPatch
    {
        [HarmonyPrefix]
        static void Prefix(PlayerMovement __instance, ref float value)
        {
            // remote players are passed through untouched
            if (__instance == null || !__instance.isLocalPlayer) return;
            ShrinkRay.Local = __instance;
            ShrinkRay.Raw = value;
            // the game asks for 1 with Mult 0.5: Raw becomes 1 and 0.5 is stored
            value *= ShrinkRay.Mult;
        }
    }

    // the scale-up animation is the one path that bypasses the setter
    [HarmonyPatch(typeof(PlayerMovement), "AnimateJumboBurgerGiantModeScale")]
    internal static class SizeMultiplierBurgerPatch
    {
        static readonly AccessTools.FieldRef<PlayerMovement, float> scale =
            AccessTools.FieldRefAccess<PlayerMovement, float>("characterScale");

        [HarmonyPrefix]
        static void Prefix(PlayerMovement __instance)
        {
            if (__instance == null || !__instance.isLocalPlayer || Mathf.Approximately(ShrinkRay.Mult, 1f)) return;
            // with a multiplier active the field is reset to the unmultiplied size before the
            // game's animation reads it
            scale(__instance) = ShrinkRay.Raw;
        }
    }

    // while the shrink ray runs, a moving giant that reaches you knocks you
    // flying with the game's own giant collision knockback, a bit stronger
    public class GiantStomp : MonoBehaviour
    {
        /// <summary>
        /// horizontal reach beyond the giant's body: a giant of scale 3 catches you within 1.2 +
        /// 2.7 = 3.9 units
        /// </summary>
        const float Reach = 1.2f;
        const float MinGiantSpeed = 2.5f;
        /// <summary>
        /// giant speed at which knockback reaches the game's maximum; speeds between 2.5 and 9
        /// interpolate
        /// </summary>
        const float FullSpeed = 9f;
        const float LaunchBoost = 1.4f;
        /// <summary>
        /// seconds before the same giant can hit you again
        /// </summary>
        const float Cooldown = 1.2f;
        /// <summary>
        /// time of the last knockout attempt by each giant
        /// </summary>
        readonly Dictionary<PlayerInfo, float> lastHitBy = new Dictionary<PlayerInfo, float>();

        void Update()
        {
            // runs only during the shrink ray and inside a game
            if (!ShrinkRayEvent.On || RandomEvents.OutOfGame()) return;
            PlayerInfo me = null;
            foreach (var p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (p != null && p.isLocalPlayer) { me = p; break; }
            // no knockback while you are a giant yourself, already knocked out or respawning
            if (me == null || me.Movement == null || me.IsInJumboBurgerGiantForm
                || me.Movement.IsKnockedOutOrRecovering || me.Movement.IsRespawning) return;

            foreach (var giant in PlayerInfo.playerInfoPerPlayerGuid.Values)
            {
                if (giant == null || giant == me || !giant.IsInJumboBurgerGiantForm || giant.Movement == null) continue;
                var offset = me.transform.position - giant.transform.position;
                // giants more than 3 units above or below are ignored; distance is then measured
                // flat
                if (Mathf.Abs(offset.y) > 3f) continue;
                offset.y = 0f;
                if (offset.magnitude > Reach + giant.Movement.CharacterScale * 0.9f) continue;
                var velocity = Vector3.zero;
                // if the networked velocity can't be read it stays zero and the speed check skips
                // this giant
                try { velocity = giant.AsEntity.GetNetworkedVelocity(); } catch { }
                velocity.y = 0f;
                var speed = velocity.magnitude;
                if (speed < MinGiantSpeed) continue;
                float last;
                if (lastHitBy.TryGetValue(giant, out last) && Time.time - last < Cooldown) continue;

                // pushes you away from the giant, or along its motion when you are almost at its
                // center
                var dir = offset.sqrMagnitude > 0.01f ? offset.normalized : velocity.normalized;
                // speed 5.75 gives t = 0.5, halfway between the game's min and max knockback, both
                // then scaled by 1.4
                var t = Mathf.InverseLerp(MinGiantSpeed, FullSpeed, speed);
                var s = GameManager.ItemSettings;
                var horizontal = Mathf.Lerp(s.JumboBurgerGiantFormPlayerCollisionKnockoutMinHorizontalKnockback,
                    s.JumboBurgerGiantFormPlayerCollisionKnockoutMaxHorizontalKnockback, t) * LaunchBoost;
                var vertical = Mathf.Lerp(s.JumboBurgerGiantFormPlayerCollisionKnockoutMinVerticalKnockback,
                    s.JumboBurgerGiantFormPlayerCollisionKnockoutMaxVerticalKnockback, t) * LaunchBoost;
                var knockback = dir * horizontal + Vector3.up * vertical;
                try
                {
                    bool first = false, second = false;
                    // knocks out the local player with the game's giant-collision type, with the
                    // impact point given in our local space
                    var hit = me.Movement.TryKnockOut(giant, KnockoutType.JumboBurgerGiantFormPlayerCollision, false,
                        me.transform.InverseTransformPoint(giant.transform.position), 0f, knockback,
                        ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false, true, ref first, ref second);
                    // the cooldown starts even when the knockout is refused, so a blocked hit is
                    // not retried every frame
                    lastHitBy[giant] = Time.time;
                    if (hit)
                    {
                        var body = me.Rigidbody != null ? me.Rigidbody : me.GetComponent<Rigidbody>();
                        // the knockback is also added straight to the rigidbody, on top of
                        // whatever TryKnockOut does
                        if (body != null) body.linearVelocity += knockback;
                        me.Movement.PlayCollisionKnockoutEffectsForAllClients(
                            me.transform.InverseTransformPoint(me.transform.position + Vector3.up));
                        Debug.Log("[ChaosMod] Giant " + giant.name + " sent us flying");
                    }
                }
                catch (Exception e) { Debug.LogWarning("[ChaosMod] Giant knockback failed: " + e.Message); }
                // at most one giant hits per frame
                return;
            }
        }
    }

    public class NightGolfEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "NightGolf"; } }
        public override string Name { get { return "Night Golf"; } }
        public override string Banner { get { return "NIGHT GOLF!"; } }
        public override string Subtitle { get { return "Lights out. Only the balls, golfers and hole glow"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // darkness while the event runs, everything restored the moment it
    // stops (game light settings saved on the way in); glows are owned by
    // the event and destroyed with it. the night look comes from a global
    // volume with a ColorAdjustments profile
    public class NightGolf : MonoBehaviour
    {
        /// <summary>
        /// weight changes by 1/1.5 per second of unscaled time, so the fade also runs when time
        /// scale is changed
        /// </summary>
        const float FadeSeconds = 1.5f;
        /// <summary>
        /// directional lights drop to 8 percent of their saved intensity at full night
        /// </summary>
        const float SunLeft = 0.08f;
        /// <summary>
        /// ambient and reflection lighting drop to 25 percent
        /// </summary>
        const float AmbientLeft = 0.25f;
        float weight; // 0 day, 1 night
        /// <summary>
        /// true between Save and Restore; guards against saving the already darkened values
        /// </summary>
        bool saved;
        float ambientIntensity, reflectionIntensity;
        Color ambientLight, ambientSky, ambientEquator, ambientGround;
        /// <summary>
        /// the saved intensity of each directional light found at Save
        /// </summary>
        readonly Dictionary<Light, float> suns = new Dictionary<Light, float>();
        /// <summary>
        /// one point light per ball or player, keyed by the component it follows
        /// </summary>
        readonly Dictionary<Component, Light> glows = new Dictionary<Component, Light>();
        UnityEngine.Rendering.Volume volume;
        UnityEngine.Rendering.VolumeProfile profile;
        Light holeGlow;

        void Update()
        {
            // night only while the event runs inside a game, so leaving the game fades back to day
            float target = NightGolfEvent.On && !RandomEvents.OutOfGame() ? 1f : 0f;
            weight = Mathf.MoveTowards(weight, target, Time.unscaledDeltaTime / FadeSeconds);
            // at zero the saved lighting is restored once and nothing else runs
            if (weight <= 0f)
            {
                if (saved) Restore();
                return;
            }
            if (!saved) Save();
            ApplyDarkness();
            UpdateGlows();
        }

        /// <summary>
        /// captures the current lighting before the first dark frame; the volume and profile are
        /// built once and reused across events
        /// </summary>
        void Save()
        {
            saved = true;
            suns.Clear();
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (light != null && light.type == LightType.Directional) suns[light] = light.intensity;
            ambientIntensity = RenderSettings.ambientIntensity;
            reflectionIntensity = RenderSettings.reflectionIntensity;
            ambientLight = RenderSettings.ambientLight;
            ambientSky = RenderSettings.ambientSkyColor;
            ambientEquator = RenderSettings.ambientEquatorColor;
            ambientGround = RenderSettings.ambientGroundColor;
            if (volume == null)
            {
                try
                {
                    var obj = new GameObject("ChaosModNightVolume");
                    obj.transform.SetParent(transform, false);
                    volume = obj.AddComponent<UnityEngine.Rendering.Volume>();
                    volume.isGlobal = true;
                    // a high priority lets this volume win over lower-priority volumes it overlaps
                    volume.priority = 9300f;
                    profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
                    var color = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
                    color.postExposure.Override(-0.9f);
                    color.saturation.Override(-30f);
                    color.colorFilter.Override(new Color(0.62f, 0.72f, 1f));
                    volume.sharedProfile = profile;
                }
                catch (Exception e) { Debug.LogWarning("[ChaosMod] Night Golf volume failed: " + e.Message); }
            }
        }

        /// <summary>
        /// always scales from the saved values, so repeated frames don't compound; at weight 0.5
        /// suns keep 54 percent and ambient 62.5 percent
        /// </summary>
        void ApplyDarkness()
        {
            foreach (var pair in suns)
                if (pair.Key != null) pair.Key.intensity = pair.Value * Mathf.Lerp(1f, SunLeft, weight);
            float amb = Mathf.Lerp(1f, AmbientLeft, weight);
            RenderSettings.ambientIntensity = ambientIntensity * amb;
            RenderSettings.reflectionIntensity = reflectionIntensity * amb;
            RenderSettings.ambientLight = ambientLight * amb;
            RenderSettings.ambientSkyColor = ambientSky * amb;
            RenderSettings.ambientEquatorColor = ambientEquator * amb;
            RenderSettings.ambientGroundColor = ambientGround * amb;
            if (volume != null)
            {
                SyncLayer(volume);
                volume.enabled = true;
                // the post-processing look fades in step with the lighting
                volume.weight = weight;
            }
        }

        // keeps the night volume on the layer of the game's base volume
        static void SyncLayer(UnityEngine.Rendering.Volume v)
        {
            // a volume only reaches cameras whose volume layers include its layer, so matching the
            // game's base volume layer makes this one visible where that one is
            if (!SingletonBehaviour<PostProcessingManager>.HasInstance) return;
            try
            {
                var baseVol = Traverse.Create(PostProcessingManager.Instance).Field("baseVolume").GetValue<UnityEngine.Rendering.Volume>();
                if (baseVol != null && v.gameObject.layer != baseVol.gameObject.layer) v.gameObject.layer = baseVol.gameObject.layer;
            }
            catch { }
        }

        void UpdateGlows()
        {
            // gathers every ball and player seen this frame; glows whose owner is gone are
            // destroyed below
            var live = new HashSet<Component>();
            foreach (var b in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                if (b == null) continue;
                live.Add(b);
                // ghost balls stay unlit
                Glow(b, new Color(0.4f, 0.95f, 1f), GhostBalls.IsGhost(b) ? 0f : 6f, 7f, Vector3.zero);
            }
            foreach (var p in PlayerInfo.playerInfoPerPlayerGuid.Values)
            {
                if (p == null) continue;
                live.Add(p);
                Glow(p, new Color(1f, 0.88f, 0.7f), 5f, 9f, Vector3.up * 2.2f);
            }
            // iterates a copy of the keys so entries can be removed inside the loop
            foreach (var key in new List<Component>(glows.Keys))
                if (key == null || !live.Contains(key))
                {
                    if (glows[key] != null) UnityEngine.Object.Destroy(glows[key].gameObject);
                    glows.Remove(key);
                }
            var hole = GolfHoleManager.MainHole;
            if (hole != null)
            {
                // a destroyed hole light compares equal to null, so a new one is made on the next
                // night after Restore
                if (holeGlow == null)
                {
                    holeGlow = new GameObject("ChaosModHoleGlow").AddComponent<Light>();
                    holeGlow.type = LightType.Point;
                    holeGlow.color = new Color(1f, 0.3f, 0.25f);
                    holeGlow.range = 14f;
                }
                holeGlow.transform.position = hole.transform.position + Vector3.up * 3f;
                // the hole light fades with the rest of the night
                holeGlow.intensity = 10f * weight;
            }
        }

        /// <summary>
        /// color and range are set only when the light is created; position and intensity follow
        /// the owner and weight every frame, and a destroyed light is replaced
        /// </summary>
        void Glow(Component owner, Color color, float intensity, float range, Vector3 offset)
        {
            Light light;
            if (!glows.TryGetValue(owner, out light) || light == null)
            {
                light = new GameObject("ChaosModGlow").AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = range;
                light.shadows = LightShadows.None;
                glows[owner] = light;
            }
            light.transform.position = owner.transform.position + offset;
            light.intensity = intensity * weight;
        }

        /// <summary>
        /// puts back every saved value, disables the volume for reuse, and destroys all lights the
        /// event created
        /// </summary>
        void Restore()
        {
            saved = false;
            foreach (var pair in suns) if (pair.Key != null) pair.Key.intensity = pair.Value;
            suns.Clear();
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.reflectionIntensity = reflectionIntensity;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.ambientSkyColor = ambientSky;
            RenderSettings.ambientEquatorColor = ambientEquator;
            RenderSettings.ambientGroundColor = ambientGround;
            if (volume != null) volume.enabled = false;
            foreach (var g in glows.Values) if (g != null) UnityEngine.Object.Destroy(g.gameObject);
            glows.Clear();
            if (holeGlow != null) UnityEngine.Object.Destroy(holeGlow.gameObject);
        }

        /// <summary>
        /// restores lighting if the behaviour is removed mid-night, and frees the profile made with
        /// CreateInstance, which is not destroyed with the game object
        /// </summary>
        void OnDestroy()
        {
            if (saved) Restore();
            if (profile != null) UnityEngine.Object.Destroy(profile);
        }
    }
}
