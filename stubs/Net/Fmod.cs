// Stand-in for the FMOD audio engine and its Unity integration: the core system hands out the
// master channel group and DSP effects, which record what is set on them. No sound is made.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE = 30 }
    public enum DSP_TYPE { UNKNOWN, FLANGE = 12 }
    public enum DSP_FLANGE { MIX, DEPTH, RATE }
    public enum CHANNELCONTROL_DSP_INDEX { HEAD = -1, FADER = -2, TAIL = -3 }

    public class DSP
    {
        public DSP_TYPE Type;
        public bool Released;
        public readonly Dictionary<int, float> Parameters = new Dictionary<int, float>();
        public RESULT setParameterFloat(int index, float value) { Parameters[index] = value; return RESULT.OK; }
        public RESULT release() { Released = true; return RESULT.OK; }
    }

    public class ChannelGroup
    {
        public float Pitch = 1f;
        public readonly List<DSP> Dsps = new List<DSP>();
        public RESULT setPitch(float pitch) { Pitch = pitch; return RESULT.OK; }
        public RESULT addDSP(CHANNELCONTROL_DSP_INDEX index, DSP dsp) { Dsps.Insert(0, dsp); return RESULT.OK; }
        public RESULT removeDSP(DSP dsp) { Dsps.Remove(dsp); return RESULT.OK; }
    }

    public class System
    {
        public readonly ChannelGroup Master = new ChannelGroup();
        public RESULT getMasterChannelGroup(out ChannelGroup group) { group = Master; return RESULT.OK; }
        public RESULT createDSPByType(DSP_TYPE type, out DSP dsp) { dsp = new DSP { Type = type }; return RESULT.OK; }
    }
}

namespace FMODUnity
{
    public struct EventReference
    {
        public string Path;
    }

    public static class RuntimeManager
    {
        public static FMOD.System CoreSystem { get; } = new FMOD.System();
        /// <summary>One-shot sounds asked for, with where.</summary>
        public static readonly List<(EventReference sound, Vector3 at)> Played = new List<(EventReference, Vector3)>();
        public static void PlayOneShot(EventReference sound, Vector3 position = default) => Played.Add((sound, position));
    }
}
