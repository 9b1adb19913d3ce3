/*
 * Tests the layer that presents input-system devices through the Rewired player and controller
 * API. Each test adds devices, creates the host with an InputManager, queues control values with
 * Set and advances with Frame. Frame applies the queued events, moves time on one frame, then runs
 * the manager's Update, which folds device state into per-player action states indexed by action
 * id. down, held and up change frame by frame: down on the first frame pressed, held while
 * pressed, up on release. Dispose destroys the host, clears the static text-focus probe and
 * removes devices, so the next test starts bare.
 */
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using Gamepad = UnityEngine.InputSystem.Gamepad;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class RewiredInputTests : System.IDisposable
    {
        /// <summary>
        /// Holds the InputManager component. StartHost creates it and Dispose destroys it.
        /// </summary>
        private GameObject host;

        /// <summary>
        /// Most tests add devices before calling this. The hot-plug test calls it first, so that
        /// adding devices raises connection events.
        /// </summary>
        private void StartHost()
        {
            host = new GameObject("Rewired Input Manager");
            host.AddComponent<InputManager>();
        }

        private void Frame()
        {
            // Queued state events only apply at InputSystem.Update. Running the manager's Update
            // before it would read the previous values.
            InputSystem.Update();
            Time.AdvanceFrame();
            host.SendMessage("Update");
        }

        /// <summary>
        /// Queues a value for one control, which takes effect only at the next Frame.
        /// </summary>
        private static void Set(InputControl<float> control, float value) { InputSystem.QueueDeltaStateEvent(control, value); }

        public void Dispose()
        {
            if (host != null) UnityEngine.Object.Destroy(host);
            // The probe is static, so it is reset here to keep one test's text focus from leaking
            // into the next.
            Rewired.Keyboard.TextInputFocusProbe = null;
            foreach (InputDevice device in InputSystem.devices) InputSystem.RemoveDevice(device);
        }

        [Fact]
        public void FramesFoldKeyboardAndGamepadIntoActionStates()
        {
            var keyboard = InputSystem.AddDevice<Keyboard>();
            var pad = InputSystem.AddDevice<Gamepad>();
            StartHost();
            // The System player and player 0 each expose their action states, indexed by action
            // id.
            var system = CompatEngine.GetPlayer(CompatEngine.SystemPlayerId).actionStates;
            var first = ReInput.players.Players[0].actionStates;

            Set(keyboard[Key.Escape], 1f);   // UICancel
            Set(keyboard[Key.LeftArrow], 1f); // UIHorizontal, negative pole
            Set(pad.buttonSouth, 1f);         // Dash
            InputSystem.QueueDeltaStateEvent(pad.leftStick, new Vector2(0.75f, 0f)); // Move Horizontal
            Frame();
            // On the first frame pressed, an action is both down and held. The left arrow gives -1
            // on action 16, and the stick's 0.75 passes through as action 0's axis.
            Assert.True(system[19].down && system[19].held);
            Assert.Equal(-1f, system[16].axis);
            Assert.True(first[2].down && first[2].held);
            Assert.Equal(0.75f, first[0].axis);
            Assert.False(first[19].held); // the keyboard is the System player's

            // With nothing released, the second frame clears down but keeps held.
            Frame();
            Assert.True(!system[19].down && system[19].held && !first[2].down && first[2].held);

            Set(keyboard[Key.Escape], 0f);
            Set(pad.buttonSouth, 0f);
            Frame();
            // Releasing sets up and clears held on the next frame.
            Assert.True(system[19].up && !system[19].held && first[2].up && !first[2].held);
        }

        [Fact]
        public void TextInputFocusKeepsOnlyControlKeys()
        {
            var keyboard = InputSystem.AddDevice<Keyboard>();
            StartHost();
            var system = CompatEngine.GetPlayer(CompatEngine.SystemPlayerId).actionStates;
            // Makes the layer act as if a text field has focus.
            Rewired.Keyboard.TextInputFocusProbe = () => true;

            Set(keyboard[Key.Space], 1f);
            Set(keyboard[Key.Escape], 1f);
            Frame();
            Assert.False(system[18].held); // UISubmit: Space types into the field
            Assert.True(system[19].held);  // UICancel: Escape still acts
        }

        [Fact]
        public void GamepadHotPlugRaisesEventsAndReturnsToItsPlayer()
        {
            StartHost();
            var connected = new List<ControllerStatusChangedEventArgs>();
            var disconnected = new List<ControllerStatusChangedEventArgs>();
            // The events are static, so the handlers are removed in finally even if an assertion
            // fails.
            ReInput.ControllerConnectedEvent += connected.Add;
            ReInput.ControllerDisconnectedEvent += disconnected.Add;
            try
            {
                var a = InputSystem.AddDevice<Gamepad>();
                var b = InputSystem.AddDevice<Gamepad>();
                var players = ReInput.players.Players;
                // The second pad added becomes player 1's only joystick.
                Assert.Same(b, players[1].controllers.Joysticks.Single().device);

                InputSystem.RemoveDevice(a);
                InputSystem.RemoveDevice(b);
                // Removing both pads leaves player 1 with no joystick.
                Assert.Empty(players[1].controllers.Joysticks);

                // Three connections (a, b, b again) and two disconnections are expected. b goes
                // back to player 1 while player 0 stays empty.
                InputSystem.AddDevice(b); // player 0 is free, but b goes back to player 1
                Assert.Equal(3, connected.Count);
                Assert.Equal(2, disconnected.Count);
                Assert.Empty(players[0].controllers.Joysticks);
                Assert.Same(b, players[1].controllers.Joysticks.Single().device);
            }
            finally
            {
                ReInput.ControllerConnectedEvent -= connected.Add;
                ReInput.ControllerDisconnectedEvent -= disconnected.Add;
            }
        }

        [Fact]
        public void BindingsVivantsAnswerLiveAndDefaultKeys()
        {
            StartHost();
            // Action 2 is Dash. The category is the keyboard-seat one the helpers are queried
            // with.
            const int dash = 2, cat = BindingsVivants.CategorieClavierSiegeSouris;
            var element = ReInput.players.Players[0].keyboardMaps.Single(m => m.categoryId == cat)
                .AllMaps.Single(e => e.actionId == dash);
            element.keyCode = KeyCode.Q;
            // Clear has no input-system key, so this assignment is ignored and Q remains the live
            // key.
            element.keyCode = KeyCode.Clear; // no Input System key: ignored

            Assert.True(BindingsVivants.TryToucheVivante(dash, cat, out KeyCode live));
            Assert.Equal(KeyCode.Q, live);
            // The default stays LeftShift despite the live change to Q.
            Assert.True(BindingsVivants.TryToucheParDefaut(dash, cat, out KeyCode byDefault));
            Assert.Equal(KeyCode.LeftShift, byDefault);
            // The default for action 0's negative pole in this category is A.
            Assert.True(BindingsVivants.TryToucheParDefautDuPole(0, cat, Pole.Negative, out KeyCode left));
            Assert.Equal(KeyCode.A, left);
            // Action 4 has no live gamepad element until a pad exists. With one added, it resolves
            // to element 8.
            Assert.False(BindingsVivants.TryElementDeManette(4, out _)); // no gamepad: no live binding to show
            InputSystem.AddDevice<Gamepad>();
            Assert.True(BindingsVivants.TryElementDeManette(4, out int throwButton));
            Assert.Equal(8, throwButton); // Throw: Y
        }

        [Fact]
        public void AKeyboardSeatPlayerReadsItsActionsByNameAndId()
        {
            var keyboard = InputSystem.AddDevice<Keyboard>();
            StartHost();
            var first = ReInput.players.Players[0];
            // AllPlayers[0] is the System player, which holds the keyboard. Player 0 is given the
            // keyboard here.
            Assert.True(ReInput.players.AllPlayers[0].controllers.hasKeyboard); // System
            first.controllers.hasKeyboard = true;
            Set(keyboard[Key.A], 1f);         // Move Horizontal, negative pole
            Set(keyboard[Key.LeftShift], 1f); // Dash
            Frame();
            // A is pressed, but category 4 maps start disabled, so the axis reads 0.
            Assert.Equal(0f, first.GetAxis("Move Horizontal")); // category 4 starts disabled

            // Enabling the category-4 keyboard maps makes the next frame read -1 from A.
            first.controllers.maps.SetMapsEnabled(true, ControllerType.Keyboard, 4);
            Frame();
            Assert.Equal(-1f, first.GetAxis("Move Horizontal"));
            // On the first frame pressed, Dash is down by name and held by id, but not yet a short
            // press.
            Assert.True(first.GetButtonDown("Dash") && first.GetButton(2) && !first.GetButtonShortPressDown(2));
            Assert.False(first.GetButton("Jump"));     // unknown action
            // Action names and ids that are unknown read as false or 0 rather than failing.
            Assert.Equal(0f, first.GetAxis(-1));

            // After Dash has been held 120 ms, the next frame reports a short-press down and no
            // longer a plain down.
            System.Threading.Thread.Sleep(120);
            Frame();
            Assert.True(first.GetButtonShortPressDown("Dash") && !first.GetButtonDown(2));
            Set(keyboard[Key.LeftShift], 0f);
            Frame();
            Assert.True(first.GetButtonUp("Dash") && !first.GetButton("Dash"));
        }

        [Fact]
        public void ControllersHandOnVirtualJoysticksAnyButtonDefaultMapsAndTimedVibration()
        {
            var pad = InputSystem.AddDevice<Gamepad>();
            StartHost();
            var second = ReInput.players.Players[1];
            // A virtual joystick is given to player 1. Its button 8 is bound to Throw.
            var touch = ReInput.controllers.CreateVirtualJoystick();
            second.controllers.AddController(touch, true);
            touch.SetButtonValue(8, true); // Y: Throw
            Frame();
            Assert.True(second.GetButtonDown("Throw"));
            // Any-button queries can be narrowed by controller type: a joystick press shows up for
            // joysticks but not for the keyboard.
            Assert.True(ReInput.controllers.GetAnyButtonDown() && ReInput.controllers.GetAnyButtonDown(ControllerType.Joystick));
            Assert.False(ReInput.controllers.GetAnyButtonDown(ControllerType.Keyboard));

            // Disabling the joystick's first map silences Throw. LoadDefaultMaps brings the
            // binding back.
            touch.maps[0].enabled = false;
            Frame();
            Assert.False(second.GetButton("Throw"));
            second.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
            Frame();
            Assert.True(second.GetButton("Throw"));

            // Player 0's only joystick is the pad added before the host started.
            var rumble = ReInput.players.Players[0].controllers.Joysticks.Single();
            // Motor 1 runs at 0.8 for 0.05 s. After an 80 ms wait and one frame, motorRight must
            // be back at 0.
            rumble.SetVibration(1, 0.8f, 0.05f);
            Assert.Equal(0.8f, rumble.motorRight);
            System.Threading.Thread.Sleep(80);
            Frame();
            Assert.Equal(0f, rumble.motorRight);
        }
    }
}
