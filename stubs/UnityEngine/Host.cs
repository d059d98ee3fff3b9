// Stand-in for the UnityEngine engine (not the real engine): time, input, screen, cursor,
// application paths and the log. The host program sets what the engine would read from devices
// and settings (Input's keys, axes and pointer; Application.dataPath; LayerMask's layer names).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        static float frameDelta;
        internal static bool inFixedStep;
        public static float time { get; private set; }
        public static int frameCount { get; private set; }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDelta; } }
        /// <summary>
        /// fixedDeltaTime is fixed at 0.02 and timeScale at 1, with no setters. In Unity both can
        /// be set, and Time.time follows the scale.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float timeScale { get; } = 1f;

        internal static void BeginFrame(float delta)
        {
            frameDelta = delta;
            time += delta;
            frameCount++;
        }

        internal static void Reset()
        {
            time = 0f;
            frameDelta = 0f;
            frameCount = 0;
        }
    }

    public enum KeyCode
    {
        Backspace, Return, Escape, H, P, T, F1, F4, F8, F11, F12,
        RightControl, LeftControl, RightAlt, LeftAlt, AltGr, Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }

        public static float GetAxis(string axisName)
        {
            float value;
            if (!axes.TryGetValue(axisName, out value)) throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            return value;
        }
        /// <summary>
        /// GetAxisRaw returns exactly what the host set, the same value as GetAxis. In Unity,
        /// GetAxis is smoothed and GetAxisRaw is not.
        /// </summary>
        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

        /// <summary>Host: a key or mouse button goes down or up (GetKeyDown holds for this frame).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pressed.Add(key);
            if (!down) held.Remove(key);
        }

        /// <summary>Host: defines an input axis (the engine's input settings) or sets its value.</summary>
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

        internal static void EndFrame()
        {
            pressed.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            EndFrame();
            axes.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed here. Unity reports the actual window size.
        /// </summary>
        public static int width { get; } = 1280;
        public static int height { get; } = 720;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static string dataPath { get; set; } = "";
        public static bool isEditor { get { return false; } }
        public static event Application.LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static void Log(string message, string trace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null) handler(message, trace, type);
            Console.Error.WriteLine(type + ": " + message);
        }
    }

    public enum LogType { Error, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Application.Log("" + message, "", LogType.Log); }
        public static void LogError(object message) { Application.Log("" + message, "", LogType.Error); }
        public static void LogException(Exception e) { Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception); }
    }

    public struct LayerMask
    {
        /// <summary>The engine's built-in layers; the host names the project's own (its tag manager settings).</summary>
        public static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        public static int NameToLayer(string layerName) { return Array.IndexOf(layerNames, layerName); }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
