// Stand-in for SteamVR / OpenVR (the VR device runtime; not the real one). It holds the device
// state that the host sets (runtime and headset presence, controller connection, tracking,
// buttons, touchpad, trigger) and records the haptic pulses it is sent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR
{
    public enum EVRButtonId
    {
        k_EButton_ApplicationMenu = 1,
        k_EButton_Grip = 2,
        k_EButton_Axis0 = 32,
        k_EButton_Axis1 = 33
    }

    public static class OpenVR
    {
        /// <summary>Throws, as the missing native library would, when the host has no runtime.</summary>
        public static bool IsHmdPresent()
        {
            if (!SteamVR.runtimeInstalled) throw new DllNotFoundException("openvr_api");
            return SteamVR.instance != null;
        }
    }
}

public class SteamVR
{
    /// <summary>Host: whether the runtime is installed; a headset is present while instance is set.</summary>
    public static bool runtimeInstalled;
    public static SteamVR instance { get; private set; }
    public string hmd_ModelNumber { get; private set; }

    /// <summary>Host: a new scene's devices: with a headset MODEL the runtime and headset, no controllers or listeners.</summary>
    public static void Reset(string model)
    {
        runtimeInstalled = model != null;
        instance = model != null ? new SteamVR { hmd_ModelNumber = model } : null;
        SteamVR_Controller.devices.Clear();
        SteamVR_Utils.Event.listeners.Clear();
    }
}

public class SteamVR_TrackedObject : MonoBehaviour
{
    public enum EIndex { None = -1 }
    public EIndex index = EIndex.None;
    public bool isValid;
}

public class SteamVR_Controller
{
    internal static readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();

    public static Device Input(int deviceIndex)
    {
        Device d;
        if (!devices.TryGetValue(deviceIndex, out d)) devices[deviceIndex] = d = new Device();
        return d;
    }

    public class Device
    {
        readonly Dictionary<Valve.VR.EVRButtonId, int> downFrame = new Dictionary<Valve.VR.EVRButtonId, int>();
        readonly Dictionary<Valve.VR.EVRButtonId, int> upFrame = new Dictionary<Valve.VR.EVRButtonId, int>();
        readonly HashSet<Valve.VR.EVRButtonId> held = new HashSet<Valve.VR.EVRButtonId>();
        readonly Dictionary<Valve.VR.EVRButtonId, Vector2> axes = new Dictionary<Valve.VR.EVRButtonId, Vector2>();

        public bool connected { get; set; }
        public bool hasTracking { get; set; }
        /// <summary>The strongest pulse sent since the host last read it.</summary>
        public int strongestPulse { get; set; }

        public bool GetPress(Valve.VR.EVRButtonId button) { return held.Contains(button); }
        public bool GetPressDown(Valve.VR.EVRButtonId button) { int f; return downFrame.TryGetValue(button, out f) && f == Time.frameCount; }
        public bool GetPressUp(Valve.VR.EVRButtonId button) { int f; return upFrame.TryGetValue(button, out f) && f == Time.frameCount; }
        public Vector2 GetAxis(Valve.VR.EVRButtonId button) { Vector2 v; return axes.TryGetValue(button, out v) ? v : Vector2.zero; }
        public void TriggerHapticPulse(ushort durationMicroSec, Valve.VR.EVRButtonId buttonId) { strongestPulse = Math.Max(strongestPulse, durationMicroSec); }

        /// <summary>Host: a button goes down or up before the next frame.</summary>
        public void SetPress(Valve.VR.EVRButtonId button, bool down)
        {
            if (down && held.Add(button)) downFrame[button] = Time.frameCount + 1;
            if (!down && held.Remove(button)) upFrame[button] = Time.frameCount + 1;
        }

        /// <summary>Host: the touchpad (Axis0) or trigger (Axis1) position.</summary>
        public void SetAxis(Valve.VR.EVRButtonId button, Vector2 value) { axes[button] = value; }
    }
}

public static class SteamVR_Utils
{
    public class Event
    {
        public delegate void Handler(params object[] args);
        internal static readonly Dictionary<string, Handler> listeners = new Dictionary<string, Handler>();

        public static void Listen(string message, Handler action)
        {
            Handler h;
            listeners[message] = listeners.TryGetValue(message, out h) ? h + action : action;
        }

        public static void Remove(string message, Handler action)
        {
            Handler h;
            if (listeners.TryGetValue(message, out h)) listeners[message] = h - action;
        }

        public static void Send(string message, params object[] args)
        {
            Handler h;
            if (listeners.TryGetValue(message, out h) && h != null) h(args);
        }
    }
}

/// <summary>A controller's model; the host finishes loading it, which is sent as "render_model_loaded".</summary>
public class SteamVR_RenderModel : MonoBehaviour
{
    public string renderModelName;

    public void ModelLoaded(string modelName)
    {
        renderModelName = modelName;
        SteamVR_Utils.Event.Send("render_model_loaded", this, true);
    }
}
