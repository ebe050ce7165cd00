using System;
using FMOD;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

// "Trippy vision" with ears. The visual part is URP volume components (hue
// shift, lens distortion, chromatic aberration, Panini projection) moved
// slowly with time, plus a camera sway. The audio part works on FMOD's master
// ChannelGroup:
//  - the master pitch wobbles, so everything warps together.
//  - a flange DSP on the master adds a sweeping comb.
namespace SuperBattleGolfChaosMod
{
    public class AmIHighEvent : RandomEvent
    {
        public override string Id { get { return "TrippyVision"; } }
        public override string Name { get { return "Trippy Vision"; } }
        public override string Banner { get { return "TRIPPY VISION!"; } }
        public override string Subtitle { get { return "Everything's swirly and colourful"; } }

        public static bool On;

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    public class AmIHigh : MonoBehaviour
    {
        Volume volume;
        VolumeProfile profile;
        ColorAdjustments color;
        LensDistortion lens;
        ChromaticAberration chroma;
        PaniniProjection panini;
        const float FadeSeconds = 1.5f;
        // How far the effect has faded in, 0 to 1.
        public static float Weight;

        bool tilted;
        Quaternion savedRot;
        float savedFov;
        Camera tiltedCam;

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeforeRender;
            RenderPipelineManager.endCameraRendering += AfterRender;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeRender;
            RenderPipelineManager.endCameraRendering -= AfterRender;
            HighAudio.Stop();
        }

        void Update()
        {
            bool on = AmIHighEvent.On && !RandomEvents.OutOfGame();
            // This uses unscaled time, so the 1.5 s fade is the same under Speedster, Double Time
            // or a pause.
            Weight = Mathf.MoveTowards(Weight, on ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds);

            // Audio is updated before the early return so it ramps down with the visuals and stops
            // at 0.
            HighAudio.Update(Weight);

            // At zero weight the volume is only disabled, and it is rebuilt only if it was never
            // made.
            if (Weight <= 0f) { if (volume != null) volume.enabled = false; return; }
            if (volume == null && !Build()) return;

            Arcade.SyncLayer(volume);
            volume.enabled = true;
            volume.weight = Weight;
            float t = Time.unscaledTime;
            // The hue runs from -180 to 180 and wraps every 360 / 22 ≈ 16.4 s.
            color.hueShift.Override(Mathf.Repeat(t * 22f, 360f) - 180f);
            color.saturation.Override(50f + 15f * Mathf.Sin(t * 0.7f));
            color.contrast.Override(14f);
            // The two sines peak at 0.5 + 0.22 = 0.72, so the clamp only trims the extremes.
            lens.intensity.Override(Mathf.Clamp(0.5f * Mathf.Sin(t * 0.85f) + 0.22f * Mathf.Sin(t * 2.3f + 1.0f), -0.72f, 0.72f));
            // These multipliers stay between 0.2 and 1.0.
            lens.xMultiplier.Override(Mathf.Clamp01(0.6f + 0.4f * Mathf.Sin(t * 0.55f)));
            lens.yMultiplier.Override(Mathf.Clamp01(0.6f + 0.4f * Mathf.Cos(t * 0.47f + 0.5f)));
            // The centre drifts within 0.41 to 0.59 on each axis.
            lens.center.Override(new Vector2(0.5f + 0.09f * Mathf.Sin(t * 0.8f), 0.5f + 0.09f * Mathf.Cos(t * 0.65f)));
            // Panini distance swings from 0.05 to 0.65.
            panini.distance.Override(0.35f + 0.3f * Mathf.Sin(t * 0.6f + 2.0f));
            chroma.intensity.Override(0.6f + 0.3f * Mathf.Sin(t * 1.2f));
        }

        // Render-level camera swing, applied only to the game camera.
        // BeforeRender/AfterRender run around that camera's own render, so
        // the swing is added on top of whatever the camera is doing and then
        // taken off again.
        void BeforeRender(ScriptableRenderContext ctx, Camera cam)
        {
            // Only the game camera is swayed; other cameras render untouched.
            if (Weight <= 0f || cam == null || cam != GameManager.Camera) return;
            float t = Time.unscaledTime;
            savedRot = cam.transform.rotation;
            savedFov = cam.fieldOfView;
            // Yaw sways up to about nine degrees; pitch and roll only a little.
            float yaw = (7f * Mathf.Sin(t * 0.7f) + 2.5f * Mathf.Sin(t * 1.9f)) * Weight;
            float pitch = 1.5f * Mathf.Sin(t * 1.1f + 1.0f) * Weight;
            float roll = 1.5f * Mathf.Sin(t * 0.9f + 2.0f) * Weight;
            // Multiplying on the right turns in camera space. Euler takes x, y, z, so pitch turns
            // about local x, yaw about y and roll about z.
            cam.transform.rotation = savedRot * Quaternion.Euler(pitch, yaw, roll);
            // Field of view moves ±7 degrees at full weight and stays within 20 to 120.
            cam.fieldOfView = Mathf.Clamp(savedFov + 7f * Mathf.Sin(t * 0.8f) * Weight, 20f, 120f);
            // The camera is remembered so AfterRender restores only the one that was changed.
            tilted = true; tiltedCam = cam;
        }

        void AfterRender(ScriptableRenderContext ctx, Camera cam)
        {
            // Restoring after each render keeps the sway from building up frame after frame.
            if (!tilted || cam != tiltedCam) return;
            cam.transform.rotation = savedRot;
            cam.fieldOfView = savedFov;
            tilted = false;
        }

        bool Build()
        {
            try
            {
                GameObject o = new GameObject("ChaosModAmIHighVolume");
                o.transform.SetParent(transform, false);
                volume = o.AddComponent<Volume>();
                volume.isGlobal = true;
                // The high priority lets this global volume win over the game's own volumes.
                volume.priority = 9600f;

                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                color = profile.Add<ColorAdjustments>(true);
                lens = profile.Add<LensDistortion>(true);
                lens.scale.Override(1.18f);
                chroma = profile.Add<ChromaticAberration>(true);
                panini = profile.Add<PaniniProjection>(true);
                // Panini crop-to-fit scales the image so no empty border shows.
                panini.cropToFit.Override(1f);
                volume.sharedProfile = profile;
                // Update enables the volume once the weight is above zero.
                volume.enabled = false;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Couldn't set up Trippy Vision: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A profile from CreateInstance isn't destroyed with the GameObject, so it is destroyed
        /// here.
        /// </summary>
        void OnDestroy() { if (profile != null) UnityEngine.Object.Destroy(profile); }
    }

    // The audio effect on the master group, driven by the Weight ramp. It is
    // also stopped in OnDisable so no flange or pitch is left on the master
    // group if the behaviour goes away mid-trip.
    static class HighAudio
    {
        static bool active;
        static FMOD.DSP flange;
        static bool hasFlange;
        static bool failed;

        public static void Update(float weight)
        {
            // After one exception audio stays off for the rest of the session.
            if (failed) return;
            if (weight <= 0f) { if (active) Stop(); return; }
            try
            {
                ChannelGroup master;
                // If the master group can't be fetched, active stays false and setup is tried
                // again next frame.
                if (RuntimeManager.CoreSystem.getMasterChannelGroup(out master) != FMOD.RESULT.OK) return;
                if (!active)
                {
                    // If the flange can't be made, active is still set so the pitch wobble runs,
                    // and the flange is not tried again until Stop.
                    if (RuntimeManager.CoreSystem.createDSPByType(DSP_TYPE.FLANGE, out flange) == FMOD.RESULT.OK)
                    {
                        flange.setParameterFloat((int)FMOD.DSP_FLANGE.MIX, 65f);
                        flange.setParameterFloat((int)FMOD.DSP_FLANGE.DEPTH, 0.9f);
                        flange.setParameterFloat((int)FMOD.DSP_FLANGE.RATE, 0.35f);
                        // The flange is added at the head of the master group's DSP chain.
                        hasFlange = master.addDSP(CHANNELCONTROL_DSP_INDEX.HEAD, flange) == FMOD.RESULT.OK;
                    }
                    active = true;
                }
                float t = UnityEngine.Time.unscaledTime;
                // A slow wow plus a faster fluttery one.
                float wobble = 0.22f * Mathf.Sin(t * 1.6f) + 0.07f * Mathf.Sin(t * 4.7f + 1f);
                master.setPitch(1f + wobble * weight);
                // The mix follows the fade, for example 32.5 at half weight.
                if (hasFlange) flange.setParameterFloat((int)FMOD.DSP_FLANGE.MIX, 65f * weight);
            }
            catch (Exception e)
            {
                failed = true; // never retry per frame; the visuals still work
                Debug.LogWarning("[ChaosMod] Trippy Vision audio failed: " + e.Message);
            }
        }

        public static void Stop()
        {
            if (!active) return;
            // active is cleared first, so a Stop that throws isn't repeated.
            active = false;
            try
            {
                ChannelGroup master;
                if (RuntimeManager.CoreSystem.getMasterChannelGroup(out master) == FMOD.RESULT.OK)
                {
                    master.setPitch(1f);
                    if (hasFlange) master.removeDSP(flange);
                }
                // The flange is released only after it is taken off the master group.
                if (hasFlange) flange.release();
            }
            catch { }
            // This is cleared even if release threw, so the next start makes a new flange.
            hasFlange = false;
        }
    }
}
