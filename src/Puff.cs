using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// A little cloud of dust where something appears, vanishes or lands. Local only.
    /// </summary>
    internal static class Puff
    {
        private const float Life = 0.5f;

        /// <summary>
        /// Shared by every puff, since a material is not freed with the object using it.
        /// </summary>
        private static Material dust;

        /// <summary>
        /// A pale see-through ball with no collider at the point, which removes itself after
        /// Life seconds.
        /// </summary>
        public static void At(Vector3 p)
        {
            if (dust == null) dust = Arcade.Glass(new Color(0.8f, 0.75f, 0.65f, 0.5f));
            GameObject go = Arcade.Shape(PrimitiveType.Sphere, null, dust);
            go.name = "ChaosModPuff";
            go.transform.position = p;
            go.transform.localScale = Vector3.one * 1.5f;
            UnityEngine.Object.Destroy(go, Life);
        }
    }
}
