/*
 * Defines an event that sets On and calls MeteorShower.HostBegin in Begin, and clears On then
 * calls MeteorShower.HostEnd in End. The meteor work itself happens in MeteorShower.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Meteors hit the course; MeteorShower does the work.
    public class MeteorShowerEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "MeteorShower"; } }
        public override string Name { get { return "Meteor Shower"; } }
        public override string Banner { get { return "METEOR SHOWER!"; } }
        public override string Subtitle { get { return "Look up! Meteors are hitting the course"; } }
        public override void Begin() { On = true; MeteorShower.HostBegin(); }
        public override void End() { On = false; MeteorShower.HostEnd(); }
    }
}
