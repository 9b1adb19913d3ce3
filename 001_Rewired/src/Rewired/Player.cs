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
        internal readonly List<ControllerMap> keyboardMaps = DefaultMaps.BuildKeyboardMaps();
        internal readonly List<Joystick> assignedJoysticks = new List<Joystick>();
        internal readonly Dictionary<int, ActionState> actionStates = new Dictionary<int, ActionState>();

        internal Player(int id, string name) {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper(assignedJoysticks);
            foreach (int actionId in RewiredActions.AllIds) { actionStates.Add(actionId, new ActionState()); }
        }

        public sealed class ControllerHelper {
            public IList<Joystick> Joysticks { get; }

            internal ControllerHelper(List<Joystick> joysticks) {
                Joysticks = joysticks.AsReadOnly();
            }
        }
    }
}
