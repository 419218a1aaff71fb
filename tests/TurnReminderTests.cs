/*
 * Checks the turn reminder on the overworld. After the configured idle seconds without input, a
 * Spanish banner appears. A key, a mouse move, a mouse button or a pad button hides it and
 * restarts the count, while time spent unfocused, off the overworld or with the reminder switched
 * off doesn't count. Frame(seconds) advances that much time in a single frame, and the idle
 * seconds are clamped to between 5 and 600.
 */
using System;
using Rewired;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TurnReminderTests : PluginTest
    {
        private const string Title = "¡NO OLVIDES PASAR TURNO!";
        /// <summary>
        /// A Rewired player added once to ReInput's list, so that a pad button press can reach the
        /// plug-in.
        /// </summary>
        private static readonly Player Pad = AddPad();
        private uiPlayerMainHud _hud;

        private static Player AddPad()
        {
            Player pad = new Player();
            ReInput.players.list.Add(pad);
            return pad;
        }

        private static bool Shown
        {
            // True only while the banner's title is drawn in the current frame.
            get { return GUI.labels.Contains(Title); }
        }

        // A frame off the overworld ends any count from before; the first frame on it starts a new one.
        private void EnterOverworld()
        {
            Frame(1f);
            GameLogic.Instance = new GameLogic();
            _hud = Add<uiPlayerMainHud>("Hud");
            _hud.m_Cow = Add<CharacterOverworld>("Cow");
            // The count starts at this frame, and later frames are measured from it.
            Frame(1f);
        }

        [Fact]
        public void ReminderShowsAfterTheIdleSecondsAndHidesOnInput()
        {
            EnterOverworld();
            // 29 of the default 30 seconds, so the banner isn't shown yet; the next second reaches
            // 30.
            Frame(29f);
            Assert.False(Shown);

            Frame(1f);
            Assert.True(Shown);
            Assert.Contains("Sin actividad durante 30 segundos", GUI.labels);
            Assert.Contains("Pulsa un botón o mueve el ratón para cerrar", GUI.labels);

            Input.pressed.Add(KeyCode.Space);
            Frame(0.1f);
            Assert.False(Shown);
        }

        [Fact]
        public void EveryKindOfInputHidesTheReminderAndRestartsTheCount()
        {
            Action[] inputs =
            {
                () => Input.pressed.Add(KeyCode.Space),
                () => Input.mousePosition = new Vector3(Input.mousePosition.x + 5f, 0f, 0f),
                () => Input.pressed.Add(KeyCode.Mouse1),
                () => Pad.PressButton()
            };
            EnterOverworld();
            foreach (Action input in inputs)
            {
                Frame(30f);
                Assert.True(Shown);
                input();
                Frame(0.1f);
                Assert.False(Shown);
                // After the input the count starts again, so 29 more seconds still fall short of
                // 30.
                Frame(29f);
                Assert.False(Shown);
            }
        }

        [Fact]
        public void TimeUnfocusedOffTheOverworldOrSwitchedOffNeverCounts()
        {
            EnterOverworld();
            Frame(20f);
            Application.isFocused = false;
            // These 20 unfocused seconds add nothing to the 20 before them.
            Frame(20f);
            Assert.False(Shown);
            Application.isFocused = true;
            // Regaining focus starts a new count, so a full 30 seconds are needed again.
            Frame(1f);
            Frame(29f);
            Assert.False(Shown);
            Frame(1f);
            Assert.True(Shown);

            // Without an active HUD the game is off the overworld, so 40 seconds leave no banner.
            _hud.gameObject.SetActive(false);
            Frame(40f);
            Assert.False(Shown);
            _hud.gameObject.SetActive(true);
            Frame(1f);
            Frame(29f);
            Assert.False(Shown);

            // Switched off, not even 60 idle seconds show it.
            UseConfig("[TurnReminder]\nEnabled = false\n");
            Frame(60f);
            Assert.False(Shown);
        }

        [Fact]
        public void IdleSecondsAreClampedToFiveToSixHundred()
        {
            // 1 is clamped up to 5, so the banner appears at 5 seconds and not at 4.
            UseConfig("[TurnReminder]\nIdleSeconds = 1\n");
            EnterOverworld();
            Frame(4f);
            Assert.False(Shown);
            Frame(1f);
            Assert.Contains("Sin actividad durante 5 segundos", GUI.labels);

            // 9000 is clamped down to 600. The Space press hides the shown banner and restarts the
            // count under the new setting, so 599 seconds fall short and 600 show it.
            UseConfig("[TurnReminder]\nIdleSeconds = 9000\n");
            Input.pressed.Add(KeyCode.Space);
            Frame(0.1f);
            Frame(599f);
            Assert.False(Shown);
            Frame(1f);
            Assert.Contains("Sin actividad durante 600 segundos", GUI.labels);
        }
    }
}
