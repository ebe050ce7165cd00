using UnityEngine;

namespace HoleSizeMod
{
    /// <summary>
    /// Finds the golf ball's world radius from the sphere collider of a ball in the scene.
    /// </summary>
    public static class BallRadiusFinder
    {
        /// <summary>
        /// The radius of the first ball with a SphereCollider, times the largest axis of its
        /// world scale. With no such ball it is 0.1 m, the 0.2 m stand-in used elsewhere when a
        /// ball has no collider.
        /// </summary>
        public static float Find()
        {
            foreach (GolfBall ball in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                SphereCollider col = ball.GetComponent<SphereCollider>();
                if (col == null)
                    continue;

                Vector3 lossyScale = col.transform.lossyScale;
                return col.radius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z));
            }

            Debug.LogWarning("[HoleSizeMod] No golf ball with a SphereCollider found; using a 0.1 m ball radius.");
            return 0.1f;
        }
    }
}
