// Plain stand-in of the Unity engine (UnityEngine): time, screen, cursor and the legacy input,
// whose keys and mouse the host sets (Press, Release, MousePosition) before a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>The legacy input. A key pressed with Press is held, and is down for the next frame
    /// only; Release lets it go, up for the next frame. A press also queues a KeyDown event for OnGUI.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        private static Vector3 _lastMouse;

        /// <summary>The wheel, and the mouse's movement since the last frame.</summary>
        public static float GetAxis(string axis) => axis switch
        {
            "Mouse ScrollWheel" => mouseScrollDelta.y / 10f,
            "Mouse X" => mousePosition.x - _lastMouse.x,
            "Mouse Y" => mousePosition.y - _lastMouse.y,
            _ => 0f,
        };

        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
            if (key < KeyCode.Mouse0) Event.Queue(Event.KeyboardEvent(key));
        }

        public static void Release(KeyCode key)
        {
            if (Held.Remove(key)) Up.Add(key);
        }

        /// <summary>Types text: each character reaches OnGUI as a key event of its own.</summary>
        public static void Type(string text)
        {
            inputString += text;
            foreach (char c in text) Event.Queue(new Event { type = EventType.KeyDown, character = c, mousePosition = GUI.ScreenMouse() });
        }

        public static void ReleaseAll()
        {
            foreach (var k in Held) Up.Add(k);
            Held.Clear();
        }

        internal static void EndFrame()
        {
            foreach (var k in Up) Held.Remove(k);
            Down.Clear();
            Up.Clear();
            mouseScrollDelta = Vector2.zero;
            _lastMouse = mousePosition;
            inputString = "";
        }
    }
}
