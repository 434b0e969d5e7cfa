// Stand-in for Unity's legacy Input, the cursor and the Input System's device types. Key state
// comes from what the host pressed or holds for the current frame (Engine.Press, Engine.Hold).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Engine.pressed.Contains(key) || Engine.held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Engine.wasDown.Contains(key) && !GetKey(key);
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice { }
    public sealed class Mouse : InputDevice { }
    public sealed class Keyboard : InputDevice { }

    public sealed class InputControl
    {
        public InputDevice device { get; }
        public KeyCode key { get; }
        public InputControl(InputDevice device, KeyCode key) { this.device = device; this.key = key; }
    }

    /// <summary>A bound action: its controls, and the one that is pressed this frame, if any.</summary>
    public sealed class InputAction
    {
        public IReadOnlyList<InputControl> controls { get; }
        public InputAction(params InputControl[] controls) => this.controls = controls;

        public InputControl activeControl
        {
            get
            {
                foreach (var control in controls) if (Input.GetKey(control.key)) return control;
                return null;
            }
        }
    }
}
