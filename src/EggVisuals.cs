using System.Collections.Generic;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Random Event: Egged.
    ///
    /// Each ball's visual is swapped for a stretched copy, so the ball looks
    /// like an egg and appears to roll as one. This is cosmetic: the true
    /// collider stays spherical, which keeps the event fair. The wobble and
    /// the bounces come from the patches in EggBounce.
    /// </summary>
    public class EggedEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "Egged"; } }
        public override string Name { get { return "Egged"; } }
        public override string Banner { get { return "EGGED!"; } }
        public override string Subtitle { get { return "Balls are eggs: they wobble and bounce funny"; } }

        public override void Begin() { On = true; }
        public override void End()
        {
            On = false;
            EggRollPatch.Clear();
        }
    }

    /// <summary>
    /// Holds a squashed proxy for each mesh the game draws inside a ball. Which
    /// meshes are shown can change, so the live set is scanned every frame
    /// instead of being cached at spawn. The true meshes are kept, only forced
    /// off, and each proxy is parented under its true mesh.
    /// </summary>
    public class EggVisuals : MonoBehaviour
    {
        /// <summary>
        /// Narrower on two axes and taller on one: a ball of radius 1 draws as 0.78 by 1.45 by
        /// 0.78.
        /// </summary>
        static readonly Vector3 EggShape = new Vector3(0.78f, 1.45f, 0.78f);
        /// <summary>
        /// Proxies carry this name so the child scan never makes a proxy of a proxy.
        /// </summary>
        const string ProxyName = "ChaosModEgg";
        static readonly Dictionary<GolfBall, Egg> eggs = new Dictionary<GolfBall, Egg>();

        class Egg
        {
            public readonly Dictionary<MeshRenderer, MeshRenderer> Proxies =
                new Dictionary<MeshRenderer, MeshRenderer>();
            public Quaternion Spin = Quaternion.identity;
            public float Radius = 0.1f;
        }

        /// <summary>
        /// Forces the true mesh off and the proxy on right away instead of
        /// waiting for the next LateUpdate.
        /// </summary>
        public static void Refresh(GolfBall b)
        {
            if (b == null || !eggs.TryGetValue(b, out Egg e)) return;
            foreach (KeyValuePair<MeshRenderer, MeshRenderer> kv in e.Proxies)
            {
                if (kv.Key != null) kv.Key.forceRenderingOff = true;
                if (kv.Value != null) kv.Value.forceRenderingOff = false;
            }
        }

        void LateUpdate()
        {
            if (!EggedEvent.On || RandomEvents.OutOfGame())
            {
                if (eggs.Count > 0)
                {
                    foreach (KeyValuePair<GolfBall, Egg> kv in eggs) Remove(kv.Key, kv.Value);
                    eggs.Clear();
                }
                return;
            }

            var seen = new HashSet<GolfBall>();
            foreach (GolfBall b in FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                if (b == null) continue;
                seen.Add(b);
                if (!eggs.TryGetValue(b, out Egg e))
                {
                    e = new Egg();
                    var col = b.GetComponent<SphereCollider>();
                    // Radius in world units, floored at 0.02 so the spin rate below stays finite
                    // for a tiny or scaled-down ball.
                    if (col != null) e.Radius = Mathf.Max(0.02f, col.radius * Mathf.Abs(b.transform.lossyScale.x));
                    eggs[b] = e;
                }
                UpdateEgg(b, e);
            }

            var gone = new List<GolfBall>(eggs.Keys);
            foreach (GolfBall b in gone)
            {
                if (b == null || !seen.Contains(b))
                {
                    Remove(b, eggs[b]);
                    eggs.Remove(b);
                }
            }
        }

        static void UpdateEgg(GolfBall b, Egg e)
        {
            Rigidbody rb = b.AsEntity != null ? b.AsEntity.Rigidbody : null;
            if (rb != null)
            {
                Vector3 v = rb.linearVelocity;
                // The roll axis lies flat and across the motion; a purely vertical velocity gives
                // no axis and no spin.
                Vector3 axis = Vector3.Cross(Vector3.up, v);
                float speed = v.magnitude;
                if (axis.sqrMagnitude > 0.0001f && speed > 0.05f)
                {
                    // Half the true rolling rate on the true radius: sells the
                    // roll without the egg blurring at high speed.
                    e.Spin = Quaternion.AngleAxis(speed / e.Radius * Mathf.Rad2Deg * Time.deltaTime * 0.5f, axis.normalized) * e.Spin;
                }
            }

            bool ghost = GhostBalls.IsGhost(b);
            foreach (MeshRenderer r in b.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || r.gameObject.name == ProxyName) continue;
                // Each true mesh gets one proxy, made the first time it is seen.
                if (e.Proxies.ContainsKey(r)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                var go = new GameObject(ProxyName);
                go.layer = r.gameObject.layer;
                go.transform.SetParent(r.transform, false);
                go.transform.localScale = EggShape;
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var proxy = go.AddComponent<MeshRenderer>();
                // Shared materials are reused, never copied, so a proxy adds no material
                // instances.
                proxy.sharedMaterials = r.sharedMaterials;
                proxy.shadowCastingMode = r.shadowCastingMode;
                proxy.receiveShadows = r.receiveShadows;
                // A proxy made while the ball is a ghost starts hidden like
                // the rest of it.
                proxy.forceRenderingOff = ghost;
                e.Proxies[r] = proxy;
            }

            List<MeshRenderer> dead = null;
            foreach (KeyValuePair<MeshRenderer, MeshRenderer> kv in e.Proxies)
            {
                MeshRenderer r = kv.Key;
                MeshRenderer proxy = kv.Value;
                if (r == null || proxy == null)
                {
                    // If the true mesh is gone the proxy is destroyed; if the proxy was destroyed
                    // elsewhere, the next scan builds a new one.
                    if (proxy != null) Destroy(proxy.gameObject);
                    (dead ?? (dead = new List<MeshRenderer>())).Add(r);
                    continue;
                }
                r.forceRenderingOff = true;
                // Follows the true mesh's visibility, because the true mesh is forced off and
                // cannot show it.
                proxy.enabled = r.enabled && r.gameObject.activeInHierarchy;
                // A material swap made by the game reaches the proxy, checked through the first
                // material only.
                if (proxy.sharedMaterial != r.sharedMaterial) proxy.sharedMaterials = r.sharedMaterials;
                // World rotation, so the egg shows its own roll whatever the
                // parent's rotation is.
                proxy.transform.rotation = e.Spin;
            }
            if (dead != null)
            {
                foreach (MeshRenderer r in dead) e.Proxies.Remove(r);
            }
        }

        static void Remove(GolfBall b, Egg e)
        {
            bool ghost = b != null && GhostBalls.IsGhost(b);
            foreach (KeyValuePair<MeshRenderer, MeshRenderer> kv in e.Proxies)
            {
                if (kv.Value != null) Destroy(kv.Value.gameObject);
                // A ball still ghosted must stay invisible once its proxy is gone; otherwise the
                // true mesh shows again.
                if (kv.Key != null) kv.Key.forceRenderingOff = ghost;
            }
            e.Proxies.Clear();
        }

        void OnDestroy()
        {
            foreach (KeyValuePair<GolfBall, Egg> kv in eggs) Remove(kv.Key, kv.Value);
            eggs.Clear();
        }
    }
}
