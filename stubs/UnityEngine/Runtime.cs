// Plain stand-in for the game engine's runtime services (Time, Input, KeyCode, Screen, Cursor,
// Application, Debug, LayerMask), for building and testing the plug-in. Host.cs drives them.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_realtime, s_fixedTime;
        internal static float s_deltaTime, s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixed;
        static float s_timeScale = 1f, s_fixedDeltaTime = 0.02f;

        internal static void Reset()
        {
            s_time = s_unscaledTime = s_realtime = s_fixedTime = 0;
            s_deltaTime = s_unscaledDeltaTime = 0f;
            s_frameCount = 0; s_inFixed = false;
            s_timeScale = 1f; s_fixedDeltaTime = 0.02f;
        }

        /// <summary>Game time; inside FixedUpdate the time of the fixed step, as in the engine.</summary>
        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixed ? s_fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>Seconds since start: the host's stepped seconds, not the wall clock.</summary>
        public static float realtimeSinceStartup => (float)s_realtime;
        public static int frameCount => s_frameCount;
        public static float timeScale
        {
            get => s_timeScale;
            set { if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale must be >= 0"); s_timeScale = value; }
        }
        public static float fixedDeltaTime
        {
            get => s_fixedDeltaTime;
            set => s_fixedDeltaTime = Math.Max(0.0001f, value);
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>Answers what the host set for the current frame (Host.PressKey, HoldKey, MouseButton, MousePosition).</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();      // host: held until released
        internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();   // host: down in the next frame only
        internal static HashSet<KeyCode> s_now = new HashSet<KeyCode>(), s_prev = new HashSet<KeyCode>();
        internal static Vector3 s_mouse;

        internal static void Reset()
        {
            s_held.Clear(); s_pressed.Clear(); s_now.Clear(); s_prev.Clear();
            s_mouse = Vector3.zero;
        }

        /// <summary>Frame start: the keys down this frame are the held ones and the ones pressed for it.</summary>
        internal static void BeginFrame()
        {
            s_prev = s_now;
            s_now = new HashSet<KeyCode>(s_held);
            s_now.UnionWith(s_pressed);
        }
        internal static void EndFrame() => s_pressed.Clear();

        public static bool GetKey(KeyCode key) => s_now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_now.Contains(key) && !s_prev.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => s_mouse;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed fields in this stub (1920 by 1080 unless set from inside the assembly),
        /// unlike Unity, which reports the size of the actual game window.
        /// </summary>
        internal static int s_width = 1920, s_height = 1080;
        public static int width => s_width;
        public static int height => s_height;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static void Reset() { lockState = CursorLockMode.None; visible = true; }
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23,
        Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30,
        SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37,
        Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42,
    }

    public static class Application
    {
        internal static string s_dataPath;
        internal static SystemLanguage s_language = SystemLanguage.English;

        internal static string DefaultDataPath() => Path.Combine(Path.GetTempPath(), "engine-standin", "persistent");

        /// <summary>The save folder: set by the host (Host.PersistentDataPath); created on first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_dataPath == null) s_dataPath = DefaultDataPath();
                Directory.CreateDirectory(s_dataPath);
                return s_dataPath;
            }
        }
        public static SystemLanguage systemLanguage => s_language;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Writes to the console; every line is also kept in Host.Log.</summary>
    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string line = (type == LogType.Log ? "" : "[" + type + "] ") + (message ?? "Null");
            Host.s_log.Add(line);
            Console.WriteLine(line);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
    }

    public struct LayerMask
    {
        int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask m) => m.m_mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_mask = i };
    }
}
