/*
 * Starts each event of the Other group by name through World.StartEvent in a hosted match where no
 * event is rolled automatically. It then checks the event's effect on physics, the HUD, the state
 * shared through the lobby, the score rows and smoke-bomb cloaking. The helpers at the bottom set
 * up each case. PickNext seeds Unity's Random to fix the next pick, AsGuest switches this single
 * machine into the guest's role and back, Swing and Ko call the game's own swing and knockout
 * code, and Set and Of write and read CourseManager's per-player rows. Any test that plays the
 * guest switches back in a finally block.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ChaosMod.Tests
{
    /// <summary>The Other events, each started through the scheduler's StartEvent in the hosted match.</summary>
    public class OtherEventTests
    {
        [Fact]
        public void ErrorRunsItsHiddenEventUnderItsOwnName()
        {
            Host();
            var gravity = Physics.gravity;
            // Error is given LowGravity as its hidden event, so the hidden effect can be measured
            // directly.
            RandomEvents.Error.Hidden = RandomEvents.Find("LowGravity");
            var error = World.StartEvent("Error");
            Engine.Step();
            // Gravity drops to 0.35 of its starting value, while the HUD timer names ERROR with 30
            // seconds rather than the hidden event.
            Assert.Equal(gravity * 0.35f, Physics.gravity);
            Assert.Equal("ERROR  30s", Hud("Timer"));

            RunOut(error);
            Assert.Equal(gravity, Physics.gravity);
            // Once Error ends, gravity is back and Hidden has been cleared.
            Assert.Null(RandomEvents.Error.Hidden);
        }

        [Fact]
        public void HotPotatoOverchargedSwingPassesItAndItBlowsUpItsHolderAtTheEnd()
        {
            Host();
            // Seeds Random so the host gets the potato.
            PickNext(Match.Local);
            var potato = World.StartEvent("HotPotato");
            // Potato returns the on flag and the holder's guid: "1" means a potato is live.
            Assert.Equal(new[] { "1", Match.HostGuid.ToString() }, Potato());

            Swing(Match.Local, 1f);       // a full swing is no overcharge
            Engine.Run(1f);
            Assert.Equal(Match.HostGuid.ToString(), Potato()[1]);
            Swing(Match.Local, 1.2f);     // thrown at the nearest rival
            // The throw takes time to arrive, so the holder is polled for up to two seconds until
            // it becomes the guest.
            Assert.True(World.RunUntil(() => Potato()[1] == Match.GuestGuid.ToString(), 2f));

            // When the timer runs out, the guest holding the potato takes a Rocket hit and is
            // eliminated with the ChaosMod reason, the host is spared, and the shared state resets
            // to "0", "0".
            RunOut(potato);
            Engine.Run(1f);
            Assert.Contains(Match.Other.GetComponent<Hittable>().ItemHits, h => h.itemType == ItemType.Rocket);
            Assert.Equal(EliminationReason.ChaosMod, Match.Other.AsGolfer.EliminationReason);
            Assert.False(Match.Local.AsGolfer.IsEliminated);
            Assert.Equal(new[] { "0", "0" }, Potato());
        }

        [Fact]
        public void HotPotatoGuestThrowsThroughTheLobbyAndANewHoleDefusesIt()
        {
            Host();
            PickNext(Match.Other);
            World.StartEvent("HotPotato");
            try
            {
                // The swing is made while this machine plays the guest, so the throw has to travel
                // through the lobby data before the host acts on it.
                AsGuest(true);
                Engine.Step();            // the guest reads that it holds the potato
                Swing(Match.Other, 1.2f);
            }
            finally { AsGuest(false); }
            // Back as host, the thrown potato reaches the host within two seconds.
            Assert.True(World.RunUntil(() => Potato()[1] == Match.HostGuid.ToString(), 2f));

            int hole = CourseManager.CurrentHoleGlobalIndex;
            try
            {
                // Raising the hole index is seen as a new hole, which clears the potato without an
                // explosion. The finally block puts the index back so later steps return to the
                // first hole.
                CourseManager.CurrentHoleGlobalIndex = hole + 1;
                Engine.Run(2f);
            }
            finally { CourseManager.CurrentHoleGlobalIndex = hole; }
            Assert.Equal(new[] { "0", "0" }, Potato());
            Assert.False(World.Logged("Hot Potato blew up"));
            Assert.False(Match.Local.AsGolfer.IsEliminated);

            // In the next round the guest's old throw, still in the lobby, launches nothing.
            Engine.Step();                // back on the first hole
            // The guest gets the potato again. After two seconds it still holds it, so the old
            // throw left in the lobby moved nothing.
            PickNext(Match.Other);
            World.StartEvent("HotPotato");
            Engine.Run(2f);
            Assert.Equal(new[] { "1", Match.GuestGuid.ToString() }, Potato());
        }

        [Fact]
        public void HuntingGroundsCloaksTheHunterOnTheHuntersMachineOnly()
        {
            Host();
            PickNext(Match.Other);
            var hunt = World.StartEvent("HuntingGrounds");
            Engine.Run(0.5f);
            // The host writes the chosen hunter's guid under the shared key. Because the hunter is
            // the guest, the host is not the hunter and neither player is cloaked on the host's
            // machine.
            Assert.Equal(Match.GuestGuid.ToString(), LobbySync.ReadShared(HuntingGroundsEvent.Key));
            Assert.False(HuntingGrounds.LocalIsHunter);
            Assert.False(Match.Local.IsSmokeBombInvisibilityActive);
            Assert.False(Match.Other.IsSmokeBombInvisibilityActive);
            try
            {
                AsGuest(true);
                // With the host-side value cleared, the guest can only learn that it is the hunter
                // from the shared key the host wrote.
                HuntingGroundsEvent.HostValue = "";   // the guest's machine picked no hunter
                Engine.Run(0.5f);
                Assert.True(HuntingGrounds.LocalIsHunter);
                // Only the hunter is cloaked, and only on the hunter's own machine.
                Assert.True(Match.Other.IsSmokeBombInvisibilityActive);
                Assert.False(Match.Local.IsSmokeBombInvisibilityActive);

                RunOut(hunt);
                // One step after the event ends, the hunter's flag and the cloak are gone.
                Engine.Step();
                Assert.False(HuntingGrounds.LocalIsHunter);
                Assert.False(Match.Other.IsSmokeBombInvisibilityActive);
            }
            finally { AsGuest(false); }
        }

        [Fact]
        public void HideAndSeekHandsTheHuntersCloakToHuntingGroundsWhichDropsIt()
        {
            Host();
            var hide = World.StartEvent("HideAndSeek");
            // Hide and Seek has cloaked the host for five seconds when Hunting Grounds starts with
            // the host as hunter. Ending Hide and Seek must then leave the cloak on, because
            // Hunting Grounds now holds it.
            Engine.Run(5f, 2);
            PickNext(Match.Local);
            var hunt = World.StartEvent("HuntingGrounds");
            RunOut(hide);
            Assert.True(HuntingGrounds.LocalIsHunter);
            Assert.True(Match.Local.IsSmokeBombInvisibilityActive);

            // The cloak drops only when Hunting Grounds also ends.
            RunOut(hunt);
            Engine.Step();
            Assert.False(Match.Local.IsSmokeBombInvisibilityActive);
        }

        [Fact]
        public void ExtraStrokeGivesTheTrailingPlayerFreeShots()
        {
            Host();
            // The host leads with 50 and the guest trails with 0. Set zeroes both strokes counts,
            // so the stroke checks start from 0.
            Set(Match.Local, 50);
            Set(Match.Other, 0);
            World.StartEvent("ExtraStroke");
            // Four hits by the trailing guest leave one stroke, so three were free. The leader's
            // single hit counts at once.
            for (int i = 0; i < 4; i++) CourseManager.OnServerPlayerHitOwnBall(Match.Other.AsGolfer);
            CourseManager.OnServerPlayerHitOwnBall(Match.Local.AsGolfer);
            Assert.Equal(1, Of(Match.Other).matchStrokes);   // last place: three free, the fourth counts
            Assert.Equal(1, Of(Match.Local).matchStrokes);   // the leader pays
        }

        [Fact]
        public void LuckyHoleMakesTheTrailingPlayersNextScoreAHoleInOne()
        {
            Host();
            // Set makes the host's strokes 3 (course 13) and the guest's 4 (course 14).
            Set(Match.Local, 50, 3);
            Set(Match.Other, 0, 4);
            World.StartEvent("LuckyHole");
            CourseManager.InformPlayerScoredInternal(Match.Other.AsGolfer, 10);
            CourseManager.InformPlayerScoredInternal(Match.Local.AsGolfer, 10);
            // The trailing guest's hole counts as one stroke: matchStrokes goes from 4 to 1, and
            // courseStrokes drops by the same 3, from 14 to 11. The leader's 3 are untouched.
            Assert.Equal((1, 11), (Of(Match.Other).matchStrokes, Of(Match.Other).courseStrokes));
            Assert.Equal(3, Of(Match.Local).matchStrokes);

            // Strokes are reset to 4 and a second score keeps them at 4, showing the bonus is used
            // up after one score.
            Set(Match.Other, 0, 4);       // once only
            CourseManager.InformPlayerScoredInternal(Match.Other.AsGolfer, 10);
            Assert.Equal(4, Of(Match.Other).matchStrokes);
        }

        [Fact]
        public void DoublePointsDoublesTheLastPlayersNextScore()
        {
            Host();
            Set(Match.Local, 50);
            Set(Match.Other, 0);
            World.StartEvent("DoublePoints");
            CourseManager.InformPlayerScoredInternal(Match.Other.AsGolfer, 10);
            CourseManager.InformPlayerScoredInternal(Match.Local.AsGolfer, 10);
            // The trailing guest's 10 is doubled, 0 + 20 = 20, while the leader gets the plain 10,
            // 50 + 10 = 60. The popup reports 10.
            Assert.Equal(20, Of(Match.Other).matchScore);
            Assert.Equal(60, Of(Match.Local).matchScore);
            Assert.Contains((PlayerTextPopupType.ScoreChange, 10), Match.Other.PopUps);

            // A second score adds only 10, from 20 to 30.
            CourseManager.InformPlayerScoredInternal(Match.Other.AsGolfer, 10);   // once only
            Assert.Equal(30, Of(Match.Other).matchScore);
        }

        [Fact]
        public void BountyPaysForKnockingOutTheLeader()
        {
            Host();
            Set(Match.Local, 50);
            Set(Match.Other, 0);
            World.StartEvent("Bounty");
            Engine.Step();
            Assert.Equal("You're the leader. Everyone's after you", Hud("Subtitle"));
            // Knocking out the leader (the host at 50) pays the guest 40, taking it from 0 to 40.
            // The guest is not the leader, so knocking it out pays the host nothing and the host
            // stays at 50.
            Ko(Match.Local, Match.Other);
            Ko(Match.Other, Match.Local);     // not the leader
            Assert.Equal(40, Of(Match.Other).courseScore);
            Assert.Equal(50, Of(Match.Local).courseScore);
        }

        [Fact]
        public void DodgeBallPaysForABallKnockoutOncePerSecond()
        {
            Host();
            World.StartEvent("DodgeBall");
            // The first ball knockout pays the host 30. The bounce within the same second and the
            // knockout that is not by ball pay nothing.
            Ko(Match.Other, Match.Local, KnockoutType.GolfBall);
            Ko(Match.Other, Match.Local, KnockoutType.GolfBallBounce);   // the same knockout
            Ko(Match.Local, Match.Other);                                // not by ball
            Assert.Equal(30, Of(Match.Local).courseScore);
            Assert.Equal(0, Of(Match.Other).courseScore);
            // After 1.1 seconds the window is over, so a ball impact pays again: 30 + 30 = 60.
            Engine.Run(1.1f);
            Ko(Match.Other, Match.Local, KnockoutType.GolfBallImpact);
            Assert.Equal(60, Of(Match.Local).courseScore);
        }

        [Fact]
        public void HideAndSeekCloaksTheLocalPlayerAndPaysForKnockouts()
        {
            Host();
            var hide = World.StartEvent("HideAndSeek");
            Engine.Step();
            Assert.True(Match.Local.IsSmokeBombInvisibilityActive);
            Assert.False(Match.Other.IsSmokeBombInvisibilityActive);
            // A knockout of the cloaked host pays the guest 20. The guest's knockout of itself
            // pays nothing, so the total stays at 20.
            Ko(Match.Local, Match.Other);
            Ko(Match.Other, Match.Other);     // self-inflicted
            Assert.Equal(20, Of(Match.Other).courseScore);

            RunOut(hide);
            Engine.Step();
            Assert.False(Match.Local.IsSmokeBombInvisibilityActive);
        }

        /// <summary>Hosts a match whose scheduler rolls nothing by itself, and runs a second (past
        /// the one-second knockout window of an earlier test).</summary>
        static void Host()
        {
            World.Host();
            // With every event's Enabled entry off, the scheduler adds no events of its own
            // between the ones the tests start.
            foreach (var e in RandomEvents.All) e.Enabled.Value = false;
            Engine.Run(1f);
        }

        /// <summary>Runs the clock on, in big steps, until the event is over.</summary>
        static void RunOut(RandomEvent e)
        {
            // Takes at most 70 half-second steps, 35 seconds in all, and stops as soon as
            // IsRunning reports the event is over.
            for (int i = 0; i < 70 && RandomEvents.IsRunning(e); i++) Engine.Step(0.5f);
        }

        /// <summary>Seeds Random so the host's next pick among the players is p.</summary>
        static void PickNext(PlayerInfo p)
        {
            var all = PlayerInfo.playerInfoPerPlayerGuid.Values.ToList();
            int seed = 0;
            // Tries seeds 1, 2, 3 and so on until the first Random.Range over the player list
            // lands on p, then re-seeds with that seed so the next draw repeats it. For example,
            // with two players, if seed 1 draws index 0 but p is at index 1, seed 2 is tried next.
            do Random.InitState(++seed); while (all[Random.Range(0, all.Count)] != p);
            Random.InitState(seed);
        }

        /// <summary>Makes this machine the guest's (a client of the modded host), or the host's again.</summary>
        static void AsGuest(bool guest)
        {
            // Clearing NetworkServer.active and swapping the lobby user id and the local-player
            // flags puts the machine on the client side. RefreshNow is called so lobby data is
            // read again under the new identity.
            NetworkServer.active = !guest;
            BEosLobby.CurrentUserId = guest ? Match.GuestUser : Match.HostUser;
            Match.Local.netIdentity.isLocalPlayer = !guest;
            Match.Other.netIdentity.isLocalPlayer = guest;
            LobbySync.RefreshNow();
        }

        static void Swing(PlayerInfo p, float charge)
        {
            p.AsGolfer.SwingNormalizedCharge = charge;
            // The method is not public, so it is called by reflection through Harmony's
            // AccessTools. A charge above 1 is an overcharge.
            AccessTools.Method(typeof(PlayerGolfer), "ReleaseSwingChargeInternal").Invoke(p.AsGolfer, null);
        }

        /// <summary>The shared potato state: whether it is on, and its holder.</summary>
        static string[] Potato() => LobbySync.ReadShared("chaosmod_potato").Split('|').Skip(2).Take(2).ToArray();

        /// <summary>
        /// Includes inactive Text objects and takes the first with the given name. First throws if
        /// none matches.
        /// </summary>
        static string Hud(string name) => World.Plugins.GetComponentsInChildren<Text>(true).First(t => t.name == name).text;

        static void Ko(PlayerInfo victim, PlayerInfo by, KnockoutType type = KnockoutType.None)
        {
            bool blocked = false, out_ = false;
            // The flag is cleared first so the same victim can be knocked out again within one
            // test, as in the DodgeBall checks.
            victim.Movement.IsKnockedOutOrRecovering = false;
            victim.Movement.TryKnockOut(by, type, false, Vector3.zero, 0f, Vector3.zero, ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false, true, ref blocked, ref out_);
        }

        static CourseManager.PlayerState Of(PlayerInfo p) => CourseManager.PlayerStates.Find(s => s.playerGuid == p.PlayerId.Guid);

        static void Set(PlayerInfo p, int score, int strokes = 0)
        {
            int i = CourseManager.PlayerStates.FindIndex(s => s.playerGuid == p.PlayerId.Guid);
            // Replaces the whole row, with courseStrokes set ten above matchStrokes: strokes 4
            // gives 14, which the LuckyHole figures rely on.
            CourseManager.PlayerStates[i] = new CourseManager.PlayerState { playerGuid = p.PlayerId.Guid, matchScore = score, courseScore = score, matchStrokes = strokes, courseStrokes = strokes + 10 };
        }
    }
}
