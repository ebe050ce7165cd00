/*
 * Fades a global post-processing volume that darkens, desaturates and blue-tints the picture. The
 * public static Target sets the wanted weight; Update eases the weight toward it, builds the
 * volume the first time the weight rises above zero, keeps its layer matched to the level's base
 * volume, and disables it whenever the weight is back at zero.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuperBattleGolfChaosMod
{
    public class StormSky : MonoBehaviour
    {
        private const float FadeSeconds = 1.5f;

        // The weight is eased toward this value below.
        public static float Target;

        private Volume volume;
        private VolumeProfile profile;
        private float weight;

        private void Update()
        {
            // Moves a full 0 to 1 in 1.5 seconds of unscaled time; at 60 frames a second each
            // frame moves about 0.011.
            weight = Mathf.MoveTowards(weight, Target, Time.unscaledDeltaTime / FadeSeconds);
            if (weight <= 0.0f)
            {
                if (volume != null)
                {
                    volume.enabled = false;
                }

                return;
            }

            if (volume == null && !Build())
            {
                return;
            }

            // Match the layer of the level's own post-processing volume so
            // this volume blends on top of it.
            if (SingletonBehaviour<PostProcessingManager>.HasInstance)
            {
                try
                {
                    // Reads the manager's private baseVolume field by reflection; any failure
                    // leaves the layer unchanged.
                    Volume baseVolume = Traverse.Create(SingletonBehaviour<PostProcessingManager>.Instance)
                        .Field("baseVolume").GetValue<Volume>();
                    if (baseVolume != null && volume.gameObject.layer != baseVolume.gameObject.layer)
                    {
                        volume.gameObject.layer = baseVolume.gameObject.layer;
                    }
                }
                catch
                {
                }
            }

            volume.enabled = true;
            volume.weight = weight;
        }

        private bool Build()
        {
            try
            {
                GameObject host = new GameObject("ChaosModStormSkyVolume");
                host.transform.SetParent(transform, false);

                volume = host.AddComponent<Volume>();
                volume.isGlobal = true;
                volume.priority = 9400.0f;

                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                ColorAdjustments adjust = profile.Add<ColorAdjustments>(true);
                adjust.postExposure.Override(-0.8f);
                adjust.saturation.Override(-25.0f);
                adjust.colorFilter.Override(new Color(0.82f, 0.86f, 1.0f));
                volume.sharedProfile = profile;

                volume.enabled = false;
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] Couldn't set up the storm sky: " + e.Message);
                // Zeroing Target lets the weight ease back to zero, after which Update returns
                // early and stops calling Build.
                Target = 0.0f;
                return false;
            }
        }

        private void OnDestroy()
        {
            if (profile != null)
            {
                // The profile was made with CreateInstance, so it belongs to no scene object and
                // is destroyed here; the volume's host is a child of this object.
                Destroy(profile);
            }
        }
    }
}
