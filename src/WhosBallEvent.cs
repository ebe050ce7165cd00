using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

// Every ball looks exactly the same and you can play any of them. Other
// players' balls are drawn as plain white spheres on your screen, their icon
// is hidden, and swings are allowed at any hittable. A swing that lands on
// someone else's ball is counted as the swinger's stroke.
namespace SuperBattleGolfChaosMod
{
    public class WhosBallEvent : RandomEvent
    {
        public override string Id { get { return "WhosBall"; } }
        public override string Name { get { return "Who's Ball?"; } }
        public override string Banner { get { return "WHO'S BALL?"; } }
        public override string Subtitle { get { return "Every ball looks the same, and you can hit any of them"; } }

        public static bool On;

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    public class WhosBall : MonoBehaviour
    {
        const string ProxyName = "ChaosModPlainBall";
        static Material plain;
        static Mesh sphere;

        // Set by the HitWithGolfSwing patch when somebody else's ball gets hit.
        public static PlayerGolfer PendingHitter;     // whose swing, if it landed
        /// <summary>
        /// A negative value means no stroke is pending.
        /// </summary>
        public static float PendingStroke = -1f;
        // When the local player's own ball last reported a hit while a stroke
        // was pending. If none came, the pending stroke is counted here.
        public static float LastOwnHit = -10f;

        readonly Dictionary<GolfBall, State> states = new Dictionary<GolfBall, State>();
        static readonly AccessTools.FieldRef<GolfBall, WorldspaceIconUi> iconRef =
            AccessTools.FieldRefAccess<GolfBall, WorldspaceIconUi>("worldspaceIcon");

        class State
        {
            public GameObject Proxy;
            public Component Icon;
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        void Update()
        {
            bool on = WhosBallEvent.On && !RandomEvents.OutOfGame();
            // Ending the event also drops a pending stroke, so a hit from just before the end is
            // never counted.
            if (!on) { if (states.Count > 0) Clear(); PendingStroke = -1f; return; }

            // A hit on someone else's ball with no own-ball report shortly
            // after is counted as the swinger's stroke.
            if (PendingStroke > 0f && Time.time - PendingStroke > 0.1f)
            {
                // An own-ball report up to 0.05 s before the swing still cancels it. With a swing
                // at 10.00, a report at 9.97 means no extra stroke, and one at 9.94 means the
                // stroke is counted.
                if (LastOwnHit < PendingStroke - 0.05f) CountStroke(PendingHitter);
                PendingStroke = -1f;
            }

            if (plain == null)
                plain = Wild.Mat(new Color(0.95f, 0.95f, 0.95f), Color.black);
            if (sphere == null)
            {
                // Borrow the mesh of a primitive sphere once.
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere = g.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(g);
            }

            foreach (var ball in Arcade.Balls())
            {
                if (ball == null) continue;
                State st;
                // Entries are kept for balls that have gone and are only emptied by Clear.
                if (!states.TryGetValue(ball, out st)) { st = new State(); states[ball] = st; }

                // Without a SphereCollider the proxy is 0.2 across; otherwise it takes the
                // collider's diameter. The scale is set only when the proxy is made.
                float size = 0.2f;
                if (st.Proxy == null)
                {
                    st.Proxy = new GameObject(ProxyName);
                    // worldPositionStays false puts the proxy at the ball's centre, and it follows
                    // the ball.
                    st.Proxy.transform.SetParent(ball.transform, false);
                    st.Proxy.AddComponent<MeshFilter>().sharedMesh = sphere;
                    st.Proxy.AddComponent<MeshRenderer>().sharedMaterial = plain;
                    var col = ball.GetComponent<SphereCollider>();
                    if (col != null) size = col.radius * 2f;
                    st.Proxy.transform.localScale = Vector3.one * size;
                }

                // Hide every renderer of the ball except the proxy. Egg
                // renderers are left alone, and the proxy stays off for such
                // a ball.
                bool customShape = false;
                foreach (var r in ball.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (r.gameObject.name.StartsWith("ChaosModEgg")) { customShape = true; continue; }
                    if (r.gameObject == st.Proxy) continue;
                    // Renderers that were already off are not recorded, so Clear never turns on
                    // one something else had hidden. After the first pass each renderer is off, so
                    // none is added twice.
                    if (r.forceRenderingOff) continue;
                    r.forceRenderingOff = true;
                    st.Hidden.Add(r);
                }

                // The proxy is hidden along with the ball.
                st.Proxy.SetActive(!ball.IsHidden && !customShape);

                if (st.Icon == null)
                {
                    // If the icon field can't be read, this is tried again on the next frame.
                    try { st.Icon = iconRef(ball); } catch { }
                    if (st.Icon != null) GhostBalls.HiddenUi.Add(st.Icon);
                }
            }
        }

        // Counts a hit on someone else's ball as the hitter's own stroke.
        static void CountStroke(PlayerGolfer hitter)
        {
            if (hitter == null) return;
            try
            {
                var bar = AccessTools.TypeByName("HoleProgressBarUi");
                var inc = bar != null ? AccessTools.Method(bar, "IncrementStrokes") : null;
                // The bar counter is called only if it is static.
                if (inc != null && inc.IsStatic) inc.Invoke(null, null);
                AccessTools.Method(typeof(PlayerGolfer), "OnPlayerHitOwnBall").Invoke(hitter, null);
                // A client tells the server through the command; the host already counted the
                // stroke with the direct call.
                if (!hitter.isServer)
                    AccessTools.Method(typeof(PlayerGolfer), "CmdInformHitOwnBall").Invoke(hitter, null);
                Debug.Log("[ChaosMod] Who's Ball?: someone else's ball counted as your stroke");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Who's Ball? stroke failed: " + e.Message);
            }
        }

        void Clear()
        {
            foreach (var kv in states)
            {
                foreach (var r in kv.Value.Hidden) if (r != null) r.forceRenderingOff = false;
                if (kv.Value.Proxy != null) UnityEngine.Object.Destroy(kv.Value.Proxy);
                if (kv.Value.Icon != null) GhostBalls.HiddenUi.Remove(kv.Value.Icon);
                // Let the egg visuals restore themselves.
                if (kv.Key != null) EggVisuals.Refresh(kv.Key);
            }
            states.Clear();
        }

        void OnDestroy() { Clear(); }
    }

    // Everything counts as hittable by a swing while the event runs.
    [HarmonyPatch(typeof(Hittable), "IsHittableBySwing")]
    static class WhosBallHittablePatch
    {
        [HarmonyPrefix]
        static bool Prefix(ref bool __result)
        {
            if (!WhosBallEvent.On) return true;
            // Returning false skips the original, and every hittable answers true.
            __result = true;
            return false;
        }
    }

    // Notes a local swing that connects with someone else's ball, so the
    // stroke can be counted in WhosBall.Update.
    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwing")]
    static class WhosBallStrokePatch
    {
        [HarmonyPostfix]
        static void Postfix(Hittable __instance, PlayerGolfer hitter)
        {
            if (!WhosBallEvent.On || __instance == null || hitter == null) return;
            if (!hitter.isLocalPlayer) return;
            if (__instance.AsEntity == null || !__instance.AsEntity.IsGolfBall) return;
            // A hit on your own ball is already counted by the game, so nothing is pending.
            if (__instance.AsEntity.AsGolfBall.Owner == hitter) return; // own ball, normal path
            WhosBall.PendingStroke = Time.time;
            WhosBall.PendingHitter = hitter;
        }
    }

    // Records when the local player's own-ball hit is reported while a stroke
    // is pending.
    [HarmonyPatch(typeof(PlayerGolfer), "OnPlayerHitOwnBall")]
    static class WhosBallOwnHitPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerGolfer __instance)
        {
            // Own-ball reports are noted only while a stroke is pending.
            if (__instance != null && __instance.isLocalPlayer && WhosBall.PendingStroke >= 0f)
                WhosBall.LastOwnHit = Time.time;
        }
    }
}
