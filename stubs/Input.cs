// Stands in for Unity's Input System package; the host sets the devices' state frame by frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        // The host gives the state for the coming frame; the edges compare it with the last one.
        public void Set(bool pressed)
        {
            wasPressedThisFrame = pressed && !isPressed;
            wasReleasedThisFrame = !pressed && isPressed;
            isPressed = pressed;
        }
    }

    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class InputDevice { }

    public class Pointer : InputDevice
    {
        public static Pointer current;
        public readonly ButtonControl press = new ButtonControl();
        public readonly Vector2Control position = new Vector2Control();
        public InputDevice device => this;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current;
        public readonly Vector2Control scroll = new Vector2Control();
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current;
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 screenPosition;
        // The host's touches for this frame, seen only while enhanced touch is on.
        public static Touch[] touches = new Touch[0];
        public static IReadOnlyList<Touch> activeTouches => EnhancedTouchSupport.enabled ? touches : new Touch[0];
    }
}
