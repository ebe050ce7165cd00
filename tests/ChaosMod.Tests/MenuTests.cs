/*
 * Drives the mod's menu with a simulated keyboard and a frame stepper in a hosted match, and
 * checks what the immediate-mode GUI drew, which GUI.Shown records as strings. Every key press is
 * followed by Engine.Step, so the menu's per-frame code sees the press before anything is
 * asserted. The menu counts as open when its "Chaos Mod" label was drawn, so Open only means
 * something right after a step. The tests also check that opening pauses the game's movement input
 * and frees the cursor, and that closing puts both back.
 */
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChaosMod.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Reads the labels drawn on the last step rather than asking the menu component, so it
        /// goes stale until the next Engine.Step.
        /// </summary>
        static bool Open => GUI.Shown.Contains("Label: Chaos Mod");

        /// <summary>Hosts a match with the cursor locked and hidden, as in play.</summary>
        static void Host()
        {
            World.Host();
            // A locked, hidden cursor gives a known starting state, so the menu's freeing of the
            // cursor and its restoring on close can both be seen.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        static void Press(Key key)
        {
            // The press only takes effect once a frame runs, which is why the step follows at
            // once.
            Keyboard.current.Press(key);
            Engine.Step();
        }

        [Fact]
        public void MenuKeyOpensTheMenuWithGameInputPausedAndEscapeClosesIt()
        {
            Host();
            // With the toggle bound to F6, the F8 press that the other tests use to open the menu
            // must leave it closed.
            ModMenu.ToggleKey.Value = Key.F6;
            Press(Key.F8);
            Assert.False(Open);
            Press(Key.F6);
            Assert.True(Open);
            // While open, the game's Move action is switched off and the cursor is unlocked and
            // shown.
            Assert.False(Match.Move.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            // Escape closes the menu and must put back exactly the locked, hidden cursor that Host
            // set.
            Press(Key.Escape);
            Assert.False(Open);
            Assert.True(Match.Move.enabled);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            // The first press opens and the second closes, so the menu ends closed.
            Press(Key.F6);
            Press(Key.F6);
            Assert.False(Open);
        }

        [Fact]
        public void OpenMenuKeepsTheCursorFreeAndResumesOnlyWhatItPaused()
        {
            Host();
            // A new InputAction starts disabled and is never enabled here, so it shows that
            // closing re-enables only the actions the menu itself paused.
            var jump = new InputAction("Jump");
            Press(Key.F8);
            try
            {
                // The game relocks the cursor while the menu is open: it is freed again that frame.
                Cursor.lockState = CursorLockMode.Locked;
                // The step is needed because the cursor is freed again during the frame, not when
                // the lock is set.
                Engine.Step();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                // Disabling the menu while open resumes the game's input and the cursor.
                var menu = World.Plugins.GetComponent<ModMenu>();
                // Move comes back on, but jump stays off because it was already off when the menu
                // opened.
                menu.enabled = false;
                Assert.True(Match.Move.enabled);
                Assert.False(jump.enabled);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                // Turning the component back on does not reopen the menu: after a step the label
                // is not drawn.
                menu.enabled = true;
                Engine.Step();
                Assert.False(Open);
            }
            finally { jump.Disable(); }
        }

        [Fact]
        public void SectionThatThrowsShowsItsErrorInPlace()
        {
            World.Host();
            // The entry is saved so the finally block can restore it after it is set to null.
            var radius = WanderingHole.Radius;
            Press(Key.F8);
            try
            {
                // Draw reads Radius although IsVisible only checks Enabled.
                WanderingHole.Radius = null;
                Engine.Step();
                var shown = GUI.Shown;
                // Searches from the Wandering Hole heading onward for the error label, and the
                // next check requires the Changing Winds heading right after it. For example, a
                // heading at index 10 and the error at 11 put Changing Winds at 12, so the failing
                // section shrinks to one line and the sections below it still draw.
                int error = shown.FindIndex(shown.IndexOf("Label: WANDERING HOLE"), l => l.StartsWith("Label: This section hit an error"));
                Assert.Equal(error + 1, shown.IndexOf("Label: CHANGING WINDS"));
            }
            finally
            {
                WanderingHole.Radius = radius;
                // The second F8 closes the menu this test opened.
                Press(Key.F8);
            }
        }

        [Fact]
        public void LobbyToastIsDrawnWhileItLasts()
        {
            World.Host();
            // The guest has no Chaos Mod: after the grace time the host is told, menu closed or not.
            Assert.True(World.RunUntil(() => World.Logged("Guest doesn't have Chaos Mod"), 12f));
            // One more step so the toast, drawn after the log entry, is recorded in GUI.Shown.
            Engine.Step();
            Assert.Contains(GUI.Shown, l => l.StartsWith("Box: Guest doesn't have Chaos Mod"));
            Assert.False(Open);
            // The toast is still present 7.5 seconds later and gone one second after that, so it
            // disappears between 7.5 and 8.5 seconds after it was first drawn.
            Engine.Run(7.5f);
            Assert.Contains(GUI.Shown, l => l.StartsWith("Box: Guest"));
            Engine.Run(1f);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("Box: Guest"));
        }
    }
}
