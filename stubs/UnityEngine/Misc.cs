// Stand-in for the Unity engine: the log, the application, the keyboard and mouse that the host sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Debug
    {
        // Every line the engine logs; the host prints them.
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) { Lines.Add(message?.ToString()); Console.WriteLine(message); }
        public static void LogWarning(object message) => Log("Warning: " + message);
        public static void LogError(object message) => Log("Error: " + message);
        public static void LogException(Exception e) => Log("Exception: " + e);
    }

    public static partial class Application
    {
        public static bool isBatchMode { get; set; } = true;
        public static string version => "1.0";
        public static void Quit() => Engine.Quit();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>The keyboard and mouse: the host (a driver or a test) presses and releases keys, as a player would.</summary>
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();
        public static Vector3 mousePosition { get; set; }

        /// <summary>Presses a key: it reads as down during the next frame and held until released.</summary>
        public static void Press(KeyCode k) { if (Held.Add(k)) Down[k] = Time.frameCount + 1; }
        public static void Release(KeyCode k) => Held.Remove(k);

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.TryGetValue(k, out var f) && f == Time.frameCount;
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
    }
}
