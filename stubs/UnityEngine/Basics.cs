// Stand-in for the Unity engine (not the engine's code): time, input, screen, log.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    /// <summary>
    /// Holds only some of Unity's key codes; those listed keep Unity's numbers.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        // One contiguous run holding every modifier key (the mod relies on it).
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new();
        private static HashSet<KeyCode> s_pending = new();
        private static HashSet<KeyCode> s_downThisFrame = new();
        private static HashSet<KeyCode> s_upPending = new();
        private static HashSet<KeyCode> s_upThisFrame = new();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_downThisFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_upThisFrame.Contains(key);

        // host-only: press or release a key; GetKeyDown/GetKeyUp report it during the next frame.
        public static void HostSetKey(KeyCode key, bool down)
        {
            if (down) { if (s_held.Add(key)) s_pending.Add(key); }
            else if (s_held.Remove(key)) s_upPending.Add(key);
        }

        // host-only: release every key.
        public static void HostReleaseAll() { foreach (var k in new List<KeyCode>(s_held)) HostSetKey(k, false); }

        internal static void BeginFrame()
        {
            s_downThisFrame = s_pending; s_pending = new();
            s_upThisFrame = s_upPending; s_upPending = new();
        }
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        // host-only: set the screen size.
        public static void HostSetSize(int w, int h) { width = w; height = h; UIElements.VisualElement.s_layoutVersion++; }
    }

    public static partial class Debug
    {
        /// <summary>
        /// Messages go to standard output and standard error here, not to Unity's console or log
        /// file.
        /// </summary>
        public static void Log(object? message) => Console.WriteLine(message);
        public static void LogWarning(object? message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object? message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
