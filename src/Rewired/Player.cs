/*
 * One player's input, held in fields that all of this file's helpers share. The constructor
 * creates one ActionState for each known action id, and the button and axis getters only read
 * those states; nothing in this file writes them. ControllerHelper and its nested MapHelper keep a
 * reference back to the same Player and change its keyboard flag, joystick list and keyboard maps
 * in place, so every view of one player sees the same state. Each name-based overload turns the
 * name into an id and then takes the id-based path.
 */
using System.Collections.Generic;

namespace Rewired {

    /// <summary>
    /// Joueur Rewired : ses cartes clavier, ses manettes assignees et l'etat de
    /// chaque action, mis a jour par CompatEngine a chaque frame.
    /// </summary>
    public sealed class Player {

        public int id { get; }
        public string name { get; }
        public ControllerHelper controllers { get; }

        internal bool keyboardAssigned;
        /// <summary>
        /// Built once per Player at construction; SetMapsEnabled flips entries of this list in
        /// place, and nothing here replaces the list.
        /// </summary>
        internal readonly List<ControllerMap> keyboardMaps = DefaultMaps.BuildKeyboardMaps();
        /// <summary>
        /// Callers see it only through the read-only wrapper in ControllerHelper.Joysticks.
        /// AddController is the only method here that adds to it, and it does not check for
        /// duplicates.
        /// </summary>
        internal readonly List<Joystick> assignedJoysticks = new List<Joystick>();
        internal readonly Dictionary<int, ActionState> actionStates = new Dictionary<int, ActionState>();

        internal Player(int id, string name) {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper(this);
            // Dictionary.Add throws on a repeated key, so if RewiredActions.AllIds held an id
            // twice, the Player constructor would fail.
            foreach (int actionId in RewiredActions.AllIds) { actionStates.Add(actionId, new ActionState()); }
        }

        // Action invalide (-1 ou id inconnu) -> false / 0, jamais d'exception.
        private ActionState State(int actionId) {
            // TryGetValue leaves state null for an unknown id; each getter then turns null into
            // false, or 0f for an axis.
            ActionState state;
            return actionStates.TryGetValue(actionId, out state) ? state : null;
        }

        /// <summary>
        /// All the getters follow one pattern. An id with no stored state reads as not pressed, so
        /// a bad id gives GetButton false and GetAxis 0f.
        /// </summary>
        public bool GetButton(int actionId) { var s = State(actionId); return s != null && s.held; }
        /// <summary>
        /// The string overloads resolve the name once through RewiredActions.GetId and then share
        /// the id path.
        /// </summary>
        public bool GetButton(string actionName) { return GetButton(RewiredActions.GetId(actionName)); }
        public bool GetButtonDown(int actionId) { var s = State(actionId); return s != null && s.down; }
        public bool GetButtonDown(string actionName) { return GetButtonDown(RewiredActions.GetId(actionName)); }
        public bool GetButtonUp(int actionId) { var s = State(actionId); return s != null && s.up; }
        public bool GetButtonUp(string actionName) { return GetButtonUp(RewiredActions.GetId(actionName)); }
        public bool GetButtonShortPressDown(int actionId) { var s = State(actionId); return s != null && s.shortPressDown; }
        public bool GetButtonShortPressDown(string actionName) { return GetButtonShortPressDown(RewiredActions.GetId(actionName)); }
        public float GetAxis(int actionId) { var s = State(actionId); return s != null ? s.axis : 0f; }
        public float GetAxis(string actionName) { return GetAxis(RewiredActions.GetId(actionName)); }

        public sealed class ControllerHelper {
            private readonly Player player;

            public IList<Joystick> Joysticks { get; }
            public MapHelper maps { get; }

            /// <summary>Le clavier est-il assigne a ce joueur (le joueur System l'a au depart) ?</summary>
            public bool hasKeyboard {
                get { return player.keyboardAssigned; }
                set { player.keyboardAssigned = value; }
            }

            internal ControllerHelper(Player player) {
                this.player = player;
                // AsReadOnly wraps the live list and does not copy it, so joysticks added later by
                // AddController show up in Joysticks.
                Joysticks = player.assignedJoysticks.AsReadOnly();
                maps = new MapHelper(player);
            }

            /// <summary>Assigne une manette (virtuelle le plus souvent) a ce joueur.</summary>
            public void AddController(Joystick joystick, bool removeFromOtherPlayers) {
                // Removal from other players happens before the add. When removeFromOtherPlayers
                // is false, the same joystick can end up assigned to several players at once.
                if (removeFromOtherPlayers) { CompatEngine.RemoveJoystickFromAllPlayers(joystick); }
                player.assignedJoysticks.Add(joystick);
            }

            public sealed class MapHelper {
                private readonly Player player;

                internal MapHelper(Player player) { this.player = player; }

                /// <summary>Active ou desactive les cartes clavier d'une categorie.</summary>
                public void SetMapsEnabled(bool state, ControllerType controllerType, int categoryId) {
                    foreach (var map in player.keyboardMaps) {
                        // Only this player's keyboard map list is searched, so nothing changes
                        // unless one of those maps has both the given controllerType and
                        // categoryId. When nothing matches, the call does nothing and reports
                        // nothing.
                        if (map.controllerType == controllerType && map.categoryId == categoryId) { map.enabled = state; }
                    }
                }

                /// <summary>Recharge les cartes par defaut des manettes du joueur.</summary>
                public void LoadDefaultMaps(ControllerType controllerType) {
                    // Any type other than Joystick returns at once, so keyboard maps are never
                    // reset here.
                    if (controllerType != ControllerType.Joystick) { return; }
                    // Each assigned joystick resets its own maps; with no joystick assigned,
                    // nothing happens.
                    foreach (var joystick in player.assignedJoysticks) { joystick.ResetMapsToDefault(); }
                }
            }
        }
    }
}
