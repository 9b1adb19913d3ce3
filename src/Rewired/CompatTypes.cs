using UnityEngine;

namespace Rewired {
    //-----------------------------------------------------------------------------
    // Controller
    //-----------------------------------------------------------------------------

    /// <summary>
    /// Compatibility Controller base class.
    /// </summary>
    public class Controller {

        /// <summary>
        /// The controller name.
        /// </summary>
        public string name { get; internal set; }

        /// <summary>
        /// The hardware controller name.
        /// </summary>
        public string hardwareName { get; internal set; }

        /// <summary>
        /// The controller type.
        /// </summary>
        public ControllerType type { get; private set; }

        /// <summary>
        /// Set only from inside the assembly; ControllerStatusChangedEventArgs copies it into
        /// controllerId.
        /// </summary>
        internal int id;

        /// <summary>
        /// The type is fixed here and cannot change afterwards, since its setter is private.
        /// </summary>
        internal Controller(ControllerType type) {
            this.type = type;
        }

        /// <summary>
        /// Are any buttons currently pressed?
        /// </summary>
        /// <returns>True if any button on the controller is down.</returns>
        public virtual bool GetAnyButtonDown() {
            // The base class always reports no button down; a subclass must override this to
            // report real state.
            return false;
        }
    }

    /// <summary>
    /// Data for controller status (connected/disconnected) changed event.
    /// </summary>
    public class ControllerStatusChangedEventArgs {
        /// <summary>
        /// The name of the controller.
        /// </summary>
        public string name;
        /// <summary>
        /// The controllerId of the controller.
        /// </summary>
        public int controllerId;
        /// <summary>
        /// The controller type.
        /// </summary>
        public ControllerType controllerType;

        /// <summary>
        /// The controller.
        /// </summary>
        public Controller controller;
        
        /// <summary>
        /// Copies name, id and type when the event is built, so later changes to the controller do
        /// not show in these fields. The controller must be non-null because it is dereferenced at
        /// once.
        /// </summary>
        internal ControllerStatusChangedEventArgs(Controller controller) {
            this.controller = controller;
            name = controller.name;
            controllerId = controller.id;
            controllerType = controller.type;
        }
    }
}
