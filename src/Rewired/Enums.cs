/*
 * Two enums: a positive or negative pole, and keyboard or joystick.
 */
namespace Rewired {

    public enum Pole { Positive, Negative }

    public enum ControllerType { Keyboard, Joystick }
}
