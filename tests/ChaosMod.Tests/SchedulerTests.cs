/*
 * Tests the random-event scheduler as host and as client. Helpers choose which events are enabled,
 * fill its private recent list, and advance time in coarse frames. Each test then checks what
 * started, what went into the lobby's chaosmod_event attribute, what the banner showed and when
 * events were cleared. BecomeClient and BackToHost move the same match between the guest and host
 * roles by switching the current user and NetworkServer.active, then making LobbySync poll again.
 * Every test that calls BecomeClient restores the host in a finally, so the next test starts
 * hosted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace ChaosMod.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// Enables exactly the listed ids and disables the rest, with a 10 s interval. Called with
        /// no ids it turns every event off, so no new roll can start while a running event plays
        /// out.
        /// </summary>
        static void Only(params string[] ids)
        {
            RandomEvents.Interval.Value = 10;
            foreach (var e in RandomEvents.All) e.Enabled.Value = ids.Contains(e.Id);
        }

        static void Recent(params string[] ids)
        {
            // Reads the private static recent list through reflection and replaces its contents,
            // which lets a test force the pick order. The cast throws if that field's type
            // changes.
            var recent = (List<string>)AccessTools.Field(typeof(RandomEvents), "recent").GetValue(null);
            recent.Clear();
            recent.AddRange(ids);
        }

        /// <summary>
        /// Indexing throws if the host has never published an event. The value ends with the event
        /// id, or with error&gt;victim for a hidden event.
        /// </summary>
        static string Published => Match.Lobby.Attributes["chaosmod_event"].StringValue;
        /// <summary>
        /// Counts only the log lines that announce a start, so a refreshed or skipped start does
        /// not raise it.
        /// </summary>
        static int Started => Debug.Lines.Count(l => l.Contains("] Random event: "));

        // Coarse frames: the scheduler only compares times.
        static void Wait(float seconds) => Engine.Run(seconds, 2);

        /// <summary>
        /// Waits just past one 10 s interval (the one Only sets) and reports whether the expected
        /// event started.
        /// </summary>
        static bool Roll(Func<bool> started) { Wait(10.5f); return started(); }

        static void BecomeClient()
        {
            // Polls once under the host identity, then switches to the guest user, drops server
            // status and polls again, so CurrentRole is worked out as a client.
            LobbySync.RefreshNow();
            BEosLobby.CurrentUserId = Match.GuestUser;
            NetworkServer.active = false;
            LobbySync.RefreshNow();
        }

        static void BackToHost()
        {
            // Also restores the match scene, because some tests switch to a menu scene before
            // BecomeClient.
            SceneManager.SetActiveSceneName(Match.Scene);
            BEosLobby.CurrentUserId = Match.HostUser;
            NetworkServer.active = true;
            LobbySync.RefreshNow();
        }

        [Fact]
        public void HostStartsAnEnabledEventEachIntervalPublishesAndShowsItAndEndsItAfter30s()
        {
            World.Host();
            Only("Huh");
            // The first roll comes at 10 s: nothing is on at 9 s and Huh is on at 10.5 s.
            Wait(9f);
            Assert.False(HuhEvent.On);
            Wait(1.5f);
            Assert.True(HuhEvent.On);
            Assert.EndsWith("|Huh", Published);
            var ui = Traverse.Create(World.Plugins.GetComponent<RandomEvents>());
            Text banner = ui.Field<Text>("bannerText").Value, sub = ui.Field<Text>("subtitleText").Value, timer = ui.Field<Text>("timerText").Value;
            Assert.True(banner.gameObject.activeSelf && timer.gameObject.activeSelf);
            Assert.Equal("HUH?", banner.text);
            Assert.Equal("Your movement controls are reversed for 30 seconds", sub.text);
            Assert.Equal("HUH?  30s", timer.text);
            // The banner hides within a few seconds while the timer text stays visible.
            Wait(3.5f);
            Assert.False(banner.gameObject.activeSelf);

            // With everything disabled no roll replaces Huh. Huh started between 9 and 10.5 s, so
            // at 39 s it has run 28.5 to 30 s and is still on; two seconds later it is past 30 s
            // and ends.
            Only();
            Wait(25f);
            Assert.True(HuhEvent.On);
            Wait(2f);
            Assert.False(HuhEvent.On);
            Assert.True(World.Logged("Random event over: HUH?"));
            Assert.False(timer.gameObject.activeSelf);
        }

        [Fact]
        public void PickPrefersEventsNotRecentThenTheLeastRecentAndNeverADisabledOne()
        {
            World.Host();
            Only("Huh", "Tipsy", "LookOverThere");
            Recent("Huh", "Tipsy");
            // Huh and Tipsy are recent, so LookOverThere, the only enabled event that is not
            // recent, is picked.
            Assert.True(Roll(() => LookOverThereEvent.On));
            Assert.False(HuhEvent.On || TipsyEvent.On);
            // Every enabled idle event is recent now; the ~47 disabled fresh ones stay out.
            Assert.True(Roll(() => HuhEvent.On));
            // Huh comes before Tipsy in the seeded list, so it counts as the least recent and
            // wins. LookOverThere is still running and cannot be picked.
            Assert.False(TipsyEvent.On);
            // One start per roll: two rolls give two start lines.
            Assert.Equal(2, Started);
        }

        [Fact]
        public void ErrorHidesAVictimIsPublishedWithItAndEndsIt()
        {
            World.Host();
            Only("Error");
            // Error alone never starts, because it has no other enabled event to hide.
            Assert.False(Roll(() => RandomEvents.IsRunning(RandomEvents.Error)));

            Only("Error", "Huh");
            Recent("Huh");
            // Huh is recent, but it is the only possible victim, so Error starts and runs Huh
            // hidden.
            Assert.True(Roll(() => RandomEvents.IsRunning(RandomEvents.Error)));
            Assert.True(HuhEvent.On);
            // The victim's effect is on, yet only Error counts as running.
            Assert.False(RandomEvents.IsRunning(RandomEvents.Find("Huh")));
            Assert.EndsWith("|Error>Huh", Published);
            Assert.True(World.Logged("Error is secretly: HUH?"));
            // The hidden event counts as busy: the next roll starts nothing.
            Wait(10.5f);
            Assert.Equal(1, Started);

            // A new hole clears Error, and with it the hidden victim and its effect.
            CourseManager.CurrentHoleGlobalIndex++;
            Engine.Step();
            Assert.False(HuhEvent.On);
            Assert.Null(RandomEvents.Error.Hidden);
        }

        [Fact]
        public void StartingARunningEventAgainOnlyRefreshesItsEnd()
        {
            World.Host();
            World.StartEvent("Huh");
            Wait(10f);
            // Starting Huh again 10 s in resets its end to a full 30 s from now and adds no second
            // instance or start line.
            World.StartEvent("Huh");
            Assert.Equal(30f, RandomEvents.TimeLeft("Huh"), 2);
            Assert.Equal(1, Started);
            Assert.Equal("HUH?", RandomEvents.DescribeActive());
        }

        [Fact]
        public void EventsClearOnANewHoleInAMenuAndUnderAVanillaHost()
        {
            World.Host();
            try
            {
                World.StartEvent("Huh");
                // The hole change is seen on the next frame, which clears every event.
                CourseManager.CurrentHoleGlobalIndex++;
                Engine.Step();
                Assert.True(World.Logged("New hole: clearing random events"));
                Assert.False(HuhEvent.On);

                World.StartEvent("Huh");
                // A menu scene clears events as well.
                SceneManager.SetActiveSceneName("MainMenu");
                Engine.Step();
                Assert.False(HuhEvent.On);

                SceneManager.SetActiveSceneName(Match.Scene);
                World.StartEvent("Huh");
                // With the lobby attributes gone the host looks vanilla to the guest, and a client
                // of a vanilla host drops every event.
                Match.Lobby.Attributes.Clear();
                BecomeClient();
                Assert.Equal(LobbySync.Role.ClientHostVanilla, LobbySync.CurrentRole);
                Engine.Step();
                Assert.False(HuhEvent.On);
                Assert.Null(RandomEvents.Active);
            }
            finally { BackToHost(); }
        }

        [Fact]
        public void AModdedHostsClientStartsTheEventsItTakesFromTheLobby()
        {
            World.Host();
            // The client reads the attribute as session|counter|ids, so each run uses a fresh
            // session.
            var session = Guid.NewGuid().ToString("N");
            Action<string> send = v => Match.Lobby.Attributes["chaosmod_event"] =
                new BEosAttribute("chaosmod_event", session + "|" + v, Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public);
            try
            {
                BecomeClient();
                Assert.Equal(LobbySync.Role.ClientHostModded, LobbySync.CurrentRole);
                // A joiner that finds no event yet takes the host's first one.
                Engine.Step();
                // Error>Huh starts Error on the client with Huh as its hidden victim.
                send("1|Error>Huh");
                Engine.Step();
                Assert.True(RandomEvents.IsRunning(RandomEvents.Error));
                Assert.True(HuhEvent.On);
                // A new counter value counts as a new event and starts.
                send("2|Tipsy");
                Engine.Step();
                Assert.True(TipsyEvent.On);
            }
            finally { BackToHost(); }

            // One who joins after the host sent an event only notes it.
            World.Host();
            // The event is already in the lobby before the guest joins, so the guest only records
            // it and starts nothing.
            send("1|LowGravity");
            try
            {
                BecomeClient();
                Engine.Step();
                Assert.False(RandomEvents.IsRunning(RandomEvents.Find("LowGravity")));
            }
            finally { BackToHost(); }
        }
    }
}
