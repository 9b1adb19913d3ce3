/*
 * Emulates an action layer on top of Unity's Input System. Initialize creates a System player plus
 * six game players and registers the gamepads and joysticks already connected. RunUpdate, called
 * once per frame, refreshes every joystick and then turns each player's enabled keyboard and
 * joystick maps into per-action ActionState values. Device change callbacks keep the joystick list
 * and player assignments current. They remember a disconnected device's owner so that a reconnect
 * can hand the device back to the same player.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Rewired {
    //-----------------------------------------------------------------------------
    // Moteur d'evaluation
    //-----------------------------------------------------------------------------

    /// <summary>
    /// Etat courant d'une action : valeurs courante / precedente, compteur de
    /// presses courtes et temps de maintien.
    /// </summary>
    internal sealed class ActionState {
        internal float pendingAxis;  // accumule pendant la scrutation du frame
        internal float axis;
        internal bool held;
        internal bool down;
        internal bool up;
        internal bool shortPressDown;

        private float heldTime;
        private bool shortPressFired;

        /// <summary>
        /// Turns the frame's summed contributions into this frame's state. It must run once per
        /// frame after all contributions, because down and up compare against held from the
        /// previous Commit. Example: keys on opposite poles pressed together give +1 and -1, so the
        /// action reads 0; two positive bindings pressed together give 2, clamped to 1.
        /// </summary>
        internal void Commit(float unscaledDeltaTime) {
            float v = Mathf.Clamp(pendingAxis, -1f, 1f);
            // Only the positive side counts as held: an axis of -0.8 gives axis -0.8 but held
            // false, while exactly 0.5 counts as held.
            bool nowHeld = v >= CompatEngine.ButtonDeadZone;

            down = nowHeld && !held;
            up = !nowHeld && held;

            if (nowHeld) {
                // The press frame starts the hold at 0, and each later held frame adds the delta
                // it is given; RunUpdate passes unscaled time, so timeScale does not slow the
                // timer.
                heldTime = held ? heldTime + unscaledDeltaTime : 0f;
            } else {
                heldTime = 0f;
                shortPressFired = false;   // re-arme le seuil de presse courte
            }

            shortPressDown = false;
            // Fires once per hold, on the frame the hold time first reaches ShortPressTime. At a
            // steady 60 frames per second, about 0.0167 s per frame, that is roughly six frames
            // after the press. It cannot fire again until the action is released.
            if (nowHeld && !shortPressFired && heldTime >= CompatEngine.ShortPressTime) {
                shortPressFired = true;
                shortPressDown = true;     // detection passive, n'annule rien
            }

            held = nowHeld;
            axis = v;
        }
    }

    /// <summary>
    /// Cœur de l'emulation : enregistre les periphs, scrute les entrees a chaque
    /// frame et calcule l'etat de chaque action pour chaque joueur.
    /// </summary>
    internal static class CompatEngine {
        internal const float ButtonDeadZone = 0.5f;
        internal const float ShortPressTime = 0.1f; // 0.1 s pour detecter une presse courte

        internal const int SystemPlayerId = 9999999; // vrai Rewired : System = 9999999

        /// <summary>Les 6 joueurs du jeu == joueurs Rewired 0..5.</summary>
        internal static readonly List<Player> gamePlayers = new List<Player>(6);
        /// <summary>System en premier, puis gamePlayers.</summary>
        internal static readonly List<Player> allPlayers = new List<Player>(7);
        /// <summary>
        /// Read-only views over the live lists rather than copies, so they show the players rebuilt
        /// by each Initialize.
        /// </summary>
        internal static readonly IList<Player> playersReadOnly =
            new ReadOnlyCollection<Player>(gamePlayers);
        internal static readonly IList<Player> allPlayersReadOnly =
            new ReadOnlyCollection<Player>(allPlayers);

        internal static Player systemPlayer;

        internal static readonly List<Joystick> joysticks = new List<Joystick>();
        internal static Keyboard keyboard = new Keyboard();

        internal static bool initialized;

        /// <summary>
        /// Incremented for every joystick created, physical or virtual, and reset only by
        /// Initialize, so ids are not reused within a session even after disconnects.
        /// </summary>
        private static int nextControllerId;

        // Guids de hardware pour les templates de manette.
        private static readonly Guid GuidXboxOne = new Guid("19002688-7406-4f4a-8340-8d25335406c8");
        private static readonly Guid GuidPS4 = new Guid("cd9718bf-a87a-44bc-8716-60a0def28a9f");
        private static readonly Guid GuidPS5 = new Guid("5286706d-19b4-4a45-b635-207ce78d8394");
        private static readonly Guid GuidSwitchPro = new Guid("7bf3154b-9db8-4d52-950f-cd0eed8a5819");
        private static readonly Guid GuidGeneric = new Guid("bbbc0de0-0000-4000-8000-000000000010");
        private static readonly Guid GuidVirtual = new Guid("bbbc0de0-0000-4000-8000-000000000011");

        internal static Guid GuidGenericJoystick { get { return GuidGeneric; } }
        internal static Guid GuidVirtualJoystick { get { return GuidVirtual; } }

        // Derniere assignation connue, par peripherique (capture en deconnexion).
        private static readonly Dictionary<int, int> lastOwnerByDeviceId = new Dictionary<int, int>();
        /// <summary>
        /// Both tables are written by RememberLastOwner on disconnect and read by
        /// TryReclaimPreviousOwner. The description table lets a device reclaim its player when it
        /// returns with a new deviceId.
        /// </summary>
        private static readonly Dictionary<string, int> lastOwnerByDescription = new Dictionary<string, int>();

        #region Cycle de vie

        /// <summary>
        /// Guarded by initialized, so repeated calls do nothing until Deinitialize. A later call
        /// clears everything and creates new Player and Joystick objects, so references kept from
        /// before are no longer in these lists. The System player goes first in allPlayers and is
        /// the only player given the keyboard here.
        /// </summary>
        internal static void Initialize() {
            if (initialized) { return; }

            gamePlayers.Clear();
            allPlayers.Clear();
            joysticks.Clear();
            lastOwnerByDeviceId.Clear();
            lastOwnerByDescription.Clear();
            nextControllerId = 0;

            if (keyboard == null) { keyboard = new Keyboard(); }
            keyboard.ResetTextInputCapture();

            systemPlayer = new Player(SystemPlayerId, "System");
            systemPlayer.keyboardAssigned = true; // System recoit le clavier
            allPlayers.Add(systemPlayer);

            for (int i = 0; i < 6; i++) {
                var player = new Player(i, "Player" + i);
                gamePlayers.Add(player);
                allPlayers.Add(player);
            }

            // Enregistre les peripheriques deja branches, sans evenements.
            foreach (var g in UnityEngine.InputSystem.Gamepad.all) { ConnectDevice(g, true); }
            foreach (var j in UnityEngine.InputSystem.Joystick.all) { ConnectDevice(j, true); }

            // Subscribed only after the devices already present are registered with silent set, so
            // startup devices raise no ControllerConnected event.
            InputSystem.onDeviceChange += OnDeviceChange;
            initialized = true;
            Debug.Log("[RewiredCompat] ReInput initialized: 6+1 players, " + joysticks.Count + " joysticks");
        }

        /// <summary>
        /// Only detaches the device callback and clears the flag; players and joysticks remain, but
        /// RunUpdate returns at once until Initialize runs again.
        /// </summary>
        internal static void Deinitialize() {
            if (!initialized) { return; }
            InputSystem.onDeviceChange -= OnDeviceChange;
            initialized = false;
        }

        #endregion

        #region Scrutation (1 appel par frame, depuis InputManager)

        /// <summary>
        /// Joysticks are refreshed before any player is evaluated, because UpdatePlayer reads their
        /// elementAxes and elementButtons. Players then run in allPlayers order, System first.
        /// </summary>
        internal static void RunUpdate() {
            if (!initialized) { return; }

            float dt = Time.unscaledDeltaTime;
            float realtime = Time.realtimeSinceStartup;

            // Called before the player pass, which queries keyboard.ShouldResolveToAction for
            // every bound key.
            keyboard.RefreshTextInputFocus();

            // 1) Passe A : etat et vibrations des manettes
            for (int i = 0; i < joysticks.Count; i++) {
                joysticks[i].UpdateFrame();
                joysticks[i].UpdateVibrationTimers(realtime);
            }

            // 2) Passe B : valeurs des actions par joueur
            for (int i = 0; i < allPlayers.Count; i++) {
                UpdatePlayer(allPlayers[i], dt);
            }
        }

        /// <summary>
        /// Maps the System id to the System player and 0 to 5 to the game players; any other id
        /// gives null.
        /// </summary>
        internal static Player GetPlayer(int playerId) {
            if (playerId == SystemPlayerId) { return systemPlayer; }
            if (playerId >= 0 && playerId < gamePlayers.Count) { return gamePlayers[playerId]; }
            return null;
        }

        #endregion

        #region Evaluation par joueur

        /// <summary>
        /// Works in a fixed order. First it clears every pending value. Then it adds contributions
        /// from the keyboard, only when keyboardAssigned is set, and from each assigned joystick.
        /// Finally it commits every ActionState. Only actions already present in actionStates are
        /// tracked, and disabled maps add nothing.
        /// </summary>
        private static void UpdatePlayer(Player player, float dt) {
            // Zero le pending de toutes les actions du joueur
            foreach (var kv in player.actionStates) { kv.Value.pendingAxis = 0f; }

            // (a) Clavier
            if (player.keyboardAssigned) {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null) {
                    var maps = player.keyboardMaps;
                    for (int m = 0; m < maps.Count; m++) {
                        var map = maps[m];
                        if (!map.enabled) { continue; }
                        for (int e = 0; e < map.elements.Count; e++) {
                            var el = map.elements[e];
                            // Unbound keys, keys rejected by the compat keyboard, and key codes
                            // with no Input System Key are skipped.
                            if (el.keyCode == KeyCode.None || !keyboard.ShouldResolveToAction(el.keyCode)) { continue; }
                            if (!KeyCodeMap.TryToKey(el.keyCode, out Key key)) { continue; }
                            var ctrl = kb[key];
                            // wasPressedThisFrame also catches a key pressed and released within
                            // one frame, so a quick tap still contributes on that frame.
                            if (ctrl.isPressed || ctrl.wasPressedThisFrame) {
                                AddContribution(player, el.actionId, el.axisContribution == Pole.Positive ? 1f : -1f);
                            }
                        }
                    }
                }
            }

            // (b) Manettes assignees
            var joys = player.assignedJoysticks;
            for (int j = 0; j < joys.Count; j++) {
                var joy = joys[j];
                var jmaps = joy.maps;
                for (int m = 0; m < jmaps.Count; m++) {
                    var map = jmaps[m];
                    if (!map.enabled) { continue; }
                    for (int e = 0; e < map.elements.Count; e++) {
                        var el = map.elements[e];
                        int te = el.templateElementId;
                        // A template id inside the joystick's axis array is read as an analog
                        // value signed by the pole, so StickY at -0.6 on a positive binding adds
                        // -0.6. Other ids count as buttons only from 4 up to
                        // Joystick.ElementCount, adding +1 or -1, so StickX and StickY can only be
                        // read as axes. A zero axis adds nothing.
                        if (te >= 0 && te < joy.elementAxes.Length) {
                            float axis = joy.elementAxes[te];
                            if (axis != 0f) { AddContribution(player, el.actionId, el.axisContribution == Pole.Positive ? axis : -axis); }
                        }
                        else if (te >= 4 &&
                                 te < Joystick.ElementCount &&
                                 joy.elementButtons[te]) {
                            AddContribution(player, el.actionId, el.axisContribution == Pole.Positive ? 1f : -1f);
                        }
                    }
                }
            }

            // (c) Etats : valeur courante, front et presse courte
            foreach (var kv in player.actionStates) { kv.Value.Commit(dt); }
        }

        /// <summary>
        /// Contributions for an action id with no ActionState are dropped silently.
        /// </summary>
        private static void AddContribution(Player player, int actionId, float value) {
            ActionState state;
            if (player.actionStates.TryGetValue(actionId, out state)) { state.pendingAxis += value; }
        }

        #endregion

        #region Detection rebinding / utilitaires

        /// <summary>
        /// Reads the Input System's current keyboard directly, not the compat keyboard, and reports
        /// only keys that went down this frame.
        /// </summary>
        internal static bool KeyboardAnyKeyDown() {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            return kb != null && kb.anyKey.wasPressedThisFrame;
        }

        /// <summary>
        /// True when a keyboard key, the left, right or middle mouse button, or a button on any
        /// registered joystick went down this frame.
        /// </summary>
        internal static bool GetAnyButtonDownGlobal() {
            if (KeyboardAnyKeyDown()) { return true; }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null &&
                (mouse.leftButton.wasPressedThisFrame ||
                 mouse.rightButton.wasPressedThisFrame ||
                 mouse.middleButton.wasPressedThisFrame)) {
                return true;
            }
            for (int i = 0; i < joysticks.Count; i++) {
                if (joysticks[i].anyButtonDownThisFrame) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Like the global check but limited to one controller type; the mouse and any other type
        /// give false.
        /// </summary>
        internal static bool GetAnyButtonDownGlobal(ControllerType controllerType) {
            if (controllerType == ControllerType.Keyboard) { return KeyboardAnyKeyDown(); }
            if (controllerType == ControllerType.Joystick) {
                for (int i = 0; i < joysticks.Count; i++) {
                    if (joysticks[i].anyButtonDownThisFrame) { return true; }
                }
            }
            return false;
        }

        #endregion

        #region Connexions

        /// <summary>
        /// Devices other than gamepads and joysticks are ignored, as are change kinds other than
        /// add, reconnect, remove and disconnect.
        /// </summary>
        private static void OnDeviceChange(InputDevice device, InputDeviceChange change) {
            // Ne reagit qu'aux manettes / joysticks
            if (!(device is UnityEngine.InputSystem.Gamepad) &&
                !(device is UnityEngine.InputSystem.Joystick)) { return; }

            switch (change) {
                case InputDeviceChange.Added:
                case InputDeviceChange.Reconnected:
                    ConnectDevice(device, false);
                    break;
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                    DisconnectDevice(device);
                    break;
            }
        }

        /// <summary>
        /// A device already in the list is ignored, so a reconnect without a prior remove adds no
        /// duplicate. Otherwise the device gets the next controller id, is auto-assigned, and
        /// raises ControllerConnected unless silent is set.
        /// </summary>
        private static void ConnectDevice(InputDevice device, bool silent) {
            if (FindJoystick(device) != null) { return; } // deja enregistre
            var joystick = new Joystick(device, nextControllerId++);
            joysticks.Add(joystick);
            AutoAssign(joystick);
            if (!silent) { ReInput.RaiseControllerConnected(new ControllerStatusChangedEventArgs(joystick)); }
        }

        /// <summary>
        /// RememberLastOwner must run before the joystick is removed from players, since it finds
        /// the owner through those assignments. The disconnected event is raised last, after the
        /// joystick has left every list.
        /// </summary>
        private static void DisconnectDevice(InputDevice device) {
            var joystick = FindJoystick(device);
            if (joystick == null) { return; }
            RememberLastOwner(device);
            RemoveJoystickFromAllPlayers(joystick);
            joysticks.Remove(joystick);
            ReInput.RaiseControllerDisconnected(new ControllerStatusChangedEventArgs(joystick));
        }

        /// <summary>
        /// Only game players are searched, so a joystick held by System is not remembered; the
        /// first game player holding the device becomes its owner. A later disconnect of a device
        /// with the same description key overwrites the stored owner.
        /// </summary>
        private static void RememberLastOwner(InputDevice device) {
            int owner = -1;
            for (int i = 0; i < gamePlayers.Count; i++) {
                var player = gamePlayers[i];
                for (int j = 0; j < player.assignedJoysticks.Count; j++) {
                    if (player.assignedJoysticks[j].device == device) {
                        owner = player.id; break;
                    }
                }
                if (owner >= 0) { break; }
            }
            if (owner < 0) { return; }

            lastOwnerByDeviceId[device.deviceId] = owner;
            string key = DescriptionKey(device);
            if (key != null) { lastOwnerByDescription[key] = owner; }
        }

        // Empreinte materielle pour retrouver le meme lot après reconnexion, y compris
        // lorsque l'Input System reattribue un deviceId different.
        private static string DescriptionKey(InputDevice device) {
            var description = device.description;
            string product = description.product;
            string manufacturer = description.manufacturer;
            string serial = description.serial;
            if (string.IsNullOrEmpty(product) &&
                string.IsNullOrEmpty(manufacturer) &&
                string.IsNullOrEmpty(serial)) {
                return null;
            }
            // Example: an empty manufacturer, product "Pad" and serial "42" give "|Pad|42". Null
            // is returned only when all three fields are empty, and then only the deviceId entry
            // is used.
            return manufacturer + "|" + product + "|" + serial;
        }

        /// <summary>
        /// Looks up by deviceId first and falls back to the description key, then removes both
        /// entries so a remembered owner is used once. The owner is refused when it is not a game
        /// player or already holds a physical joystick. In that case the device falls through to
        /// normal assignment.
        /// </summary>
        private static Player TryReclaimPreviousOwner(InputDevice device) {
            int owner;
            bool found = lastOwnerByDeviceId.TryGetValue(device.deviceId, out owner);
            string key = DescriptionKey(device);
            if (!found && key != null) { found = lastOwnerByDescription.TryGetValue(key, out owner); }
            if (!found) { return null; }

            lastOwnerByDeviceId.Remove(device.deviceId);
            if (key != null) { lastOwnerByDescription.Remove(key); }

            var player = GetPlayer(owner);
            if (player == null || player.id == SystemPlayerId) { return null; }

            // La reattribution ne force jamais un lot virtuel ni un pole qui utilise déjà
            // du vrai matériel, mais seulement le lot physique qui a été libéré.
            for (int i = 0; i < player.assignedJoysticks.Count; i++) {
                if (!player.assignedJoysticks[i].isVirtual) { return null; }
            }
            return player;
        }

        private static Joystick FindJoystick(InputDevice device) {
            for (int i = 0; i < joysticks.Count; i++) {
                if (joysticks[i].device == device) { return joysticks[i]; }
            }
            return null;
        }

        /// <summary>
        /// Virtual joysticks are never auto-assigned. A physical one first returns to its previous
        /// owner when TryReclaimPreviousOwner allows it. Otherwise it goes to the first game
        /// player, in id order, holding no physical joystick; a player with only a virtual joystick
        /// still counts as free. If all six players already have one, the joystick stays registered
        /// but unassigned.
        /// </summary>
        private static void AutoAssign(Joystick joystick) {
            if (joystick.isVirtual) { return; }

            // Une reconnexion conserve l'identité joueur même si
            // le système attribue un nouveau deviceId à la manette.
            if (joystick.device != null) {
                var previousOwner = TryReclaimPreviousOwner(joystick.device);
                if (previousOwner != null) {
                    previousOwner.assignedJoysticks.Add(joystick);
                    return;
                }
            }

            // Premier joueur sans aucun joystick physique
            for (int i = 0; i < gamePlayers.Count; i++) {
                var player = gamePlayers[i];
                int physCount = 0;
                for (int j = 0; j < player.assignedJoysticks.Count; j++) {
                    if (!player.assignedJoysticks[j].isVirtual) { physCount++; }
                }
                if (physCount == 0) { player.assignedJoysticks.Add(joystick); return; }
            }
        }

        internal static void RemoveJoystickFromAllPlayers(Joystick joystick) {
            for (int i = 0; i < allPlayers.Count; i++) { allPlayers[i].assignedJoysticks.Remove(joystick); }
        }

        /// <summary>
        /// Virtual joysticks have no device, take their id from the same counter and are assigned
        /// to no player here, so they contribute nothing until added to a player's
        /// assignedJoysticks.
        /// </summary>
        internal static Joystick CreateVirtualJoystick() {
            var joystick = new Joystick(null, nextControllerId++);
            joysticks.Add(joystick);
            return joystick;
        }

        /// <summary>
        /// Matches the layout name against fixed substrings, case-insensitively, in the order
        /// XInput, DualShock4, DualSense, SwitchProController, and the first match wins. A null
        /// device gives the virtual guid, and an unmatched layout gives the generic one.
        /// </summary>
        internal static Guid ResolveHardwareGuid(UnityEngine.InputSystem.Gamepad device) {
            if (device == null) { return GuidVirtual; }
            string layout = device.layout.ToString();
            if (layout.IndexOf("XInput", StringComparison.OrdinalIgnoreCase) >= 0) { return GuidXboxOne; }
            if (layout.IndexOf("DualShock4", StringComparison.OrdinalIgnoreCase) >= 0) { return GuidPS4; }
            if (layout.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0) { return GuidPS5; }
            if (layout.IndexOf("SwitchProController", StringComparison.OrdinalIgnoreCase) >= 0) { return GuidSwitchPro; }
            return GuidGeneric;
        }

        #endregion
    }
}
